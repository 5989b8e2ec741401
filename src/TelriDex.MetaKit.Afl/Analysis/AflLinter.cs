/*
 * Lints an AFL formula: parser errors become diagnostics, then top-level code and each function
 * body are walked as separate scopes for per-node rules, read-before-assignment checks and a
 * coarse type inference, and finally the formula's purpose is checked for the signal variables it
 * needs. A nested Run object holds the shared diagnostics list and per-formula state: user
 * function arities, source lines and the severity used for unknown names. Its type map is rebuilt
 * during each scope pass. Fixes carry replacement text cut from the original source, and the
 * result is sorted by position.
 */
using System.Globalization;
using TelriDex.MetaKit.Afl.Catalog;
using TelriDex.MetaKit.Afl.Syntax;

namespace TelriDex.MetaKit.Afl.Analysis;

/// <summary>
/// Kiểm tra một công thức AFL: lỗi cú pháp (AFL000) và các luật AFL001–AFL016 trên cây cú pháp, theo danh mục hàm.
/// Mỗi chẩn đoán có vị trí; <see cref="DiagnosticFix.Replacement"/> thay cho đúng đoạn [Line,Column)–[EndLine,EndColumn).
/// </summary>
public sealed class AflLinter(AflCatalog catalog)
{
    // Tên của ngôn ngữ nền tảng khác (Pine Script, MetaStock, Python…) → tên AFL.
    private static readonly Dictionary<string, string> ForeignNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["SMA"] = "MA", ["Mov"] = "MA", ["Average"] = "MA", ["iff"] = "IIf", ["crossover"] = "Cross",
        ["Input"] = "Param", ["print"] = "printf", ["plotshape"] = "PlotShapes", ["highest"] = "HHV", ["lowest"] = "LLV",
        ["stdev"] = "StDev", ["security"] = "Foreign", ["Alert"] = "AlertIf", ["hlc3"] = "Avg", ["bar_index"] = "BarIndex()",
    };

    /// <summary>
    /// Any call to one of these names gets a look-ahead warning in CheckCall; lookup ignores case.
    /// </summary>
    private static readonly HashSet<string> FutureFunctions = new(["Zig", "Peak", "Trough", "PeakBars", "TroughBars"], StringComparer.OrdinalIgnoreCase);

    // Tiền tố thư viện của Pine Script/Python: ta.sma(…), math.abs(…).
    private static readonly HashSet<string> ForeignNamespaces = new(["ta", "math", "np", "request", "strategy"], StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Compared exactly with the catalog function's Category; every function in it triggers the
    /// security error.
    /// </summary>
    private const string FileNetworkCategory = "Files & network";

    /// <summary>
    /// An explicit purpose overrides the detected one only for the purpose check; the result always
    /// reports the detected purpose.
    /// </summary>
    public AflLintResult Lint(string code, string? purpose = null)
    {
        var (program, errors) = Parser.Parse(code);
        var run = new Run(catalog, code, program);
        run.Diags.AddRange(errors.Select(e => AflDiagnostic.At(DiagnosticCodes.Syntax, DiagnosticSeverity.Error, e.Message, e.Start, e.End)));
        // Function bodies are skipped here and each gets its own pass with its parameters
        // pre-declared, so a top-level variable read inside a function is reported unless a scope
        // statement declares it.
        run.CheckScope(AstWalker.All(program, enterFunctions: false).ToList(), null);
        foreach (var fn in AstWalker.All(program).OfType<FunctionDecl>())
            run.CheckScope(AstWalker.Descendants(fn, enterFunctions: false).ToList(), fn.Params);

        var facts = PurposeFacts.Collect(program);
        string detected = PurposeClassifier.Classify(facts);
        run.CheckPurpose(facts, purpose ?? detected);
        // OrderBy/ThenBy are stable, so diagnostics at the same position keep insertion order:
        // syntax errors, then scope passes, then purpose.
        return new AflLintResult(run.Diags.OrderBy(d => d.Line).ThenBy(d => d.Column).ToList(), detected);
    }

    private sealed class Run(AflCatalog catalog, string code, ProgramNode program)
    {
        public readonly List<AflDiagnostic> Diags = [];
        /// <summary>
        /// Maps each user function name to its parameter count, ignoring case; if a name is
        /// declared twice, the last declaration's count wins. These names count as known
        /// identifiers and take precedence over catalog functions in CheckCall.
        /// </summary>
        private readonly Dictionary<string, int> _userFunctions = AstWalker.All(program).OfType<FunctionDecl>()
            .GroupBy(f => f.Name, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.Last().Params.Count, StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Raw source lines for Text(); columns index them directly, so a trailing '\r' from CRLF
        /// input stays at line end and does not shift columns.
        /// </summary>
        private readonly string[] _lines = code.Split('\n');
        /// <summary>
        /// Maps each variable to its inferred type, filled by CheckNode as '=' assignments are met
        /// in walk order, so TypeOf sees only assignments earlier in the node list.
        /// </summary>
        private Dictionary<string, AflType> _types = new(StringComparer.OrdinalIgnoreCase);

        // Tên có thể đến từ tệp #include: tên lạ chỉ là cảnh báo.
        private readonly DiagnosticSeverity _unknownSeverity = program.Body.OfType<PreprocessorStmt>()
            .Any(p => p.Text.StartsWith("#include", StringComparison.OrdinalIgnoreCase)) ? DiagnosticSeverity.Warning : DiagnosticSeverity.Error;

        private void Add(string code, DiagnosticSeverity severity, string message, Node at, DiagnosticFix? fix = null) =>
            Diags.Add(AflDiagnostic.At(code, severity, message, at.Start, at.End, fix));

        /// <summary>Đoạn mã nguồn của một nút (dòng/cột tính từ 1).</summary>
        private string Text(Node n)
        {
            if (n.Start.Line == n.End.Line)
                return _lines[n.Start.Line - 1][(n.Start.Column - 1)..(n.End.Column - 1)];
            // Multi-line: take lines Start..End inclusive, cut the last at End.Column and the
            // first from Start.Column, then rejoin with '\n'.
            var parts = _lines[(n.Start.Line - 1)..n.End.Line];
            parts[^1] = parts[^1][..(n.End.Column - 1)];
            parts[0] = parts[0][(n.Start.Column - 1)..];
            return string.Join("\n", parts);
        }

        /// <summary>
        /// Invariant culture keeps '.' as the decimal separator in messages and fix text, e.g. -1.5
        /// rather than -1,5.
        /// </summary>
        private static string Num(double v) => v.ToString(CultureInfo.InvariantCulture);

        /// <summary>Luật theo từng nút và AFL006 trong một phạm vi: mã top-level (<paramref name="parameters"/> null) hoặc thân một hàm.</summary>
        public void CheckScope(List<Node> nodes, List<string>? parameters)
        {
            // A function body starts without any of the top-level type inferences.
            _types = new Dictionary<string, AflType>(StringComparer.OrdinalIgnoreCase);
            // For each name, the end of its earliest assignment; a read counts as initialized only
            // if it starts at or after that point.
            var assigned = new Dictionary<string, TextPos>(StringComparer.OrdinalIgnoreCase);
            var declared = new HashSet<string>(parameters ?? [], StringComparer.OrdinalIgnoreCase);
            // Identifiers that are not reads: targets of plain '=' (the array itself for x[i] =
            // ...), callee expressions, and the namespace of a foreign dotted call. With compound
            // operators such as '+=', the target still counts as a read.
            var notUses = new HashSet<Node>(ReferenceEqualityComparer.Instance);
            foreach (var n in nodes)
            {
                switch (n)
                {
                    case AssignExpr a when AstWalker.AssignedName(a.Target) is { } name:
                        // Any assignment operator counts, and the earliest end is kept whatever
                        // order the nodes arrive in.
                        if (!assigned.TryGetValue(name, out var first) || Before(a.End, first))
                            assigned[name] = a.End;
                        if (a.Op == "=")
                            notUses.Add(a.Target is IndexExpr ix ? ix.Target : a.Target);
                        break;
                    case CallExpr c:
                        // For ta.sma(...) the 'ta' identifier is excluded so this pass does not
                        // report it; CheckCall reports the dotted name instead.
                        notUses.Add(c.Callee is MemberExpr { Target: IdentExpr ns } && ForeignNamespaces.Contains(ns.Name) ? ns : c.Callee);
                        break;
                    case ScopeDecl s:
                        declared.UnionWith(s.Names.Select(x => x.Name));
                        break;
                }
                CheckNode(n);
            }

            // AFL006: tên được đọc khi chưa có phép gán nào trước đó.
            var reported = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Example: in 'x = x + 1;' with no earlier assignment, the right-hand x starts before
            // the assignment ends, so it gets the used-before-assignment warning. A name never
            // assigned gets the alias error if ForeignNames knows it, otherwise the unassigned
            // diagnostic at _unknownSeverity.
            foreach (var id in nodes.OfType<IdentExpr>())
            {
                if (notUses.Contains(id) || declared.Contains(id.Name) || IsKnown(id.Name))
                    continue;
                bool ever = assigned.TryGetValue(id.Name, out var at);
                // Only the first offending read of each name per scope is reported.
                if ((ever && !Before(id.Start, at)) || !reported.Add(id.Name))
                    continue;
                if (ever)
                    Add(DiagnosticCodes.Uninitialized, DiagnosticSeverity.Warning, $"'{id.Name}' được dùng trước khi gán giá trị.", id);
                else if (ForeignNames.TryGetValue(id.Name, out var afl))
                    Add(DiagnosticCodes.NonAflAlias, DiagnosticSeverity.Error, $"'{id.Name}' là tên của ngôn ngữ khác; trong AFL dùng {afl}.", id, new DiagnosticFix($"Đổi thành {afl}", afl));
                else
                    Add(DiagnosticCodes.Uninitialized, _unknownSeverity, $"'{id.Name}' chưa từng được gán giá trị (AmiBroker báo Error 29)"
                        + (parameters is null ? "." : "; trong hàm, biến bên ngoài phải khai báo global hoặc truyền qua tham số."), id);
            }
        }

        /// <summary>
        /// Strict ordering: equal positions are not before each other.
        /// </summary>
        private static bool Before(TextPos a, TextPos b) => a.Line < b.Line || (a.Line == b.Line && a.Column < b.Column);

        private bool IsKnown(string name) =>
            catalog.Variable(name) is not null || catalog.IsConstant(name) || catalog.Function(name) is not null || _userFunctions.ContainsKey(name);

        private void CheckNode(Node n)
        {
            switch (n)
            {
                case AssignExpr { Target: IdentExpr target } a:
                    // Only '=' sets the type; compound assignments keep the previous inference.
                    if (a.Op == "=")
                        _types[target.Name] = TypeOf(a.Value);
                    // Else-if chain in priority order, so at most one diagnostic per assignment:
                    // catalog function, then constant or BarCount, then the FA_ prefix.
                    if (catalog.Function(target.Name) is { } builtin)
                        Add(DiagnosticCodes.AssignBuiltin, DiagnosticSeverity.Error, $"Không được gán vào '{target.Name}': đó là hàm dựng sẵn {builtin.Signature}. Đặt tên biến khác.", target);
                    else if (catalog.IsConstant(target.Name) || target.Name.Equals("BarCount", StringComparison.OrdinalIgnoreCase))
                        Add(DiagnosticCodes.AssignBuiltin, DiagnosticSeverity.Error, $"Không được gán vào '{target.Name}': đó là giá trị dựng sẵn chỉ đọc.", target);
                    else if (target.Name.StartsWith("FA_", StringComparison.OrdinalIgnoreCase))
                        Add(DiagnosticCodes.ShadowFunction, DiagnosticSeverity.Warning, $"Tên '{target.Name}' dùng tiền tố FA_ của hàm plugin TelriDex; đặt tên khác.", target);
                    break;
                case FunctionDecl f:
                    if (catalog.Function(f.Name) is not null)
                        Add(DiagnosticCodes.ShadowFunction, DiagnosticSeverity.Warning, $"Hàm '{f.Name}' trùng tên hàm dựng sẵn.", f);
                    foreach (var p in f.Params.Where(p => catalog.Function(p) is not null))
                        Add(DiagnosticCodes.ShadowFunction, DiagnosticSeverity.Warning, $"Tham số '{p}' trùng tên hàm dựng sẵn.", f);
                    break;
                case ScopeDecl s:
                    foreach (var (name, _) in s.Names.Where(x => catalog.Function(x.Name) is not null))
                        Add(DiagnosticCodes.ShadowFunction, DiagnosticSeverity.Warning, $"Biến '{name}' trùng tên hàm dựng sẵn.", s);
                    break;
                case TernaryExpr t:
                    // The fix rebuilds the expression from the source text of its three parts,
                    // e.g. 'a > b ? 1 : 0' becomes 'IIf(a > b, 1, 0)'.
                    Add(DiagnosticCodes.Ternary, DiagnosticSeverity.Error, "AFL không có toán tử ?: — dùng IIf() cho mảng, WriteIf() cho chuỗi, if/else cho số.", t,
                        new DiagnosticFix("Dùng IIf()", $"IIf({Text(t.Condition)}, {Text(t.WhenTrue)}, {Text(t.WhenFalse)})"));
                    break;
                // Only constant indexes are checked; C[-1] gets the fix Ref(C, -1), and a target
                // that is not a plain identifier gets no fix.
                case IndexExpr ix when AstWalker.ConstValue(ix.Index) is < 0 and var v:
                    Add(DiagnosticCodes.NegativeIndex, DiagnosticSeverity.Error, $"Chỉ số âm {Num(v)}: phần tử mảng đánh số 0..BarCount-1.", ix,
                        ix.Target is IdentExpr arr ? new DiagnosticFix("Dùng Ref() để lấy giá trị phiên trước", $"Ref({arr.Name}, {Num(v)})") : null);
                    break;
                case IfStmt s:
                    CheckCondition(s.Condition, "if");
                    break;
                case WhileStmt s:
                    CheckCondition(s.Condition, "while");
                    break;
                case DoWhileStmt s:
                    CheckCondition(s.Condition, "while");
                    break;
                case ForStmt s:
                    // A for loop without a condition still reaches CheckLoopBounds, which returns
                    // at once for it.
                    if (s.Condition is not null)
                        CheckCondition(s.Condition, "for");
                    CheckLoopBounds(s);
                    break;
                case CallExpr c:
                    CheckCall(c);
                    break;
            }
        }

        private void CheckCondition(Expr cond, string keyword)
        {
            // Only a condition inferred as Array is flagged; Unknown passes, so names with no
            // inferred type never trigger it.
            if (TypeOf(cond) == AflType.Array)
                Add(DiagnosticCodes.ArrayCondition, DiagnosticSeverity.Error,
                    $"Điều kiện của {keyword} là mảng — {keyword} chỉ nhận số/boolean. Dùng IIf(), gán thẳng vào Buy/Sell/Filter, LastValue()/SelectedValue() hoặc phần tử x[i].", cond);
        }

        // AFL014/AFL015: for (i = k; i < BarCount; i++) đọc x[i + n] vượt BarCount-1 hoặc x[i - n] âm.
        private void CheckLoopBounds(ForStmt s)
        {
            // Applies only to 'i op bound' where the left side is a bare identifier and the bound
            // mentions BarCount.
            if (s.Condition is not BinaryExpr { Left: IdentExpr i, Right: var bound } cond || !Mentions(bound, "BarCount"))
                return;
            // 'i <= BarCount' with a bare identifier bound runs one past the end; the offset
            // checks are then skipped.
            if (cond.Op == "<=" && bound is IdentExpr)
            {
                Add(DiagnosticCodes.BarCountBound, DiagnosticSeverity.Error, "Vòng lặp chạy tới i = BarCount, vượt phần tử cuối BarCount - 1.", cond,
                    new DiagnosticFix("Dùng < BarCount", $"{i.Name} < BarCount"));
                return;
            }
            // Each index in the body maps to its constant offset from the loop variable: i + k
            // gives k, i - k gives -k, anything else gives 0.
            var offsets = AstWalker.Descendants(s.Body).OfType<IndexExpr>()
                .Select(x => x.Index is BinaryExpr { Op: "+" or "-", Left: IdentExpr v, Right: var k } b && v.Name.Equals(i.Name, StringComparison.OrdinalIgnoreCase) && AstWalker.ConstValue(k) is { } kv
                    ? (b.Op == "+" ? kv : -kv) : 0).ToList();
            // DefaultIfEmpty makes a body with no indexing give 0 for both. Example: x[i + 2] and
            // y[i - 3] give offsets {2, -3}, so ahead is 2 and behind is 3.
            double ahead = offsets.DefaultIfEmpty().Max(), behind = -offsets.DefaultIfEmpty().Min();
            // Only a plain 'i < BarCount' is flagged, so an adjusted bound such as 'i < BarCount -
            // 2' (a BinaryExpr) passes; with ahead 2 the fix is 'i < BarCount - 2'.
            if (ahead > 0 && cond.Op == "<" && bound is IdentExpr)
                Add(DiagnosticCodes.BarCountBound, DiagnosticSeverity.Error, $"Trong vòng lặp đọc [{i.Name} + {Num(ahead)}]: ở phiên cuối chỉ số vượt BarCount - 1.", cond,
                    new DiagnosticFix($"Dừng trước {Num(ahead)} phiên cuối", $"{i.Name} < BarCount - {Num(ahead)}"));
            // Needs a constant start assigned to the loop variable; with behind 3 and 'i = 1' the
            // fix rewrites the init as 'i = 3'.
            if (behind > 0 && s.Init is AssignExpr { Target: IdentExpr iv, Value: var start } init
                && iv.Name.Equals(i.Name, StringComparison.OrdinalIgnoreCase) && AstWalker.ConstValue(start) is { } sv && sv < behind)
                Add(DiagnosticCodes.NegativeIndex, DiagnosticSeverity.Error, $"Trong vòng lặp đọc [{i.Name} - {Num(behind)}]: với {i.Name} = {Num(sv)} chỉ số bị âm.", init,
                    new DiagnosticFix($"Bắt đầu từ {i.Name} = {Num(behind)}", $"{i.Name} = {Num(behind)}"));
        }

        private static bool Mentions(Expr e, string name) => AstWalker.Mentions(e, name);

        private void CheckCall(CallExpr c)
        {
            // Two-part dotted calls under a foreign namespace map through ForeignNames first, then
            // the catalog's own spelling: ta.sma becomes MA. If neither resolves, the call falls
            // through and, having no identifier callee, gets no further checks.
            if (c.Callee is MemberExpr m && AstWalker.DottedName(m) is { } dotted && dotted.Split('.') is [var ns, var member]
                && ForeignNamespaces.Contains(ns) && Resolve(member) is { } mapped)
            {
                Add(DiagnosticCodes.NonAflAlias, DiagnosticSeverity.Error, $"'{dotted}' không phải AFL; trong AFL dùng {mapped}.", m, new DiagnosticFix($"Đổi thành {mapped}", mapped));
                return;
            }
            if (c.Callee is not IdentExpr callee)
                return;
            string name = callee.Name;
            // User functions shadow catalog functions here: only their arity is checked, none of
            // the catalog rules.
            if (_userFunctions.TryGetValue(name, out int count))
            {
                if (c.Args.Count != count)
                    Add(DiagnosticCodes.ArgCount, DiagnosticSeverity.Error, $"Hàm '{name}' nhận {count} đối số, ở đây có {c.Args.Count}.", c);
                return;
            }
            var f = catalog.Function(name);
            if (f is null)
            {
                if (ForeignNames.TryGetValue(name, out var afl))
                    Add(DiagnosticCodes.NonAflAlias, DiagnosticSeverity.Error, $"'{name}' là tên của ngôn ngữ khác; trong AFL dùng {afl}.", callee, new DiagnosticFix($"Đổi thành {afl}", afl));
                else
                {
                    // Suggestions come only from catalog function names, not from user functions.
                    var near = Nearest(name, catalog.File.Functions.Select(x => x.Name));
                    Add(DiagnosticCodes.UnknownFunction, _unknownSeverity, $"Không có hàm '{name}' trong AFL (AmiBroker báo Invalid identifier)" + (near is null ? "." : $"; có phải {near}?"),
                        callee, near is null ? null : new DiagnosticFix($"Đổi thành {near}", near));
                }
                return;
            }

            // Equal MinArgs and MaxArgs print a single count; otherwise a range such as 1–3.
            if (c.Args.Count < f.MinArgs || c.Args.Count > f.MaxArgs)
                Add(DiagnosticCodes.ArgCount, DiagnosticSeverity.Error,
                    $"{f.Name} nhận {(f.MinArgs == f.MaxArgs ? $"{f.MinArgs}" : $"{f.MinArgs}–{f.MaxArgs}")} đối số, ở đây có {c.Args.Count}: {f.Signature}.", c);
            if (f.Category == FileNetworkCategory)
                Add(DiagnosticCodes.Security, DiagnosticSeverity.Error, $"{f.Name}() thao tác file/mạng/chương trình ngoài — không được phép trong công thức.", callee);
            if (FutureFunctions.Contains(name))
                Add(DiagnosticCodes.LookAhead, DiagnosticSeverity.Warning, $"{f.Name}() dùng dữ liệu tương lai — không dùng cho tín hiệu mua bán hay bộ lọc.", callee);
            // The field checks below apply only when the first argument is a string literal;
            // computed strings are not checked.
            string? firstString = c.Args.FirstOrDefault() is StringExpr s0 ? s0.Value : null;
            // Cases match f.Name, the catalog's spelling, not the spelling at the call site.
            switch (f.Name)
            {
                // A positive constant shift reads ahead, e.g. Ref(C, 1); Ref(C, -1) and
                // non-constant shifts pass.
                case "Ref" when c.Args.Count == 2 && AstWalker.ConstValue(c.Args[1]) is > 0 and var ahead:
                    Add(DiagnosticCodes.LookAhead, DiagnosticSeverity.Warning, $"Ref(..., {Num(ahead)}) đọc {Num(ahead)} phiên TƯƠNG LAI; phiên trước là số âm.", c);
                    break;
                case "AddColumn" when c.Args.Count > 0 && TypeOf(c.Args[0]) == AflType.String:
                    Add(DiagnosticCodes.AddColumnString, DiagnosticSeverity.Error, "AddColumn chỉ nhận số/mảng số; cột chuỗi dùng AddTextColumn.", callee,
                        new DiagnosticFix("Đổi thành AddTextColumn", "AddTextColumn"));
                    break;
                // Field names compare ignoring case; the message lists every field the catalog
                // knows.
                case "GetFnData" or "GetFnDataForeign" when firstString is not null && !catalog.File.FnDataFields.Contains(firstString, StringComparer.OrdinalIgnoreCase):
                    Add(DiagnosticCodes.FnDataField, DiagnosticSeverity.Error,
                        $"Dữ liệu TelriDex không cung cấp trường \"{firstString}\". Các trường có: {string.Join(", ", catalog.File.FnDataFields)}.", c.Args[0]);
                    break;
                case "SetOption" when firstString is not null && !catalog.File.OptionFields.Contains(firstString, StringComparer.OrdinalIgnoreCase):
                    // If the first argument names a catalog variable and exactly one value
                    // follows, the fix becomes a direct assignment using the value's source text.
                    if (catalog.Variable(firstString) is { } variable && c.Args.Count == 2)
                        Add(DiagnosticCodes.SetOptionField, DiagnosticSeverity.Error, $"{variable.Name} là biến AFL, không phải trường SetOption (AmiBroker báo Error 37).", c,
                            new DiagnosticFix($"Gán trực tiếp {variable.Name}", $"{variable.Name} = {Text(c.Args[1])}"));
                    else
                    {
                        // The suggested field is re-quoted so it replaces the whole string
                        // literal.
                        var near = Nearest(firstString, catalog.File.OptionFields);
                        Add(DiagnosticCodes.SetOptionField, DiagnosticSeverity.Error, $"SetOption không có trường \"{firstString}\"" + (near is null ? "." : $"; có phải \"{near}\"?"),
                            c.Args[0], near is null ? null : new DiagnosticFix($"Đổi thành \"{near}\"", $"\"{near}\""));
                    }
                    break;
            }
        }

        /// <summary>
        /// Foreign alias first, then the catalog's canonical name; null if neither knows the name.
        /// </summary>
        private string? Resolve(string name) =>
            ForeignNames.GetValueOrDefault(name) ?? catalog.Function(name)?.Name;

        /// <summary>Tên gần nhất (khoảng cách sửa ≤ 2, duy nhất) — gợi ý khi gõ sai.</summary>
        private static string? Nearest(string name, IEnumerable<string> candidates)
        {
            // Distances are case-insensitive; candidates farther than 2 are dropped, and the rest
            // are grouped by distance, keeping the closest group.
            var best = candidates.Select(c => (c, d: Distance(name.ToLowerInvariant(), c.ToLowerInvariant()))).Where(x => x.d <= 2)
                .GroupBy(x => x.d).OrderBy(g => g.Key).FirstOrDefault()?.ToList();
            // A suggestion is returned only if that group has exactly one name, e.g. 'Cros'
            // against a lone candidate 'Cross' at distance 1; a tie or no candidate gives null.
            return best is [var only] ? only.c : null;
        }

        /// <summary>
        /// Levenshtein distance with one rolling row: row[j] holds the previous row's value until
        /// overwritten and diag holds the previous row's j-1 value; 'abc' against 'abd' gives 1.
        /// </summary>
        private static int Distance(string a, string b)
        {
            var row = Enumerable.Range(0, b.Length + 1).ToArray();
            for (int i = 1; i <= a.Length; i++)
            {
                int diag = row[0];
                row[0] = i;
                for (int j = 1; j <= b.Length; j++)
                {
                    int up = row[j];
                    row[j] = Math.Min(Math.Min(row[j] + 1, row[j - 1] + 1), diag + (a[i - 1] == b[j - 1] ? 0 : 1));
                    diag = up;
                }
            }
            return row[b.Length];
        }

        /// <summary>
        /// Coarse inference: indexed elements and postfix expressions are Number; names use this
        /// scope's assignments, then the catalog variable type, then constants; a catalog call not
        /// shadowed by a user function uses its declared return type.
        /// </summary>
        private AflType TypeOf(Expr e) => e switch
        {
            NumberExpr or IndexExpr or PostfixExpr => AflType.Number,
            StringExpr => AflType.String,
            IdentExpr i => _types.TryGetValue(i.Name, out var t) ? t
                : catalog.Variable(i.Name) is { } v ? Parse(v.Type)
                : catalog.IsConstant(i.Name) ? AflType.Number : AflType.Unknown,
            CallExpr { Callee: IdentExpr fn } c when catalog.Function(fn.Name) is { } f && !_userFunctions.ContainsKey(fn.Name) =>
                f.Returns == "any" ? Combine(c.Args.Select(TypeOf).ToList(), "") : Parse(f.Returns),
            BinaryExpr b => Combine([TypeOf(b.Left), TypeOf(b.Right)], b.Op),
            UnaryExpr u => TypeOf(u.Operand),
            AssignExpr a => TypeOf(a.Value),
            _ => AflType.Unknown,
        };

        /// <summary>
        /// Array dominates, '+' with a String gives String, and Number needs every type to be
        /// Number: C + 1 is Array if C is an array variable, "a" + 1 is String, and Unknown + 1 is
        /// Unknown.
        /// </summary>
        private static AflType Combine(List<AflType> types, string op) =>
            types.Contains(AflType.Array) ? AflType.Array
            : op == "+" && types.Contains(AflType.String) ? AflType.String
            : types.Count > 0 && types.All(t => t == AflType.Number) ? AflType.Number
            : AflType.Unknown;

        /// <summary>
        /// 'bool' maps to Number; unrecognized catalog type names become Unknown.
        /// </summary>
        private static AflType Parse(string type) => type switch
        {
            "array" => AflType.Array,
            "number" or "bool" => AflType.Number,
            "string" => AflType.String,
            "void" => AflType.Void,
            _ => AflType.Unknown,
        };

        // AFL009: công thức thiếu biến tín hiệu mà mục đích cần.
        public void CheckPurpose(PurposeFacts f, string purpose)
        {
            var top = new TextPos(1, 1);
            string name = PurposeClassifier.DisplayName(purpose);
            if (purpose is PurposeClassifier.Filter or PurposeClassifier.Mixed && !f.HasFilter)
                Diags.Add(AflDiagnostic.At(DiagnosticCodes.Purpose, DiagnosticSeverity.Error, $"Mục đích '{name}' cần gán Filter (không có điều kiện lọc thì Filter = 1;).", top, top));
            // Only Backtest and Mixed need entry and exit signals.
            if (purpose is not (PurposeClassifier.Backtest or PurposeClassifier.Mixed))
                return;
            if (!f.HasEntry)
                Diags.Add(AflDiagnostic.At(DiagnosticCodes.Purpose, DiagnosticSeverity.Error, $"Mục đích '{name}' cần gán Buy (hoặc Short).", top, top));
            else if (!f.HasExit)
            {
                // Anchors at the first Buy assignment, or at Short when there is no Buy, and falls
                // back to the top position.
                var (start, end) = f.FirstAssignment.TryGetValue(f.HasBuy ? "Buy" : "Short", out var at) ? at : (top, top);
                Diags.Add(AflDiagnostic.At(DiagnosticCodes.Purpose, DiagnosticSeverity.Error, "Có lệnh vào nhưng thiếu Sell/Cover hoặc ApplyStop để thoát.", start, end));
            }
        }
    }
}
