// Stand-in for the TelriDex realtime SignalR hub: a signed-in connection becomes its account's session
// (what Data/Connection reports), and QuotePusher sends each symbol type's quote batches every PushInterval.
using Microsoft.AspNetCore.SignalR;
using TelriDex.MetaKit.Contracts;
using TelriDex.MetaKit.Contracts.Storage;

namespace TelriDex.Stubs.Server;

public sealed class QuotesHub(Accounts accounts) : Hub
{
    public override Task OnConnectedAsync()
    {
        if (accounts.UserOf(Context.GetHttpContext()!) is not { } user)
        {
            Context.Abort();
            return Task.CompletedTask;
        }
        accounts.Sessions[user] = Context.ConnectionId;
        return base.OnConnectedAsync();
    }
}

public sealed class QuotePusher(IHubContext<QuotesHub> hub, Market market) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        var last = Market.Now;
        using var timer = new PeriodicTimer(market.PushInterval);
        while (await timer.WaitForNextTickAsync(ct))
        {
            var now = Market.Now;
            foreach (var type in market.Types)
            {
                var symbols = market.Symbols.Where(s => s.Type == type.Type).ToList();
                var eod = symbols.Select(s => Market.Quotes(s, DataKind.EOD, now.Date)[0]).ToArray();
                await hub.Clients.All.SendAsync("QuoteChanged", type.Type, eod, ct);
                if (!type.HasIntraday) continue;
                var ticks = symbols.SelectMany(s => Market.Quotes(s, DataKind.Tick, last.AddTicks(1))).ToArray();
                if (ticks.Length > 0) await hub.Clients.All.SendAsync("IntradayQuoteChanged", type.Type, ticks, ct);
                var minute = now.AddTicks(-(now.Ticks % TimeSpan.TicksPerMinute));
                var bars = symbols.SelectMany(s => Market.Quotes(s, DataKind.Minute, minute)).ToArray();
                await hub.Clients.All.SendAsync("MinutelyIntradayQuoteChanged", type.Type, bars, ct);
            }
            last = now;
        }
    }
}
