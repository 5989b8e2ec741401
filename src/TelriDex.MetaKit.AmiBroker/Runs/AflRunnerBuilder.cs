/*
 * Builds the AmiBroker AFL script for a single run by joining three parts: a generated header, the
 * user's code unchanged, and a tail chosen by run mode. The header holds simulation options,
 * universe membership and the liquidity flag. The tail gates signals with those flags and, in some
 * cases, appends the CSV/JSON exporter. Build also returns the header's line count as
 * UserLineOffset, along with Vietnamese assumption sentences. StripComments feeds both
 * custom-backtester detection and Optimize parameter extraction, so commented-out calls are never
 * counted.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using TelriDex.MetaKit.Core.Settings;

namespace TelriDex.MetaKit.AmiBroker.Runs;

/// <summary>
/// Tạo script runner cho 1 lần chạy.
/// <para>
/// Mọi điều kiện mô phỏng nằm ở phần header của runner (vốn, lô, phí, T+2,5, trần vị thế…),
/// còn phần ở giữa chỉ là logic người dùng.
/// </para>
/// </summary>
public static class AflRunnerBuilder
{
    /// <summary>
    /// Giá dữ liệu tính theo đơn vị nghìn đồng; vốn và ngưỡng thanh khoản được quy đổi theo hệ số này.
    /// </summary>
    public const double PriceUnitVnd = 1000d;

    /// <summary>
    /// Bộ kiểm thử tùy biến tái lập TelriDex Backtester trên AmiBroker thuần. Xuất equity curve, danh sách lệnh
    /// (kể cả vị thế còn mở) ra CSV và thông tin tóm tắt ra backtest.json trong thư mục của lần chạy.
    /// </summary>
    private const string CustomBacktester = """
SetCustomBacktestProc("");
if (Status("action") == actionPortfolio)
{
    _faBo = GetBacktesterObject();
    _faBo.Backtest();
    _faEq = _faBo.EquityArray;
    _faDn = DateNum();
    _faTn = TimeNum();
    _faFh = fopen(_FA_RUN_DIR + "equity.csv", "w");
    if (_faFh)
    {
        for (_faI = 0; _faI < BarCount; _faI++)
        {
            fputs(StrFormat("%.0f,%.0f,%.6f\n", _faDn[_faI], _faTn[_faI], _faEq[_faI]), _faFh);
        }
        fclose(_faFh);
    }
    _faFh = fopen(_FA_RUN_DIR + "trades.csv", "w");
    if (_faFh)
    {
        for (_faT = _faBo.GetFirstTrade(); _faT; _faT = _faBo.GetNextTrade())
        {
            fputs(_faT.Symbol + StrFormat(",%.0f,%.0f,%.0f,%.6f", _faT.IsLong, DateTimeConvert(0, _faT.EntryDateTime), DateTimeConvert(1, _faT.EntryDateTime), _faT.EntryPrice), _faFh);
            fputs(StrFormat(",%.0f,%.0f,%.6f", DateTimeConvert(0, _faT.ExitDateTime), DateTimeConvert(1, _faT.ExitDateTime), _faT.ExitPrice), _faFh);
            fputs(StrFormat(",%.4f,%.6f,%.6f,%.0f,0\n", _faT.Shares, _faT.GetProfit(), _faT.GetPercentProfit(), _faT.BarsInTrade), _faFh);
        }
        for (_faT = _faBo.GetFirstOpenPos(); _faT; _faT = _faBo.GetNextOpenPos())
        {
            fputs(_faT.Symbol + StrFormat(",%.0f,%.0f,%.0f,%.6f", _faT.IsLong, DateTimeConvert(0, _faT.EntryDateTime), DateTimeConvert(1, _faT.EntryDateTime), _faT.EntryPrice), _faFh);
            fputs(StrFormat(",0,0,0,%.4f,%.6f,%.6f,%.0f,1\n", _faT.Shares, _faT.GetProfit(), _faT.GetPercentProfit(), _faT.BarsInTrade), _faFh);
        }
        fclose(_faFh);
    }
    _faFh = fopen(_FA_RUN_DIR + "backtest.json", "w");
    if (_faFh)
    {
        fputs(StrFormat("{\"initialEquity\":%.4f,\"bars\":%.0f,\"done\":1}", GetOption("InitialEquity"), BarCount), _faFh);
        fclose(_faFh);
    }
}

""";

    /// <summary>
    /// Matches a word-bounded, case-insensitive SetCustomBacktestProc( call; it is applied only to
    /// comment-stripped code, so a call inside a comment does not count.
    /// </summary>
    private static readonly Regex CustomBacktestRegex = new Regex(
        @"\bSetCustomBacktestProc\s*\(", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Script có tự gọi SetCustomBacktestProc() hay không (bỏ qua phần comment).</summary>
    public static bool HasCustomBacktester(string code) => CustomBacktestRegex.IsMatch(StripComments(code));

    /// <summary>Ghép header cấu hình, script người dùng và phần xuất kết quả theo chế độ chạy.</summary>
    public static BuiltRunner Build(RunnerSpec spec)
    {
        var s = spec.Settings;
        // Invariant culture keeps '.' as the decimal separator in emitted AFL numbers regardless
        // of the machine's locale.
        var inv = CultureInfo.InvariantCulture;

        var header = new StringBuilder();
        var assumptions = new List<string>();
        header.AppendLine("// ==== TelriDex MetaKit runner (tự sinh, không sửa) ====");
        // The run directory is escaped because it lands inside an AFL string literal; the exporter
        // concatenates file names directly onto it, so it must already end with a separator.
        header.AppendLine($"_FA_RUN_DIR = \"{EscapeAflString(spec.ExchangeDir)}\";");
        header.AppendLine($"_FA_MODE = \"{spec.Mode}\";");

        // Only backtest and optimize receive simulation options and assumptions; explore and scan
        // run with AmiBroker's existing settings.
        bool simulates = spec.Mode is "backtest" or "optimize";
        if (simulates)
        {
            // CommissionMode 1 charges the same percentage on every side, while the tax applies
            // only to sells, so half the tax is spread onto each side. Example: 0.15% commission
            // and 0.1% tax give 0.2% per side.
            double roundTripPct = s.CommissionPct + s.SellTaxPct / 2;

            // Equity is divided by 1000 because prices are in thousands of dong; 1,000,000,000
            // dong is emitted as 1000000.
            header.AppendLine($"SetOption(\"InitialEquity\", {(s.InitialEquity / PriceUnitVnd).ToString("0.##", inv)});");
            header.AppendLine("SetOption(\"CommissionMode\", 1);");
            header.AppendLine($"SetOption(\"CommissionAmount\", {roundTripPct.ToString("0.####", inv)});");
            header.AppendLine($"SetOption(\"MaxOpenPositions\", {s.MaxOpenPositions.ToString(inv)});");
            header.AppendLine("SetOption(\"AllowSameBarExit\", False);");
            // HoldMinBars is emitted only for a positive value, so zero or negative means no
            // minimum holding period.
            if (s.MinHoldBars > 0)
                header.AppendLine($"SetOption(\"HoldMinBars\", {s.MinHoldBars.ToString(inv)});");
            // The lot is written both as RoundLotSize and as MinShares, so positions are rounded
            // to whole lots and never fall below one lot.
            header.AppendLine($"RoundLotSize = {s.RoundLot.ToString(inv)};");
            header.AppendLine($"SetOption(\"MinShares\", {s.RoundLot.ToString(inv)});");
            header.AppendLine("SetOption(\"UsePrevBarEquityForPosSizing\", True);");
            header.AppendLine("SetOption(\"AllowPositionShrinking\", True);");
            header.AppendLine($"SetPositionSize({s.PositionSizePct.ToString("0.##", inv)}, spsPercentOfEquity);");
            // A one-bar delay on all four actions, combined with Open prices, fills a signal from
            // bar T at bar T+1's open.
            if (s.TradeNextBarOpen)
            {
                header.AppendLine("SetTradeDelays(1, 1, 1, 1);");
                header.AppendLine("BuyPrice = Open; SellPrice = Open; ShortPrice = Open; CoverPrice = Open;");
            }

            // The vi-VN culture is used only for the human-readable assumption text, giving comma
            // decimals and dot thousand separators.
            var vi = CultureInfo.GetCultureInfo("vi-VN");
            assumptions.Add($"Vốn ban đầu {s.InitialEquity.ToString("N0", vi)} đồng (giá dữ liệu tính theo nghìn đồng).");
            assumptions.Add($"Phí giao dịch {s.CommissionPct.ToString("0.###", vi)}%/chiều và thuế bán {s.SellTaxPct.ToString("0.###", vi)}% (mô phỏng bằng {roundTripPct.ToString("0.###", vi)}%/chiều).");
            assumptions.Add($"Tối đa {s.MaxOpenPositions} vị thế, mỗi vị thế {s.PositionSizePct.ToString("0.##", vi)}% vốn, lô {s.RoundLot} cổ phiếu.");
            if (s.MinHoldBars > 0)
                assumptions.Add($"Nắm giữ tối thiểu {s.MinHoldBars} phiên (mô phỏng T+2,5).");
            if (s.TradeNextBarOpen)
                assumptions.Add("Tín hiệu xuất hiện ở phiên T được khớp tại giá mở cửa phiên T+1 (tránh nhìn trước tương lai).");
            assumptions.Add("Chưa tính biên độ trần/sàn và thanh khoản khớp lệnh thực tế.");
        }

        // Giao Universe mẹ bằng chuỗi danh sách mã + StrFind.
        if (spec.Universe is { Count: > 0 } u)
        {
            // Tickers are upper-cased, de-duplicated, sorted ordinally and wrapped in commas, so
            // searching for ",NAME," matches whole tickers only. Example: fpt, FPT, hpg becomes
            // ",FPT,HPG,", and "FP" cannot match.
            string symbolList = "," + string.Join(",", u.Select(x => x.ToUpperInvariant()).Distinct().OrderBy(x => x, StringComparer.Ordinal)) + ",";
            header.AppendLine($"_FA_LIST = \"{EscapeAflString(symbolList)}\";");
            header.AppendLine("_FA_IN = StrFind(_FA_LIST, \",\" + Name() + \",\") > 0;");
        }
        else
        {
            // With no universe, or an empty one, every symbol is treated as a member.
            header.AppendLine("_FA_IN = True;");
        }

        // A threshold of zero or below turns the liquidity flag off entirely, and filterExpr then
        // falls back to universe membership alone.
        bool useLiquidityFilter = s.MinAvgValueBillion > 0;
        if (useLiquidityFilter)
        {
            // C * V tính ở đơn vị nghìn đồng; quy đổi về đồng để so với ngưỡng.
            header.AppendLine($"_FA_LIQ = MA(C * V, 20) * {PriceUnitVnd.ToString(inv)} >= {(s.MinAvgValueBillion * 1e9).ToString("0", inv)};");
            assumptions.Add($"Chỉ xét mã có giá trị giao dịch bình quân 20 phiên ≥ {s.MinAvgValueBillion.ToString("0.##", CultureInfo.GetCultureInfo("vi-VN"))} tỷ đồng.");
        }

        header.AppendLine("// ==== chiến lược ====");
        string head = header.ToString();
        // Every header line ends with AppendLine, so the count of '\n' equals the number of header
        // lines; the user's first line follows directly after them.
        int userLineOffset = CountLines(head);

        var tail = new StringBuilder();
        tail.AppendLine();
        tail.AppendLine("// ==== TelriDex MetaKit: xuất kết quả ====");

        // The full filter applies only to entries (Buy, Short). Exits are gated by universe alone
        // in scan, and are not gated at all in backtest.
        string filterExpr = useLiquidityFilter ? "_FA_IN AND _FA_LIQ" : "_FA_IN";
        bool usesTelriDexBacktester = false;

        switch (spec.Mode)
        {
            case "explore":
                // When the user defines no Filter, explore derives one from Buy OR Sell, or just
                // Buy, or 0; it is then always ANDed with the run filter.
                tail.AppendLine("if (typeof(Filter) == \"undefined\") {");
                tail.AppendLine("  if (typeof(Buy) != \"undefined\") {");
                tail.AppendLine("    if (typeof(Sell) != \"undefined\") { Filter = Buy OR Sell; } else { Filter = Buy; }");
                tail.AppendLine("  } else { Filter = 0; }");
                tail.AppendLine("}");
                tail.AppendLine($"Filter = Filter AND {filterExpr};");
                // The FA_ column names form the fixed layout of the exploration output.
                tail.AppendLine("AddTextColumn(Name(), \"FA_Ticker\");");
                tail.AppendLine("AddColumn(DateNum(), \"FA_DateNum\", 1.0);");
                tail.AppendLine("AddColumn(TimeNum(), \"FA_TimeNum\", 1.0);");
                tail.AppendLine("AddColumn(C, \"FA_Close\", 1.4);");
                tail.AppendLine("if (typeof(Buy) != \"undefined\") { AddColumn(Buy, \"FA_Buy\", 1.0); }");
                tail.AppendLine("if (typeof(Sell) != \"undefined\") { AddColumn(Sell, \"FA_Sell\", 1.0); }");
                break;

            case "scan":
                tail.AppendLine($"if (typeof(Buy) != \"undefined\") {{ Buy = Buy AND {filterExpr}; }}");
                // Sell and Cover are restricted only by _FA_IN, so a symbol that drops below the
                // liquidity threshold still emits exits.
                tail.AppendLine("if (typeof(Sell) != \"undefined\") { Sell = Sell AND _FA_IN; }");
                tail.AppendLine($"if (typeof(Short) != \"undefined\") {{ Short = Short AND {filterExpr}; }}");
                tail.AppendLine("if (typeof(Cover) != \"undefined\") { Cover = Cover AND _FA_IN; }");
                break;

            case "backtest":
            case "optimize":
                // Buy and Sell default to 0 so the following AND never references an undefined
                // variable; Cover is left as the user wrote it.
                tail.AppendLine("if (typeof(Buy) == \"undefined\") { Buy = 0; }");
                tail.AppendLine("if (typeof(Sell) == \"undefined\") { Sell = 0; }");
                tail.AppendLine($"Buy = Buy AND {filterExpr};");
                tail.AppendLine($"if (typeof(Short) != \"undefined\") {{ Short = Short AND {filterExpr}; }}");
                // The built-in exporter is appended only in backtest mode, not optimize, and only
                // when the user has not installed their own custom backtest procedure.
                if (spec.Mode == "backtest" && !HasCustomBacktester(spec.UserCode))
                {
                    usesTelriDexBacktester = true;
                    tail.Append(CustomBacktester);
                }
                break;
        }

        // Trailing whitespace is trimmed and exactly one newline is added before the tail; the
        // tail itself opens with a blank line.
        string code = head + spec.UserCode.TrimEnd() + Environment.NewLine + tail;
        // Chuẩn hóa xuống dòng về định dạng Windows (\r\n).
        code = code.Replace("\r\n", "\n").Replace("\n", "\r\n");
        return new BuiltRunner
        {
            Code = code,
            UserLineOffset = userLineOffset,
            UsesTelriDexBacktester = usesTelriDexBacktester,
            Assumptions = assumptions,
        };
    }

    /// <summary>
    /// Backslashes must be escaped before quotes; reversing the order would double the backslashes
    /// just added for the quotes. Example: C:\a"b becomes C:\\a\"b.
    /// </summary>
    public static string EscapeAflString(string value) => value.Replace("\\", "\\\\").Replace("\"", "\\\"");

    public static int CountLines(string text)
    {
        // Only '\n' is counted, so a final line with no trailing newline adds nothing, and \r\n
        // counts once.
        int n = 0;
        foreach (char ch in text) if (ch == '\n') n++;
        return n;
    }

    /// <summary>Xóa comment (nhưng giữ nguyên dòng) để việc dò tham số không dính phần đã bị comment.</summary>
    public static string StripComments(string code)
    {
        // Comment text is dropped but its newlines are kept, so line positions in the output match
        // the input.
        var sb = new StringBuilder(code.Length);
        bool inString = false, inLine = false, inBlock = false;
        for (int i = 0; i < code.Length; i++)
        {
            char c = code[i];
            char n = i + 1 < code.Length ? code[i + 1] : '\0';
            // A line comment ends at '\n', and that newline is kept.
            if (inLine) { if (c == '\n') { inLine = false; sb.Append(c); } continue; }
            if (inBlock) { if (c == '*' && n == '/') { inBlock = false; i++; } else if (c == '\n') sb.Append(c); continue; }
            if (inString)
            {
                sb.Append(c);
                // An escaped character is copied together with its backslash, so \" does not end
                // the string and // inside a string stays as code.
                if (c == '\\' && n != '\0') { sb.Append(n); i++; }
                else if (c == '"') inString = false;
                continue;
            }
            if (c == '/' && n == '/') { inLine = true; i++; continue; }
            if (c == '/' && n == '*') { inBlock = true; i++; continue; }
            // The opening quote is appended along with the string body, so string literals pass
            // through unchanged.
            if (c == '"') inString = true;
            sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>Tên các tham số khai báo bằng Optimize("Tên", giá trị, min, max, bước).</summary>
    public static List<string> OptimizeParams(string code)
        => Regex.Matches(StripComments(code), @"\bOptimize\s*\(\s*""([^""]+)""", RegexOptions.IgnoreCase)
                .Select(m => m.Groups[1].Value).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
}
