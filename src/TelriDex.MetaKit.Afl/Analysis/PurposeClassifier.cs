using TelriDex.MetaKit.Afl.Syntax;

namespace TelriDex.MetaKit.Afl.Analysis;

/// <summary>Sự KIỆN cú pháp của một công thức, dùng để phân loại mục đích.</summary>
public sealed class PurposeFacts
{
    // --- Biến tín hiệu được gán và hàm đặc trưng được gọi.
    // ApplyStop điều khiển đóng vị thế nên được tính là lệnh thoát.
    public bool HasFilter { get; set; }
    public bool HasBuy { get; set; }
    public bool HasSell { get; set; }
    public bool HasShort { get; set; }
    public bool HasCover { get; set; }
    public bool HasApplyStop { get; set; }
    public bool HasPlot { get; set; }
    public bool HasAddColumn { get; set; }
    public bool HasCustomBacktester { get; set; }
    public bool HasOptimize { get; set; }

    // --- VỊ TRÍ gán đầu tiên của từng tên biến (so khớp không phân biệt hoa thường).
    public Dictionary<string, (TextPos Start, TextPos End)> FirstAssignment { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Only Buy or Short count as entry. Sell, Cover or ApplyStop alone is an exit without an
    /// entry, which classifies as indicator.
    /// </summary>
    public bool HasEntry => HasBuy || HasShort;
    public bool HasExit => HasSell || HasCover || HasApplyStop;

    /// <summary>Trích fact từ toàn bộ phép gán/lời gọi, kể cả thân hàm.</summary>
    public static PurposeFacts Collect(ProgramNode program)
    {
        var f = new PurposeFacts();
        // Function bodies are entered, so a Buy assigned inside a user function still counts.
        foreach (var node in AstWalker.All(program, enterFunctions: true))
        {
            switch (node)
            {
                // AssignedName also maps Buy[i] = ... to "buy". Member targets such as a.Buy give
                // null and are ignored.
                case AssignExpr asg when AstWalker.AssignedName(asg.Target) is { } name:
                    // TryAdd keeps the first assignment in walk order, which is source order.
                    // Later assignments to the same name are dropped, and the span covers the
                    // whole assignment expression.
                    f.FirstAssignment.TryAdd(name, (asg.Start, asg.End));
                    switch (name.ToLowerInvariant())
                    {
                        case "filter": f.HasFilter = true; break;
                        case "buy": f.HasBuy = true; break;
                        case "sell": f.HasSell = true; break;
                        case "short": f.HasShort = true; break;
                        case "cover": f.HasCover = true; break;
                    }
                    break;
                // Only calls through a plain name are matched, so a call on a member such as
                // bo.Backtest() is not.
                case CallExpr { Callee: IdentExpr fn }:
                    switch (fn.Name.ToLowerInvariant())
                    {
                        case "applystop": f.HasApplyStop = true; break;
                        // Any name starting with "plot" counts, for example PlotShapes or
                        // PlotOHLC.
                        case var n when n.StartsWith("plot", StringComparison.Ordinal): f.HasPlot = true; break;
                        case "addcolumn" or "addtextcolumn" or "addmulticolumn" or "addrow":
                            f.HasAddColumn = true;
                            break;
                        case "setcustombacktestproc": f.HasCustomBacktester = true; break;
                        case "optimize": f.HasOptimize = true; break;
                    }
                    break;
            }
        }
        return f;
    }
}

/// <summary>
/// Phân loại mục đích của một công thức AFL: Filter ∧ entry ∧ exit → mixed;
/// Filter → filter; entry → backtest; còn lại → indicator.
/// </summary>
public static class PurposeClassifier
{
    public const string Filter = "filter";
    public const string Backtest = "backtest";
    public const string Indicator = "indicator";
    public const string Mixed = "mixed";

    /// <summary>Parse→Collect→Phân loại. Mã rỗng → indicator.</summary>
    public static string Classify(string code) =>
        string.IsNullOrWhiteSpace(code) ? Indicator : Classify(PurposeFacts.Collect(Parser.Parse(code).Program));

    /// <summary>
    /// Order matters here. Filter with Buy but no exit gives filter, not mixed, and Buy plus Sell
    /// without Filter gives backtest.
    /// </summary>
    public static string Classify(PurposeFacts f) =>
        f.HasFilter && f.HasEntry && f.HasExit ? Mixed
        : f.HasFilter ? Filter
        : f.HasEntry ? Backtest
        : Indicator;

    /// <summary>Giá trị có phải một trong bốn mục đích hợp lệ không.</summary>
    public static bool IsValid(string purpose) =>
        purpose is Filter or Backtest or Indicator or Mixed;

    /// <summary>Hiển thị UI (tên tiếng Việt) — KHÔNG dùng làm giá trị phân loại.</summary>
    public static string DisplayName(string purpose) => purpose switch
    {
        Filter => "Bộ lọc",
        Backtest => "Backtest",
        Mixed => "Hỗn hợp",
        _ => "Chỉ báo",
    };
}
