/*
 * Maintains one SignalR hub connection and publishes its lifecycle as a RealtimeState with a
 * timestamp, raising StateChanged only when the state actually changes. Quote payloads pass
 * through Dispatch, which stamps LastMessageAt before calling a subscriber. When the hub closes
 * unexpectedly, OnClosed schedules another ConnectInternalAsync after three seconds.
 * DisconnectAsync stops that loop by setting _noRetry and cancelling _lifetime, and ConnectAsync
 * clears both so reconnecting is allowed again.
 */
using TelriDex.MetaKit.Contracts;
using TelriDex.MetaKit.Core.Auth;
using TelriDex.MetaKit.Core.Http;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;

namespace TelriDex.MetaKit.Data.Realtime;

/// <summary>
/// Kết nối realtime SignalR, tự kết nối lại khi mất kết nối; theo dõi <see cref="LastMessageAt"/> và
/// có sự kiện <see cref="RecoveryRequired"/> khi cần khôi phục dữ liệu.
/// </summary>
public sealed partial class RealtimeClient : IAsyncDisposable, IRealtimeSession
{
    private readonly TelriDexEndpoints _endpoints;
    private readonly AuthService _auth;
    private readonly ILogger<RealtimeClient> _log;
    private HubConnection? _hub;
    /// <summary>
    /// DisconnectAsync sets this and ConnectAsync clears it; OnClosed reads it on a hub callback
    /// thread, so volatile makes the latest write visible there.
    /// </summary>
    private volatile bool _noRetry;
    /// <summary>
    /// Recorded only when an unexpected close is handled in OnClosed.
    /// </summary>
    private DateTime? _disconnectedAt;
    /// <summary>
    /// ConnectedDuration is derived from this; SetState clears it on Disconnected or Reconnecting.
    /// </summary>
    private DateTime? _connectedSince;
    private readonly SemaphoreSlim _connectGate = new(1, 1);
    /// <summary>
    /// DisconnectAsync cancels this, which ends any pending DelayQuietly wait early and sends later
    /// OnClosed calls to the no-retry branch.
    /// </summary>
    private CancellationTokenSource _lifetime = new();

    public RealtimeClient(TelriDexEndpoints endpoints, AuthService auth, ILogger<RealtimeClient> log)
    {
        _endpoints = endpoints;
        _auth = auth;
        _log = log;
    }

    public event Action<RealtimeState>? StateChanged;
    public event Action<string, Quote[]>? QuoteChanged;
    public event Action<string, Quote[]>? IntradayQuoteChanged;
    public event Action<string, Quote[]>? MinutelyIntradayQuoteChanged;
    public event Action? RecoveryRequired;

    public RealtimeState State { get; private set; } = RealtimeState.Disconnected;
    public DateTime? StateSince { get; private set; }
    public string? ConnectionId { get; private set; }
    public DateTime? LastMessageAt { get; private set; }

    /// <summary>Có kết nối SignalR thực tế không (theo HubConnectionState).</summary>
    public bool IsConnected => _hub?.State == HubConnectionState.Connected;

    /// <summary>Thời gian đã duy trì kết nối thành công liên tục hiện tại (null nếu chưa kết nối được).</summary>
    public TimeSpan? ConnectedDuration => _connectedSince is null ? null : DateTime.Now - _connectedSince.Value;

    public async Task ConnectAsync()
    {
        _noRetry = false;
        // A cancelled CancellationTokenSource cannot be reset, so a fresh one is created after a
        // previous disconnect.
        if (_lifetime.IsCancellationRequested) _lifetime = new CancellationTokenSource();
        await ConnectInternalAsync();
    }

    /// <summary>
    /// A null payload or a missing subscriber returns without touching LastMessageAt. A subscriber
    /// exception is logged here instead of propagating into the hub's receive callback.
    /// </summary>
    private void Dispatch(Action<string, Quote[]>? handler, string type, Quote[]? quotes)
    {
        if (quotes is null || handler is null) return;
        LastMessageAt = DateTime.Now;
        try
        {
            handler(type, quotes);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Lỗi xử lý dữ liệu realtime ({Type})", type);
        }
    }

    private Task OnClosed(Exception? error)
    {
        // A close after DisconnectAsync only reports Disconnected and schedules no retry.
        if (_noRetry || _lifetime.IsCancellationRequested)
        {
            SetState(RealtimeState.Disconnected);
            return Task.CompletedTask;
        }

        _log.LogInformation("Mất kết nối realtime: {Message}", error?.Message ?? "đóng");

        _disconnectedAt = DateTime.Now;
        SetState(RealtimeState.Disconnected);

        // Tự kết nối lại sau 3 giây.
        _ = Task.Run(async () =>
        {
            // Cancelling _lifetime ends this wait early without throwing, so the next line runs
            // either way.
            await DelayQuietly(TimeSpan.FromSeconds(3));
            await ConnectInternalAsync();
        });
        return Task.CompletedTask;
    }

    /// <summary>
    /// Unhooks OnClosed before stopping, so this deliberate stop does not also schedule the
    /// 3-second reconnect. Errors from StopAsync are ignored before connecting again.
    /// </summary>
    public async Task ReRegisterAsync()
    {
        if (_hub is { } hub)
        {
            hub.Closed -= OnClosed;
            try { await hub.StopAsync(); } catch { }
        }

        await ConnectInternalAsync();
    }

    public async Task DisconnectAsync()
    {
        // Both flags are set before stopping, so an OnClosed that still fires takes the no-retry
        // branch.
        _noRetry = true;
        _lifetime.Cancel();

        // The field is cleared before the awaits, so IsConnected reports false while the stop
        // runs.
        var hub = _hub;
        _hub = null;
        if (hub is not null)
        {
            hub.Closed -= OnClosed;
            try
            {
                await hub.StopAsync();
                await hub.DisposeAsync();
            }
            catch
            {
            }
        }

        ConnectionId = null;
        SetState(RealtimeState.Disconnected);
    }

    private void SetState(RealtimeState state)
    {
        // _connectedSince is cleared even when the state is unchanged, while StateSince and
        // StateChanged move only on a real transition.
        if (state is RealtimeState.Disconnected or RealtimeState.Reconnecting)
        {
            _connectedSince = null;
        }

        if (State != state)
        {
            State = state;
            StateSince = DateTime.Now;
            StateChanged?.Invoke(state);
        }
    }

    private async Task DelayQuietly(TimeSpan delay)
    {
        try
        {
            await Task.Delay(delay, _lifetime.Token);
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Disposal is the same as DisconnectAsync, so it also blocks any further automatic reconnect.
    /// </summary>
    public async ValueTask DisposeAsync() => await DisconnectAsync();
}
