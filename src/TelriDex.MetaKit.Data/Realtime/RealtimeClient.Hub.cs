using System.Net;
using TelriDex.MetaKit.Contracts;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;

namespace TelriDex.MetaKit.Data.Realtime;

public sealed partial class RealtimeClient
{
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(5);

    /// <summary>Kết nối hub bằng token hiện tại; thử lại tới khi được hoặc bị ngắt. Sau mất kết nối → RecoveryRequired.</summary>
    private async Task ConnectInternalAsync()
    {
        // _connectGate lets only one connect loop run at a time.
        await _connectGate.WaitAsync();
        try
        {
            while (!_noRetry && !_lifetime.IsCancellationRequested)
            {
                // Without a token the loop stops as Disconnected and does not retry.
                if (_auth.AccessToken is null)
                {
                    SetState(RealtimeState.Disconnected);
                    return;
                }

                var reconnect = _disconnectedAt is not null;
                SetState(reconnect ? RealtimeState.Reconnecting : RealtimeState.Connecting);
                var hub = BuildHub();
                try
                {
                    await hub.StartAsync(_lifetime.Token);
                }
                catch (Exception ex)
                {
                    await hub.DisposeAsync();
                    if (_lifetime.IsCancellationRequested) return;
                    if (ex is HttpRequestException { StatusCode: HttpStatusCode.Unauthorized }) _auth.ReportUnauthorized();
                    _log.LogInformation("Chưa kết nối được realtime: {Message}", ex.Message);
                    // ??= keeps the first failure time. Any later success therefore counts as a
                    // reconnect and raises RecoveryRequired.
                    _disconnectedAt ??= DateTime.Now;
                    await DelayQuietly(RetryDelay);
                    continue;
                }

                var old = _hub;
                _hub = hub;
                if (old is not null)
                {
                    // Unsubscribing before disposal stops the old hub's close from being handled
                    // as a loss of the new connection.
                    old.Closed -= OnClosed;
                    _ = old.DisposeAsync();
                }

                ConnectionId = hub.ConnectionId;
                SetState(RealtimeState.Connected);
                _connectedSince = DateTime.Now;
                if (reconnect)
                {
                    _disconnectedAt = null;
                    RecoveryRequired?.Invoke();
                }
                return;
            }
        }
        finally
        {
            _connectGate.Release();
        }
    }

    private HubConnection BuildHub()
    {
        var hub = new HubConnectionBuilder()
            .WithUrl(_endpoints.RealtimeHub, o => o.AccessTokenProvider = () => Task.FromResult(_auth.AccessToken))
            .Build();
        hub.On<string, Quote[]>("QuoteChanged", (type, quotes) => Dispatch(QuoteChanged, type, quotes));
        hub.On<string, Quote[]>("IntradayQuoteChanged", (type, quotes) => Dispatch(IntradayQuoteChanged, type, quotes));
        hub.On<string, Quote[]>("MinutelyIntradayQuoteChanged", (type, quotes) => Dispatch(MinutelyIntradayQuoteChanged, type, quotes));
        hub.Closed += OnClosed;
        return hub;
    }
}
