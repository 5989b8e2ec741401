// Stand-in for the TelriDex REST data API (symbols, types, info, quotes by kind, adjusted data, the
// account's realtime connection, RealtimeInfo for the AmiBroker plugin). Each answer needs a valid Bearer token.
using TelriDex.MetaKit.Contracts;
using TelriDex.MetaKit.Contracts.Storage;

namespace TelriDex.Stubs.Server;

public static class MarketData
{
    public static void Map(WebApplication app)
    {
        var data = app.MapGroup("/Data").AddEndpointFilter(async (ctx, next) =>
            ctx.HttpContext.RequestServices.GetRequiredService<Accounts>().UserOf(ctx.HttpContext) is null
                ? Results.Unauthorized() : await next(ctx));

        data.MapGet("/SymbolTypes", (Market m) => m.Types);
        data.MapGet("/Symbols", (Market m) => m.Symbols);
        data.MapGet("/SymbolInfo", (Market m) => m.Symbols.Where(s => s.Type == "stock").Select(s => new SymbolInfo
        {
            Symbol = s.Symbol, Type = s.Type, Date = Market.Now.Date, ShortName = s.Symbol, FullName = s.Name,
            Country = "Việt Nam", Currency = "VND", SharesOut = Market.Quotes(s, DataKind.EOD, Market.Now)[0].OpenInt,
            LastSplitDate = Market.LastAdjustment(s.Symbol, Market.Now),
        }));

        data.MapPost("/Quotes/{kind}", (DataKind kind, QuoteRequest request, Market m) =>
            Quotes(m, request.Type, kind, s => request.SymbolStartQuotes.TryGetValue(s.Symbol, out var q) ? Market.ToDateTime(q) : null));

        data.MapGet("/LastAdjustedDate", (string type, Market m) =>
            m.Symbols.Where(s => s.Type == type).Select(s => (long?)Market.LastAdjustment(s.Symbol, Market.Now).Ticks).Max());

        // Full series again for each symbol adjusted after 'from' (ticks).
        data.MapGet("/AdjustedQuotes/{kind}", (DataKind kind, string type, long? from, Market m) =>
            Quotes(m, type, kind, _ => null, s => from is null || Market.LastAdjustment(s.Symbol, Market.Now).Ticks > from));

        data.MapGet("/Connection", (HttpContext http, Accounts accounts) =>
        {
            var user = accounts.UserOf(http)!;
            return accounts.Sessions.TryGetValue(user, out var id)
                ? Results.Json(new ServerConnection { MACAddress = id, UserName = user }) : Results.NoContent();
        });

        // JSON array, as the plugin's RealtimeService parses it.
        data.MapGet("/RealtimeInfo", (string? symbols, Market m) =>
            (symbols ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(m.Find).OfType<SymbolItem>().Select(m.Info).ToList());
    }

    private static Dictionary<string, List<Quote>> Quotes(Market m, string type, DataKind kind,
        Func<SymbolItem, DateTime?> start, Func<SymbolItem, bool>? filter = null)
    {
        var symbolType = m.Types.FirstOrDefault(t => t.Type == type);
        if (symbolType is null || (kind != DataKind.EOD && !symbolType.HasIntraday)) return [];
        return m.Symbols.Where(s => s.Type == type && (filter?.Invoke(s) ?? true))
            .ToDictionary(s => s.Symbol, s => Market.Quotes(s, kind, start(s)))
            .Where(kv => kv.Value.Count > 0).ToDictionary();
    }
}
