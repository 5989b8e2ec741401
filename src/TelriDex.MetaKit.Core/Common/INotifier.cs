namespace TelriDex.MetaKit.Core.Common;

/// <summary>Cầu nối job → UI (Khung 09 §16 V1.3): Core phát thông báo (update sẵn sàng,
/// terminal job, blocker) để UI hiển thị.</summary>
public interface INotifier
{
    void Notify(NotifyPayload payload);
}
