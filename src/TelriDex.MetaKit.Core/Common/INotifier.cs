namespace TelriDex.MetaKit.Core.Common;

/// <summary>Cầu nối job → UI: Core phát thông báo (update sẵn sàng,
/// terminal job, blocker) để UI hiển thị.</summary>
public interface INotifier
{
    /// <summary>
    /// Returns nothing, so the job learns nothing about whether it was shown.
    /// </summary>
    void Notify(NotifyPayload payload);
}
