// Stand-in for the TelriDex market data source: a deterministic generator. Every price is a function of
// (symbol, instant) — a hash of the symbol sets its level, slow waves move it — and every answer is computed
// from the request and the clock (Vietnam time). The stand-in market trades every day, around the clock,
// so that realtime pushes can be seen at any hour. Adjustments (e.g. dividends) fall every 20 days per
// symbol and scale all earlier prices by 0.95, as an adjusted history does.
using TelriDex.MetaKit.Contracts;
using TelriDex.MetaKit.Contracts.Storage;

namespace TelriDex.Stubs.Server;

public sealed class Market
{
    public const int HistoryDays = 120;
    public static readonly TimeSpan IntradayWindow = TimeSpan.FromHours(2);
    public const int TickSeconds = 10;

    public Market(TimeSpan pushInterval) => PushInterval = pushInterval;

    public TimeSpan PushInterval { get; }

    public static DateTime Now => DateTime.SpecifyKind(DateTime.UtcNow.AddHours(7), DateTimeKind.Unspecified);

    public List<SymbolType> Types { get; } =
    [
        new() { Type = "stock", Name = "Cổ phiếu", Priority = 1, HasEOD = true, HasIntraday = true },
        new() { Type = "index", Name = "Chỉ số", Priority = 2, HasEOD = true, HasIntraday = true },
        new() { Type = "industry", Name = "Ngành ICB", Priority = 3, HasEOD = true, HasIntraday = false },
    ];

    public List<SymbolItem> Symbols { get; } =
        ("stock|ACB|Ngân hàng TMCP Á Châu|HOSE|8355;stock|FPT|Công ty Cổ phần FPT|HOSE|9537;"
         + "stock|HPG|Công ty Cổ phần Tập đoàn Hòa Phát|HOSE|1757;stock|VNM|Công ty Cổ phần Sữa Việt Nam|HOSE|3577;"
         + "stock|SHB|Ngân hàng TMCP Sài Gòn – Hà Nội|HNX|8355;stock|PVS|Tổng Công ty Dịch vụ Kỹ thuật Dầu khí|HNX|0573;"
         + "stock|DGW|Công ty Cổ phần Thế Giới Số|HOSE|9533;stock|VCB|Ngân hàng TMCP Ngoại thương Việt Nam|HOSE|8355;"
         + "index|VNINDEX|Chỉ số VN-Index|HOSE|;index|VN30|Chỉ số VN30|HOSE|;index|HNXINDEX|Chỉ số HNX-Index|HNX|;"
         + "industry|8000|Tài chính|HOSE|8000;industry|8350|Ngân hàng|HOSE|8350;industry|9000|Công nghệ|HOSE|9000;"
         + "industry|9530|Phần mềm và dịch vụ máy tính|HOSE|9530;industry|1000|Nguyên vật liệu|HOSE|1000;"
         + "industry|1750|Kim loại công nghiệp|HOSE|1750")
        .Split(';').Select(s => s.Split('|'))
        .Select(p => new SymbolItem { Type = p[0], Symbol = p[1], Name = p[2], Exchange = p[3], ICBIndustry = p[4] })
        .ToList();

    public SymbolItem? Find(string symbol) => Symbols.FirstOrDefault(s => s.Symbol.Equals(symbol, StringComparison.OrdinalIgnoreCase));

    public static uint Hash(string s)
    {
        uint h = 2166136261;
        foreach (var c in s) h = (h ^ c) * 16777619;
        return h;
    }

    private static int Day(DateTime t) => (int)(t.Date - DateTime.UnixEpoch).TotalDays;

    /// <summary>Days of the latest adjustment of a symbol up to <paramref name="t"/>.</summary>
    public static DateTime LastAdjustment(string symbol, DateTime t)
    {
        var day = Day(t);
        return DateTime.UnixEpoch.AddDays(day - (int)((day + Hash(symbol)) % 20));
    }

    public static float Price(SymbolItem s, DateTime t)
    {
        var h = Hash(s.Symbol);
        double level = s.Type == "stock" ? 10 + h % 90 : 500 + h % 1000;
        var x = (t - new DateTime(2020, 1, 1)).TotalSeconds;
        var raw = level * (1 + 0.15 * Math.Sin(x / (86400 * 23) + h) + 0.04 * Math.Sin(x / (86400 * 3.1) + h % 7)
                                + 0.01 * Math.Sin(x / 1800 + h % 13));
        var adjustments = (Day(Now) + (int)(h % 20)) / 20 - (Day(t) + (int)(h % 20)) / 20;
        return (float)Math.Round(raw * Math.Pow(0.95, adjustments), 2);
    }

    public static float Volume(string symbol, DateTime t, int scale) => 100 + Hash(symbol + t.ToString("s")) % 900 * (float)scale;

    private static Quote Bar(SymbolItem s, DateTime from, DateTime to, int samples, int date, int time, int scale)
    {
        var prices = Enumerable.Range(0, samples + 1).Select(i => Price(s, from + (to - from) * i / samples)).ToList();
        return new Quote
        {
            Symbol = s.Symbol, Date = date, Time = time, Open = prices[0], Close = prices[^1],
            High = prices.Max(), Low = prices.Min(), Volume = Volume(s.Symbol, from, scale),
            OpenInt = s.Type == "stock" ? (10 + Hash(s.Symbol) % 50) * 1_000_000f : 0,
        };
    }

    private static int DateOf(DateTime t) => t.Year * 10000 + t.Month * 100 + t.Day;
    private static int TimeOf(DateTime t) => t.Hour * 10000 + t.Minute * 100 + t.Second;

    public static DateTime ToDateTime(Quote q) =>
        new DateTime(q.Date / 10000, q.Date / 100 % 100, q.Date % 100).AddHours(q.Time / 10000).AddMinutes(q.Time / 100 % 100).AddSeconds(q.Time % 100);

    /// <summary>Bars of one symbol and kind from <paramref name="start"/> (inclusive) up to now.</summary>
    public static List<Quote> Quotes(SymbolItem s, DataKind kind, DateTime? start)
    {
        var now = Now;
        var result = new List<Quote>();
        if (kind == DataKind.EOD)
        {
            for (var day = (start ?? now.AddDays(-HistoryDays)).Date; day <= now.Date; day = day.AddDays(1))
                result.Add(Bar(s, day, day == now.Date ? now : day.AddDays(1).AddSeconds(-1), 24, DateOf(day), 0, 1000));
            return result;
        }
        var from = start is { } st && st > now - TimeSpan.FromDays(1) ? st : now - IntradayWindow;
        var step = kind == DataKind.Tick ? TimeSpan.FromSeconds(TickSeconds) : TimeSpan.FromMinutes(1);
        for (var t = new DateTime(from.Ticks - from.Ticks % step.Ticks + (from.Ticks % step.Ticks == 0 ? 0 : step.Ticks)); t <= now; t += step)
            result.Add(kind == DataKind.Tick
                ? new Quote { Symbol = s.Symbol, Date = DateOf(t), Time = TimeOf(t), Open = Price(s, t), High = Price(s, t), Low = Price(s, t), Close = Price(s, t), Volume = Volume(s.Symbol, t, 10) }
                : Bar(s, t, t + step > now ? now : t + step, 4, DateOf(t), TimeOf(t), 100));
        return result;
    }

    public RealtimeInfo Info(SymbolItem s)
    {
        var now = Now;
        var today = Quotes(s, DataKind.EOD, now.Date)[0];
        var prev = Price(s, now.Date.AddSeconds(-1));
        var step = s.Type == "stock" ? 0.05f : 0.01f;
        var size = (int)(Hash(s.Symbol + now.Minute) % 5000) + 100;
        return new RealtimeInfo
        {
            Symbol = s.Symbol, Type = s.Type, Unit = 1, Date = now, Prev = prev,
            Floor = (float)Math.Round(prev * 0.93, 2), Ceiling = (float)Math.Round(prev * 1.07, 2),
            Open = today.Open, High = today.High, Low = today.Low, Last = today.Close,
            Change = today.Close - prev, PercentChange = (float)Math.Round((today.Close - prev) / prev * 100, 2),
            Bid = today.Close - step, BidSize = size, Ask = today.Close + step, AskSize = size + 100,
            Bid2 = today.Close - 2 * step, BidSize2 = size * 2, Ask2 = today.Close + 2 * step, AskSize2 = size * 2 + 100,
            Bid3 = today.Close - 3 * step, BidSize3 = size * 3, Ask3 = today.Close + 3 * step, AskSize3 = size * 3 + 100,
            TradeVol = Volume(s.Symbol, now, 10), TotalVol = today.Volume,
        };
    }
}
