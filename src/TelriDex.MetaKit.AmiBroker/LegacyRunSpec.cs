using TelriDex.MetaKit.AmiBroker.Com;

namespace TelriDex.MetaKit.AmiBroker;

/// <summary>What an analysis runs: the codes of AmiBroker's <c>AnalysisDoc.Run</c>.</summary>
public enum AnalysisAction
{
    /// <summary>
    /// These values are AmiBroker's own codes, so they must not be renumbered. 3 is not a member.
    /// </summary>
    Scan = 0,
    Explore = 1,
    Backtest = 2,
    Optimize = 4,
}

/// <summary>One run through the application's (legacy) Analysis object.</summary>
public sealed class LegacyRunSpec
{
    public required string FormulaPath { get; init; }
    public required AnalysisAction Action { get; init; }
    /// <summary>CSV that the result list is exported to.</summary>
    public required string ExportPath { get; init; }
    /// <summary>0 = all symbols, 1 = current symbol.</summary>
    public int ApplyTo { get; init; }
    /// <summary>0 = all quotes, 1 = last N bars, 2 = last N days, 3 = from/to dates.</summary>
    public int RangeMode { get; init; }
    /// <summary>
    /// Only meaningful with RangeMode 1 or 2, and defaults to one bar or day.
    /// </summary>
    public int RangeN { get; init; } = 1;
    /// <summary>
    /// From and To apply when RangeMode is 3.
    /// </summary>
    public DateTime? From { get; init; }
    public DateTime? To { get; init; }
    public Action<AmiDialog>? OnDialog { get; init; }
}

/// <summary>What a probe of AmiBroker found.</summary>
public sealed class AmiConnectionInfo
{
    public bool Running { get; set; }
    public bool Connected { get; set; }
    public string? Version { get; set; }
    public string? DatabasePath { get; set; }
    public string? ActiveSymbol { get; set; }
    /// <summary>
    /// The status cache sets Error, together with Running, when the probe throws.
    /// </summary>
    public string? Error { get; set; }
}
