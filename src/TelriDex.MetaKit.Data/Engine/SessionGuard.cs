using TelriDex.MetaKit.Contracts;
using TelriDex.MetaKit.Data.Realtime;
using Microsoft.Extensions.Logging;

namespace TelriDex.MetaKit.Data.Engine;

/// <summary>
/// Giám sát bản quyền ("1 tài khoản = 1 máy") qua so khớp ConnectionId của
/// realtime với session đã đăng nhập (MACAddress).
/// Chỉ so khi realtime đã kết nối tối thiểu 30s. Lệch 2 lần liên tiếp → ReRegister
/// (tối đa 1 lần mỗi 10 phút); còn lệch trong thời gian chờ → coi là bị đá.
/// </summary>
internal sealed class SessionGuard
{
    internal const int RequiredMismatches = 2;
    internal static readonly TimeSpan MinConnected = TimeSpan.FromSeconds(30);
    internal static readonly TimeSpan ReRegisterCooldown = TimeSpan.FromMinutes(10);
    public const string KickedMessage =
        "Tài khoản của bạn đã đăng nhập trên 1 máy khác. Bản quyền phần mềm TelriDex MetaKit chỉ cho phép dùng trên 1 máy đồng thời.";

    private readonly Func<CancellationToken, Task<ServerConnection?>> _serverConnection;
    private readonly IRealtimeSession _realtime;
    private readonly TimeProvider _time;
    private readonly ILogger _log;
    private int _mismatch;
    private DateTimeOffset? _lastReRegister;

    public TimeSpan Interval { get; init; } = TimeSpan.FromSeconds(20);

    public SessionGuard(Func<CancellationToken, Task<ServerConnection?>> serverConnection,
        IRealtimeSession realtime, TimeProvider time, ILogger log)
    {
        _serverConnection = serverConnection;
        _realtime = realtime;
        _time = time;
        _log = log;
    }

    public async Task RunAsync(Action<string> kicked, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // The first check runs one Interval after start; cancellation during the delay ends
            // the loop by throwing.
            await Task.Delay(Interval, ct);
            try
            {
                if (await IsLoggedInOnAnotherMachineAsync(ct))
                {
                    _log.LogWarning("Tài khoản đang đăng nhập trên máy khác");
                    // Invoked at most once, since the loop stops right after.
                    kicked(KickedMessage);
                    break;
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                // Other failures leave the mismatch count unchanged and the loop keeps polling.
                _log.LogDebug(ex, "Lỗi kiểm tra '1 máy'");
            }
        }
    }

    public async Task<bool> IsLoggedInOnAnotherMachineAsync(CancellationToken ct)
    {
        var result = await _serverConnection(ct);
        var connId = _realtime.ConnectionId;

        bool ResetState()
        {
            _mismatch = 0;
            return false;
        }

        // Cần cả 2 phía ổn định trước khi so: không có session/connId → chưa kết luận.
        if (result is null || connId is null)
            return ResetState();
        var connectedFor = _realtime.ConnectedDuration;
        // A disconnect or a connection younger than 30s clears the count, so only consecutive
        // checks on a stable connection add up.
        if (!_realtime.IsConnected || connectedFor is null || connectedFor < MinConnected)
            return ResetState();

        if (result.MACAddress == connId)
            return ResetState();

        _mismatch++;
        _log.LogDebug("ConnectionId lệch ({N}/{Required})", _mismatch, RequiredMismatches);
        if (_mismatch < RequiredMismatches)
            return false;

        // Cooldown 10 phút giữa các lần ReRegister. Hết cooldown mà vẫn lệch → thử
        // ReRegister lại; còn trong cooldown mà vẫn lệch → coi là bị kick.
        var now = _time.GetUtcNow();
        // Within 10 minutes of the last ReRegister, a second consecutive mismatch reports a kick
        // instead of re-registering again.
        if (_lastReRegister is null || now - _lastReRegister.Value > ReRegisterCooldown)
        {
            // Set before the await, so a ReRegister that throws still starts the cooldown.
            _lastReRegister = now;
            // After a ReRegister, two fresh mismatches are needed before a kick is reported.
            _mismatch = 0;          // đếm lại trước khi coi là bị đá
            await _realtime.ReRegisterAsync();
            return false;
        }
        return true;
    }
}
