/*
 * Defines the general agent tools: editing the editor code, looking up AFL documentation and the
 * indicator library, saving strategies, and reading local market data and symbols. ExecuteAsync
 * dispatches each model call by name. Every tool reads its arguments through Str and returns a
 * ToolOutcome; none of them throws for bad input. The ToolContext passed in is the shared state of
 * the turn: EditCode and SaveStrategy change its editor code, purpose and strategy id, and later
 * steps in the same turn see those changes. Results are also written to StudioDatabase so they
 * survive the turn.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using TelriDex.MetaKit.AI.Knowledge;
using TelriDex.MetaKit.AI.Llm;
using TelriDex.MetaKit.AI.Studio;
using TelriDex.MetaKit.Afl.Analysis;
using TelriDex.MetaKit.Afl.Catalog;
using TelriDex.MetaKit.Contracts.Storage;
using TelriDex.MetaKit.Core.Settings;
using TelriDex.MetaKit.Data.Engine;
using TelriDex.MetaKit.Data.Explorer;

namespace TelriDex.MetaKit.AI.Agent;

/// <summary>The tools that the system prompt names: their definitions for the model and what each one does.</summary>
public sealed partial class AgentTools
{
    private readonly StudioDatabase _db;
    private readonly AflLinter _linter;
    private readonly AflCatalog _catalog;
    private readonly KnowledgeBase _knowledge;
    private readonly DataExplorer _explorer;
    private readonly SymbolCatalog _symbols;
    private readonly SettingsStore _settings;

    /// <summary>
    /// Assigned once in the constructor; StudioAgent sends this list to the model on every step.
    /// </summary>
    public IReadOnlyList<ToolDefinition> Definitions { get; }

    /// <summary>
    /// Spliced into both edit_code and save_strategy schemas through the double-brace raw string
    /// interpolation.
    /// </summary>
    private const string PurposeSchema = """{ "type": "string", "enum": ["filter", "backtest", "indicator", "mixed"] }""";

    private static readonly ToolDefinition[] CommonDefinitions =
    [
        ToolDefinition.Create("edit_code", "Ghi code AFL vào editor của người dùng: `code` là toàn bộ file, hoặc `edits` là các cặp tìm-thay trên code hiện có. Trả về kết quả linter.", $$"""
            { "type": "object", "properties": {
                "code": { "type": "string", "description": "Toàn bộ code AFL mới" },
                "edits": { "type": "array", "items": { "type": "object", "properties": { "find": { "type": "string" }, "replace": { "type": "string" } }, "required": ["find", "replace"] } },
                "purpose": {{PurposeSchema}} } }
            """),
        ToolDefinition.Create("afl_docs", "Tra cú pháp, tham số và ví dụ của hàm/biến/hằng AFL (gồm hàm plugin TelriDex FA_*).", """
            { "type": "object", "properties": { "query": { "type": "string", "description": "Tên hàm (nhiều tên cách nhau bởi dấu phẩy) hoặc từ khoá" } }, "required": ["query"] }
            """),
        ToolDefinition.Create("indicator_library", "Lấy code mẫu chỉ báo của thư viện TelriDex (dùng nguyên văn). Không có `name` thì trả danh sách.", """
            { "type": "object", "properties": { "name": { "type": "string" } } }
            """),
        ToolDefinition.Create("save_strategy", "Lưu code đang có trong editor thành chiến lược (mỗi lần lưu là một phiên bản mới).", $$"""
            { "type": "object", "properties": { "name": { "type": "string" }, "purpose": {{PurposeSchema}}, "description": { "type": "string" },
                "tags": { "type": "array", "items": { "type": "string" } }, "note": { "type": "string", "description": "Ghi chú phiên bản" } }, "required": ["name"] }
            """),
        ToolDefinition.Create("market_data", "Đọc dữ liệu giá gần đây của một mã từ dữ liệu TelriDex trên máy người dùng.", """
            { "type": "object", "properties": { "symbol": { "type": "string" }, "type": { "type": "string", "description": "Loại mã: stock, index, futures…" },
                "interval": { "type": "string", "enum": ["eod", "minute"] }, "bars": { "type": "integer", "minimum": 1, "maximum": 200 } }, "required": ["symbol"] }
            """),
        ToolDefinition.Create("search_symbols", "Tìm mã chứng khoán theo mã hoặc tên (có/không dấu).", """
            { "type": "object", "properties": { "query": { "type": "string" }, "type": { "type": "string" }, "limit": { "type": "integer", "minimum": 1, "maximum": 30 } }, "required": ["query"] }
            """),
    ];

    /// <summary>
    /// The display title of a tool; any unknown name is returned unchanged as its own title.
    /// </summary>
    public static string TitleOf(string tool) => tool switch
    {
        "edit_code" => "Ghi code vào editor",
        "afl_docs" => "Tra cứu AFL",
        "indicator_library" => "Thư viện chỉ báo",
        "run_exploration" => "Chạy Exploration",
        "run_backtest" => "Chạy Backtest",
        "run_optimization" => "Chạy tối ưu",
        "push_to_amibroker" => "Đưa sang AmiBroker",
        "save_strategy" => "Lưu chiến lược",
        "market_data" => "Dữ liệu thị trường",
        "search_symbols" => "Tìm mã",
        _ => tool,
    };

    /// <summary>
    /// The synchronous tools are wrapped in completed tasks. Only the run tools receive the
    /// cancellation token, and an unknown tool name becomes an error outcome sent back to the model
    /// rather than an exception.
    /// </summary>
    public Task<ToolOutcome> ExecuteAsync(LlmToolCall call, JsonObject args, ToolContext ctx, CancellationToken ct) => call.Name switch
    {
        "edit_code" => Task.FromResult(EditCode(args, ctx)),
        "afl_docs" => Task.FromResult(AflDocs(Str(args, "query") ?? "")),
        "indicator_library" => Task.FromResult(IndicatorLibrary(Str(args, "name"))),
        "save_strategy" => Task.FromResult(SaveStrategy(args, ctx)),
        "market_data" => Task.FromResult(MarketData(args)),
        "search_symbols" => Task.FromResult(SearchSymbols(args)),
        "run_exploration" => RunAsync("explore", args, ctx, ct),
        "run_backtest" => RunAsync("backtest", args, ctx, ct),
        "run_optimization" => RunAsync("optimize", args, ctx, ct),
        "push_to_amibroker" => PushAsync(call.CallId, args, ctx),
        _ => Task.FromResult(ToolOutcome.Error("Không có công cụ " + call.Name + ".")),
    };

    /// <summary>
    /// A full `code` string wins over `edits`. Edits are applied in order, each one to the result
    /// of the previous edit. Any failed edit returns before the context changes, so a partly
    /// applied edit list never reaches the editor.
    /// </summary>
    private ToolOutcome EditCode(JsonObject args, ToolContext ctx)
    {
        string previous = ctx.EditorCode;
        string next;
        if (Str(args, "code") is { } code) next = code;
        else if (args["edits"] is JsonArray { Count: > 0 } edits)
        {
            next = previous;
            foreach (var edit in edits)
            {
                // A missing or empty find gives index -1, so an empty find is reported as not
                // found rather than matching at position 0.
                string find = (string?)edit?["find"] ?? "", replace = (string?)edit?["replace"] ?? "";
                int at = find.Length == 0 ? -1 : next.IndexOf(find, StringComparison.Ordinal);
                if (at < 0) return ToolOutcome.Error("Không tìm thấy đoạn cần thay trong code hiện tại: " + find);
                // Each find must occur exactly once. For example, find "x=" in "x=1;x=2" matches
                // at 0 and again at 4, so the edit is rejected as ambiguous.
                if (next.IndexOf(find, at + 1, StringComparison.Ordinal) >= 0)
                    return ToolOutcome.Error("Đoạn cần thay xuất hiện nhiều lần — thêm dòng xung quanh để chỉ đúng một chỗ: " + find);
                next = string.Concat(next.AsSpan(0, at), replace, next.AsSpan(at + find.Length));
            }
        }
        else return ToolOutcome.Error("Cần `code` (toàn bộ file) hoặc `edits` (tìm-thay).");

        // A purpose is used only if the classifier accepts it; otherwise the purpose is inferred
        // from the new code.
        string purpose = Str(args, "purpose") is { } p && PurposeClassifier.IsValid(p) ? p : PurposeClassifier.Classify(next);
        // Lints and counts changes before the context is overwritten, because LinesChanged needs
        // the previous text.
        var lint = _linter.Lint(next, purpose);
        int changed = LinesChanged(previous, next);
        // Updates the in-turn state, saves the editor for the conversation, then raises the
        // code.applied event through the callback, in that order.
        ctx.EditorCode = next;
        ctx.CodeEdited = true;
        ctx.Purpose = purpose;
        _db.SaveEditor(ctx.ConversationId, next, purpose);
        ctx.CodeApplied(next, previous, purpose, changed);
        string summary = lint.HasErrors || lint.WarningCount > 0
            ? $"Đã ghi code — {lint.ErrorCount} lỗi, {lint.WarningCount} cảnh báo"
            : "Đã ghi code — không có lỗi";
        // The model gets the line count, the changed lines and the full lint report; the short
        // summary only counts errors and warnings.
        return ToolOutcome.Done($"Đã ghi code vào editor ({next.Split('\n').Length} dòng, {changed} dòng thay đổi, mục đích: {purpose}).\n{lint.ToAgentReport()}", summary);
    }

    /// <summary>Lines of the new text that the old one does not hold (or the other way round, whichever is more).</summary>
    internal static int LinesChanged(string before, string after)
    {
        // An empty text counts as no lines rather than one empty line. For example, "a\nb\nc" to
        // "a\nx\nc": x is added (1), and b is left over (1), so the result is 1. "a\nb" to
        // "a\nb\nc\nd" gives 2. List.Remove takes one copy at a time, so duplicated lines are
        // matched one for one.
        var left = before.Length == 0 ? new List<string>() : before.ReplaceLineEndings("\n").Split('\n').ToList();
        int added = 0;
        foreach (var line in after.Length == 0 ? [] : after.ReplaceLineEndings("\n").Split('\n'))
            if (!left.Remove(line)) added++;
        return Math.Max(added, left.Count);
    }

    private ToolOutcome AflDocs(string query)
    {
        var sb = new StringBuilder();
        // Splits on commas, semicolons, spaces and newlines, and only the first 10 names are
        // looked up.
        var names = query.Split([',', ';', ' ', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var name in names.Take(10))
        {
            // Each name is tried as a function (trailing parentheses removed, so "MA()" looks up
            // "MA"), then as a variable, then as a constant. Names that match nothing add no text.
            if (_catalog.Function(name.TrimEnd('(', ')')) is { } f) Describe(sb, f);
            else if (_catalog.Variable(name) is { } v) sb.Append($"Biến {v.Name}{(v.Aliases.Count > 0 ? " (" + string.Join(", ", v.Aliases) + ")" : "")}: {v.Type} — {v.Summary}\n\n");
            else if (_catalog.IsConstant(name)) sb.Append($"{name}: hằng số AFL có sẵn.\n\n");
        }
        // Only when no name matched is the whole trimmed query searched as a substring of function
        // name, summary or category, with at most 8 hits.
        if (sb.Length == 0)
        {
            string q = query.Trim();
            foreach (var f in _catalog.File.Functions.Where(f => f.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                                                                || f.Summary.Contains(q, StringComparison.OrdinalIgnoreCase)
                                                                || f.Category.Contains(q, StringComparison.OrdinalIgnoreCase)).Take(8))
                Describe(sb, f);
        }
        // Finding nothing is still a completed outcome, with text telling the model not to invent
        // functions.
        return sb.Length == 0
            ? ToolOutcome.Done($"Không có hàm/biến AFL nào khớp \"{query}\". Đừng dùng hàm không có trong tài liệu.", "Không tìm thấy")
            : ToolOutcome.Done(sb.ToString().TrimEnd(), "Tra: " + query);

        // Lists only the parameters that have a description.
        static void Describe(StringBuilder sb, AflFunction f)
        {
            sb.Append(f.Signature).Append(" → ").Append(f.Returns).Append(f.Plugin ? " [hàm plugin TelriDex]" : "").Append('\n').Append(f.Summary).Append('\n');
            foreach (var p in f.Params.Where(p => p.Description is not null))
                sb.Append("- ").Append(p.Name).Append(p.Default is null ? "" : " = " + p.Default).Append(": ").Append(p.Description).Append('\n');
            if (f.Example is not null) sb.Append("Ví dụ: ").Append(f.Example).Append('\n');
            sb.Append('\n');
        }
    }

    private ToolOutcome IndicatorLibrary(string? name)
    {
        // Only letters and digits are kept for the key. For example, "RSI-14" becomes "RSI14". The
        // key is compared case-insensitively with the indicator keys, and the trimmed name is also
        // tried as part of a title.
        string key = new((name ?? "").Where(char.IsLetterOrDigit).ToArray());
        // An empty key stops every match, so a call with no usable name falls through to the list.
        var match = _knowledge.Indicators.FirstOrDefault(i => key.Length > 0 && (i.Key.Equals(key, StringComparison.OrdinalIgnoreCase)
                                                               || i.Value.Title.Contains(name!.Trim(), StringComparison.OrdinalIgnoreCase)));
        // A default KeyValuePair has a null key, which is how no match is detected here.
        if (match.Key is not null)
            return ToolOutcome.Done($"{match.Value.Title} — dùng NGUYÊN VĂN:\n```afl\n{match.Value.Code}\n```", match.Value.Title);
        return ToolOutcome.Done("Thư viện chỉ báo TelriDex (gọi lại với name):\n"
                                + string.Join("\n", _knowledge.Indicators.Select(i => $"- {i.Key}: {i.Value.Title}")), "Danh sách chỉ báo");
    }

    private ToolOutcome SaveStrategy(JsonObject args, ToolContext ctx)
    {
        if (ctx.EditorCode.Trim().Length == 0) return ToolOutcome.Error("Editor đang trống — chưa có code để lưu.");
        // Passing the context's strategy id lets the store save into an existing strategy; without
        // one, purpose falls back to the conversation's purpose.
        var strategy = _db.SaveStrategy(new SaveStrategyParamsModel
        {
            Id = ctx.StrategyId,
            Name = Str(args, "name") ?? "",
            Purpose = Str(args, "purpose") ?? ctx.Purpose ?? "",
            Code = ctx.EditorCode,
            Description = Str(args, "description"),
            Tags = (args["tags"] as JsonArray)?.Select(t => (string?)t ?? "").Where(t => t.Length > 0).ToList(),
            Note = Str(args, "note"),
            Source = "agent",
            ConversationId = ctx.ConversationId,
        });
        // The new id goes back onto the context and the conversation, so a later save in the same
        // turn or conversation targets the same strategy.
        ctx.StrategyId = strategy.Id;
        _db.SetConversationStrategy(ctx.ConversationId, strategy.Id);
        // The first entry of Versions is read as the version just saved.
        int number = strategy.Versions[0].Number;
        return ToolOutcome.Done($"Đã lưu chiến lược \"{strategy.Name}\" — phiên bản {number}.", $"Đã lưu \"{strategy.Name}\" v{number}");
    }

    private ToolOutcome MarketData(JsonObject args)
    {
        string symbol = (Str(args, "symbol") ?? "").Trim().ToUpperInvariant();
        // The data folder comes from current settings, so it is read again on every call.
        if (_settings.Current.DataDir is not { Length: > 0 } dataDir) return ToolOutcome.Error("Chưa chọn thư mục dữ liệu AmiBroker trong Thiết lập.");
        // Without a type argument, the type is taken from a symbol search result whose symbol
        // matches exactly, and "stock" is used if none matches.
        string type = Str(args, "type") ?? _symbols.Search(symbol, null, 10).FirstOrDefault(s => s.Symbol.Equals(symbol, StringComparison.OrdinalIgnoreCase))?.Type ?? "stock";
        var kind = Str(args, "interval") == "minute" ? DataKind.Minute : DataKind.EOD;
        // Defaults to 30 bars and is clamped to 1..200. For example, 500 becomes 200 and 0 becomes
        // 1.
        int count = Math.Clamp((int?)args["bars"] ?? 30, 1, 200);
        // Loads every stored bar and prints only the tail. With 25 bars and count 30, the loop
        // starts at index 0 and the header says 25.
        var bars = _explorer.GetBars(dataDir, symbol, type, kind, null, null, null);
        if (bars.Date.Count == 0) return ToolOutcome.Error($"Chưa có dữ liệu {kind} của {symbol} ({type}) trên máy.");
        var sb = new StringBuilder($"{symbol} ({type}, {(kind == DataKind.EOD ? "ngày" : "phút")}), giá nghìn đồng, {Math.Min(count, bars.Date.Count)} phiên gần nhất:\n");
        sb.Append(kind == DataKind.EOD ? "Ngay,Mo,Cao,Thap,Dong,KL\n" : "Ngay,Gio,Mo,Cao,Thap,Dong,KL\n");
        for (int i = Math.Max(0, bars.Date.Count - count); i < bars.Date.Count; i++)
            sb.Append(CultureInfo.InvariantCulture, $"{bars.Date[i]}{(kind == DataKind.EOD ? "" : "," + bars.Time[i])},{bars.Open[i]},{bars.High[i]},{bars.Low[i]},{bars.Close[i]},{bars.Volume[i]}\n");
        return ToolOutcome.Done(sb.ToString().TrimEnd(), $"{symbol}: {Math.Min(count, bars.Date.Count)} phiên");
    }

    private ToolOutcome SearchSymbols(JsonObject args)
    {
        // The limit defaults to 10 and is clamped to 1..30.
        var found = _symbols.Search(Str(args, "query") ?? "", Str(args, "type"), Math.Clamp((int?)args["limit"] ?? 10, 1, 30));
        return found.Count == 0
            ? ToolOutcome.Done("Không tìm thấy mã nào.", "0 mã")
            : ToolOutcome.Done(string.Join("\n", found.Select(s => $"{s.Symbol} ({s.Type}{(s.Exchange is null ? "" : ", " + s.Exchange)}) — {s.Name}")), $"{found.Count} mã");
    }

    /// <summary>
    /// Returns a value only when the argument is a JSON string; numbers, arrays, objects and
    /// missing keys all give null.
    /// </summary>
    private static string? Str(JsonObject args, string name) => args[name] is JsonValue v && v.TryGetValue(out string? s) ? s : null;
}
