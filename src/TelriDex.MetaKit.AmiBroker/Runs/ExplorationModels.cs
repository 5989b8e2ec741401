/*
 * Plain data holders with settable properties and non-null defaults. ExplorationBuilder fills the
 * column, count and result models, while SeriesPoint and BacktestMetricsModel carry no logic of
 * their own.
 */
namespace TelriDex.MetaKit.AmiBroker.Runs;

public sealed class ExplorationColumnModel
{
    /// <summary>
    /// ExplorationBuilder sets Key to "symbol", "date", "buy", "sell" or "c" plus the source header
    /// index, such as "c5", and sets Type to "text", "number" or "date".
    /// </summary>
    public string Key { get; set; } = "";
    public string Title { get; set; } = "";
    public string Type { get; set; } = "text";
}

public sealed class NameCount
{
    public string Name { get; set; } = "";
    public int Count { get; set; }
}

public sealed class ExplorationResultModel
{
    public List<ExplorationColumnModel> Columns { get; set; } = [];
    /// <summary>
    /// Each row holds one value per entry in Columns, in the same order, with null where a number
    /// or date did not parse.
    /// </summary>
    public List<List<object?>> Rows { get; set; } = [];
    public List<NameCount> ByIndustry { get; set; } = [];
    public List<NameCount> ByExchange { get; set; } = [];
    public List<NameCount> ByType { get; set; } = [];
    /// <summary>
    /// ExplorationBuilder always sets this to 0 and DateColumn to 1.
    /// </summary>
    public int SymbolColumn { get; set; }
    public int? DateColumn { get; set; }
    /// <summary>
    /// Counts every input row with a symbol, so it exceeds Rows.Count once the row cap is reached.
    /// </summary>
    public int Total { get; set; }
}

public sealed class SeriesPoint
{
    public int D { get; set; }
    public double V { get; set; }
}

public sealed class BacktestMetricsModel
{
    public double InitialEquity { get; set; }
    public double FinalEquity { get; set; }
    public double NetProfit { get; set; }
    public double NetProfitPct { get; set; }
    public double Cagr { get; set; }
    public double MaxDrawdownPct { get; set; }
    public int MaxDrawdownDays { get; set; }
    public double Sharpe { get; set; }
    public double Sortino { get; set; }
    public double Calmar { get; set; }
    public double WinRate { get; set; }
    public double ProfitFactor { get; set; }
    public double ExpectancyPct { get; set; }
    public double AvgWinPct { get; set; }
    public double AvgLossPct { get; set; }
    public int Trades { get; set; }
    public int Winners { get; set; }
    public int Losers { get; set; }
    public double AvgBarsHeld { get; set; }
    public double ExposurePct { get; set; }
    public double? BenchmarkCagr { get; set; }
    public double? ExcessCagr { get; set; }
    public int StartDate { get; set; }
    public int EndDate { get; set; }
}
