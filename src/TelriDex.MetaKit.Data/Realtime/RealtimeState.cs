namespace TelriDex.MetaKit.Data.Realtime;

public enum RealtimeState
{
    Disconnected,
    Connecting,
    Connected,
    /// <summary>
    /// Used when a connect attempt follows a recorded disconnect.
    /// </summary>
    Reconnecting,
}

/// <summary>Phía realtime mà SessionGuard so khớp với phiên server.</summary>
public interface IRealtimeSession
{
    string? ConnectionId { get; }
    bool IsConnected { get; }
    TimeSpan? ConnectedDuration { get; }
    Task ReRegisterAsync();
}
