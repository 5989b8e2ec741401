/*
 * Starts analysis runs and pushes changes to AmiBroker on the model's behalf. The run, backtest
 * and optimize tools share one argument schema, and RunAsync turns that schema into a run request.
 * RunAsync starts the run, records its id on the turn context and waits for the result, which
 * Describe turns into text for the model. PushAsync checks the arguments and asks the user for
 * approval before it saves a formula, creates a watchlist or opens code in the Analysis window.
 * The constructor assembles the tool list that both halves of the partial class answer in
 * ExecuteAsync.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using TelriDex.MetaKit.AI.Knowledge;
using TelriDex.MetaKit.AI.Llm;
using TelriDex.MetaKit.AI.Studio;
using TelriDex.MetaKit.Afl.Analysis;
using TelriDex.MetaKit.Afl.Catalog;
using TelriDex.MetaKit.AmiBroker;
using TelriDex.MetaKit.AmiBroker.Runs;
using TelriDex.MetaKit.Core.Common;
using TelriDex.MetaKit.Core.Settings;
using TelriDex.MetaKit.Data.Engine;
using TelriDex.MetaKit.Data.Explorer;

namespace TelriDex.MetaKit.AI.Agent;

/// <summary>The tools that act in AmiBroker: runs through <see cref="RunService"/> and pushes through <see cref="AmiActions"/>.</summary>
public sealed partial class AgentTools
{
    /// <summary>
    /// Used only by RunAsync to start, await and cancel runs.
    /// </summary>
    private readonly RunService _runs;
    private readonly AmiActions _actions;

    /// <summary>
    /// Fills the fields declared in both halves of the partial class, so it is the only place any
    /// of them is set.
    /// </summary>
    public AgentTools(StudioDatabase db, AflLinter linter, AflCatalog catalog, KnowledgeBase knowledge, DataExplorer explorer,
                      SymbolCatalog symbols, SettingsStore settings, RunService runs, AmiActions actions)
    {
        _db = db;
        _linter = linter;
        _catalog = catalog;
        _knowledge = knowledge;
        _explorer = explorer;
        _symbols = symbols;
        _settings = settings;
        _runs = runs;
        _actions = actions;
        // The common tools come first, then the run and push tools, and the model receives them in
        // that order on every step.
        Definitions = [.. CommonDefinitions, .. RunDefinitions];
    }

    /// <summary>
    /// One argument schema shared by the three run tools; both objects are optional because
    /// RunAsync supplies defaults. The description marks from and to as yyyyMMdd integers, not date
    /// strings.
    /// </summary>
    private const string RunSchema = """
        { "type": "object", "properties": {
            "universe": { "type": "object", "description": "Mặc định: cổ phiếu (types: [stock])", "properties": {
                "kind": { "type": "string", "enum": ["types", "exchanges", "symbols", "all"] },
                "types": { "type": "array", "items": { "type": "string" } }, "exchanges": { "type": "array", "items": { "type": "string" } },
                "symbols": { "type": "array", "items": { "type": "string" } } } },
            "range": { "type": "object", "description": "Mặc định: Exploration phiên cuối, Backtest/Optimize toàn bộ dữ liệu", "properties": {
                "kind": { "type": "string", "enum": ["all", "lastBars", "lastDays", "fromTo"] }, "bars": { "type": "integer" }, "days": { "type": "integer" },
                "from": { "type": "integer", "description": "yyyyMMdd" }, "to": { "type": "integer", "description": "yyyyMMdd" } } },
            "label": { "type": "string" } } }
        """;

    /// <summary>
    /// Declared here and joined with CommonDefinitions in the constructor; each name must match a
    /// case in ExecuteAsync.
    /// </summary>
    private static readonly ToolDefinition[] RunDefinitions =
    [
        ToolDefinition.Create("run_exploration", "Chạy Exploration code trong editor trên AmiBroker của người dùng và trả bảng kết quả.", RunSchema),
        ToolDefinition.Create("run_backtest", "Chạy Backtest code trong editor trên AmiBroker (thiết lập backtest của người dùng) và trả số liệu.", RunSchema),
        ToolDefinition.Create("run_optimization", "Chạy tối ưu tham số (Optimize() trong code) trên AmiBroker và trả các bộ tham số tốt nhất.", RunSchema),
        ToolDefinition.Create("push_to_amibroker", "Đưa sang AmiBroker (người dùng phải duyệt): lưu code thành formula, tạo watchlist, hoặc mở code trong cửa sổ Analysis.", """
            { "type": "object", "properties": { "action": { "type": "string", "enum": ["formula", "watchlist", "analysis"] },
                "name": { "type": "string" }, "symbols": { "type": "array", "items": { "type": "string" }, "description": "Cho watchlist" } }, "required": ["action"] }
            """),
    ];

    /// <summary>
    /// Runs whatever is in the editor now, not code passed in the arguments, so the model must call
    /// edit_code first when the editor is empty.
    /// </summary>
    private async Task<ToolOutcome> RunAsync(string mode, JsonObject args, ToolContext ctx, CancellationToken ct)
    {
        if (ctx.EditorCode.Trim().Length == 0) return ToolOutcome.Error("Editor đang trống — ghi code bằng edit_code trước khi chạy.");
        // With no arguments, an exploration gets the stock universe over the last bar (Kind
        // lastBars, Bars 1), while a backtest or optimization gets a RunRangeModel with its
        // default values. For example, mode "backtest" with no label gets the title of
        // "run_backtest".
        var request = new RunRequestModel
        {
            Mode = mode,
            Code = ctx.EditorCode,
            Universe = args["universe"]?.Deserialize<UniverseModel>(JsonDefaults.Web) ?? new UniverseModel { Kind = "types", Types = ["stock"] },
            Range = args["range"]?.Deserialize<RunRangeModel>(JsonDefaults.Web)
                    ?? (mode == "explore" ? new RunRangeModel { Kind = "lastBars", Bars = 1 } : new RunRangeModel()),
            StrategyId = ctx.StrategyId,
            ConversationId = ctx.ConversationId,
            Label = Str(args, "label") ?? TitleOf(mode switch { "explore" => "run_exploration", "optimize" => "run_optimization", _ => "run_" + mode }),
        };
        // The id goes on the context before the wait, so the turn keeps it even when the wait is
        // cancelled or throws.
        var started = _runs.Start(request);
        ctx.RunIds.Add(started.Id);
        ctx.Progress(mode, "Đang chạy trên AmiBroker…");
        RunResultModel result;
        try
        {
            result = await _runs.WaitAsync(started.Id, ct);
        }
        catch (OperationCanceledException)
        {
            _runs.Cancel(started.Id);
            throw;
        }
        // A run that ended in any status other than "completed" still returns the full
        // description, so the model can read the errors, and both outcomes carry the run id.
        string text = Describe(result);
        return result.Summary.Status == "completed"
            ? ToolOutcome.Done(text, result.Summary.Headline ?? "Chạy xong", started.Id)
            : ToolOutcome.Error(text, result.Summary.Headline ?? "Chạy lỗi: " + result.Summary.Status, started.Id);
    }

    /// <summary>The result as the model reads it: status, errors with their lines, then the table or the metrics.</summary>
    internal static string Describe(RunResultModel r)
    {
        // Builds the text in a fixed order: status line, errors with their line where known, log
        // entries at warn or error level, then each result section that is present.
        var sb = new StringBuilder($"Trạng thái: {r.Summary.Status}. {r.Summary.Headline}\n");
        foreach (var e in r.Errors)
            sb.Append("Lỗi").Append(e.Line is { } line ? " dòng " + line : "").Append(": ").Append(e.Message).Append('\n');
        foreach (var l in r.Log.Where(l => l.Level is "warn" or "error"))
            sb.Append(l.Level).Append(": ").Append(l.Message).Append('\n');
        if (r.Exploration is { } x)
        {
            // At most 40 rows are listed. For example, 55 rows give 40 lines followed by a note
            // that 15 more remain; Total is printed separately and can differ from the row count.
            sb.Append(CultureInfo.InvariantCulture, $"Exploration: {x.Total} dòng.\n");
            sb.AppendJoin(",", x.Columns.Select(c => c.Title)).Append('\n');
            foreach (var row in x.Rows.Take(40))
                sb.AppendJoin(',', row.Select(v => Convert.ToString(v, CultureInfo.InvariantCulture))).Append('\n');
            if (x.Rows.Count > 40) sb.Append("… (còn ").Append(x.Rows.Count - 40).Append(" dòng)\n");
            // Only the first 8 industry groups are serialized, but every exchange group is.
            if (x.ByIndustry.Count > 0) sb.Append("Theo ngành: ").Append(JsonSerializer.Serialize(x.ByIndustry.Take(8), JsonDefaults.Web)).Append('\n');
            if (x.ByExchange.Count > 0) sb.Append("Theo sàn: ").Append(JsonSerializer.Serialize(x.ByExchange, JsonDefaults.Web)).Append('\n');
        }
        if (r.Backtest is { } b)
        {
            sb.Append("Chỉ số: ").Append(JsonSerializer.Serialize(b.Metrics, JsonDefaults.Web)).Append('\n');
            if (b.Robustness is { } rb) sb.Append("Độ tin cậy: ").Append(JsonSerializer.Serialize(rb, JsonDefaults.Web)).Append('\n');
            // Only the top 5 contributors and the first 15 optimization rows are sent, so the text
            // stays short for the model.
            if (b.Contributors.Count > 0) sb.Append("Đóng góp nhiều nhất: ").Append(JsonSerializer.Serialize(b.Contributors.Take(5), JsonDefaults.Web)).Append('\n');
            if (b.Assumptions.Count > 0) sb.Append("Giả định: ").AppendJoin("; ", b.Assumptions).Append('\n');
        }
        if (r.Optimization is { } o)
        {
            sb.Append("Tối ưu ").AppendJoin(", ", o.Params).Append(" theo ").Append(o.Objective).Append(CultureInfo.InvariantCulture, $", {o.Rows.Count} bộ; tốt nhất:\n");
            foreach (var row in o.Rows.Take(15))
                sb.Append(JsonSerializer.Serialize(row, JsonDefaults.Web)).Append('\n');
        }
        // Every line ends in a newline, and TrimEnd drops the last one.
        return sb.ToString().TrimEnd();
    }

    private async Task<ToolOutcome> PushAsync(string callId, JsonObject args, ToolContext ctx)
    {
        // A missing or non-string action becomes empty, which falls through to the null
        // description and the error below.
        string action = Str(args, "action") ?? "";
        string name = Str(args, "name") is { Length: > 0 } n ? n : "TelriDex AI";
        // Symbols are trimmed, upper-cased and de-duplicated, and empty ones are dropped. For
        // example, [" fpt", "FPT", ""] becomes ["FPT"].
        var symbols = (args["symbols"] as JsonArray ?? []).Select(s => ((string?)s ?? "").Trim().ToUpperInvariant()).Where(s => s.Length > 0).Distinct().ToList();
        // The description is both the text shown in the approval prompt and the check that the
        // action is known. The watchlist text names only the first 20 symbols but gives the full
        // count.
        string? description = action switch
        {
            "formula" => $"Lưu code trong editor thành công thức \"{name}\" trong thư mục Formulas của AmiBroker.",
            "watchlist" => $"Tạo watchlist \"{name}\" với {symbols.Count} mã trong AmiBroker: {string.Join(", ", symbols.Take(20))}",
            "analysis" => "Mở code trong editor ở cửa sổ Analysis của AmiBroker.",
            _ => null,
        };
        // All argument checks happen before approval, so the user is never asked to approve a
        // request that would fail anyway.
        if (description is null) return ToolOutcome.Error("action phải là formula, watchlist hoặc analysis.");
        if (action != "watchlist" && ctx.EditorCode.Trim().Length == 0) return ToolOutcome.Error("Editor đang trống — chưa có code để đưa sang AmiBroker.");
        if (action == "watchlist" && symbols.Count == 0) return ToolOutcome.Error("Cần danh sách mã (symbols) để tạo watchlist.");
        // Waits until the user decides, the turn is stopped, or the tool was earlier marked as
        // always allowed.
        if (!await ctx.RequestApproval(callId, "push_to_amibroker", TitleOf("push_to_amibroker"), description))
            return ToolOutcome.Denied("Người dùng không cho phép thao tác này trên AmiBroker. Đừng thử lại trừ khi người dùng yêu cầu.");

        // Anything other than formula or watchlist reaches the last arm, which by now can only be
        // analysis; it opens the editor code as an exploration request.
        OperationResultView result = action switch
        {
            "formula" => await _actions.SaveFormulaAsync(name, ctx.EditorCode),
            "watchlist" => await _actions.CreateWatchlistAsync(name, symbols),
            _ => await _actions.OpenAnalysisAsync(new RunRequestModel { Mode = "explore", Code = ctx.EditorCode, StrategyId = ctx.StrategyId, ConversationId = ctx.ConversationId, Label = name }),
        };
        // The action's message is used both as the model's output and as the short summary.
        return result.Ok ? ToolOutcome.Done(result.Message, result.Message) : ToolOutcome.Error(result.Message);
    }
}
