using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace TelriDex.MetaKit.AmiBroker.Runs;

/// <summary>Chữ thông báo của cửa sổ lỗi AmiBroker: đoạn code AmiBroker chỉ ra, rồi dòng "----^----",
/// rồi dòng "Error 34. ..." — vài biến thể có thêm "Ln: N".</summary>
public sealed class AflErrorText
{
    public int? Code { get; init; }
    public string Message { get; init; } = "";
    public IReadOnlyList<string> Snippet { get; init; } = Array.Empty<string>();
    /// <summary>Cột 1-based của con chữ <c>^</c> đánh dấu vị trí lỗi trong đoạn AmiBroker trích ra.</summary>
    public int? CaretColumn { get; init; }
    public int? ExplicitLine { get; init; }

    /// <summary>Vế "Error N." của thông điệp hiển thị; không có mã thì chỉ còn thông điệp.</summary>
    public string Head => Code is { } code ? $"Error {code}. {Message}".TrimEnd() : Message;
}

/// <summary>
/// Đổi cửa sổ lỗi AmiBroker thành thông điệp có dòng/cột trong chính code người dùng gửi cho MetaKit,
/// thay vì chỉ báo lỗi mà không nói lỗi ở đâu.
///
/// Không map được thì KHÔNG bịa số dòng — trả nguyên thông điệp gốc.
/// </summary>
public static class AflErrorMapper
{
    /// <summary>
    /// A caret line holds only dashes around a single caret, with optional whitespace on either
    /// side.
    /// </summary>
    private static readonly Regex CaretLine = new(@"^\s*-*\^-*\s*$", RegexOptions.CultureInvariant);
    private static readonly Regex ErrorHead = new(@"^\s*Error\s+(\d+)\s*\.?\s*(.*)$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    private static readonly Regex LnPattern = new(@"\bLn:\s*(\d+)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    public static AflErrorText Parse(string text)
    {
        var lines = SplitLines(text ?? "").Select(l => l.TrimEnd()).ToList();
        // The first line that holds a caret and matches the pattern marks the end of the quoted
        // code.
        var caretIndex = lines.FindIndex(l => l.Contains('^') && CaretLine.IsMatch(l));
        var snippet = new List<string>();
        int? caret = null;
        if (caretIndex >= 0)
        {
            // The lines above the caret form the snippet; leading blank lines are dropped, inner
            // ones are kept.
            snippet = lines.Take(caretIndex).SkipWhile(l => l.Trim().Length == 0).ToList();
            // The caret position is 1-based: "----^" gives 5. Only line ends were trimmed, so
            // leading spaces still count.
            caret = lines[caretIndex].IndexOf('^') + 1;
        }

        int? code = null;
        var msg = new StringBuilder();
        var start = caretIndex >= 0 ? caretIndex + 1 : 0;
        for (var i = start; i < lines.Count; i++)
        {
            var m = ErrorHead.Match(lines[i]);
            if (m.Success)
            {
                code = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                var messageLines = new List<string>();
                if (m.Groups[2].Value.Trim().Length > 0) messageLines.Add(m.Groups[2].Value.Trim());
                // At most four message lines are taken, stopping at a blank line after some text
                // or at the "Use 'Edit Formula'" footer.
                for (var j = i + 1; j < lines.Count && messageLines.Count < 4; j++)
                {
                    var l = lines[j].Trim();
                    if (l.Length == 0) { if (messageLines.Count > 0) break; continue; }
                    if (l.StartsWith("Use 'Edit Formula'", StringComparison.OrdinalIgnoreCase)) break;
                    messageLines.Add(l);
                }
                msg.Append(string.Join(" ", messageLines));
                break;
            }
        }
        // Without an "Error N." line, the message is every non-blank line after the caret, joined
        // by spaces.
        if (code is null) msg.Append(string.Join(" ", lines.Skip(start).Select(l => l.Trim()).Where(l => l.Length > 0)));

        // Ln: is searched in the whole dialog text, snippet included; the first match wins.
        var ln = LnPattern.Match(text ?? "");
        int? explicitLine = ln.Success ? int.Parse(ln.Groups[1].Value, CultureInfo.InvariantCulture) : null;

        return new AflErrorText { Code = code, Message = msg.ToString(), Snippet = snippet, CaretColumn = caret, ExplicitLine = explicitLine };
    }

    public static RunErrorModel ToRunError(string dialogText, BuiltRunner runner, string userCode)
    {
        var e = Parse(dialogText);
        var head = e.Head.Length > 0 ? e.Head : "lỗi không rõ nội dung";
        var hint = Hint(e);
        var codeLines = SplitLines(runner.Code);

        // A snippet match wins; the explicit Ln is used only when it falls inside the runner's
        // lines.
        var line = LocateLine(codeLines, e.Snippet) ?? (e.ExplicitLine is { } n && n >= 1 && n <= codeLines.Count ? e.ExplicitLine : null);
        if (line is { } aflLine)
        {
            var ctx = codeLines[aflLine - 1].Trim();
            if (aflLine <= runner.UserLineOffset)
            {
                return new RunErrorModel { Message =
                    $"Lỗi ở phần thiết lập MetaKit tự thêm trước code (không phải do code chiến lược): {head} — tại: {ctx}. " +
                    "Đây là lỗi của MetaKit, không cần sửa code chiến lược; hãy cập nhật MetaKit hoặc báo TelriDex." };
            }

            // This trims the same way Build trims the user code, so both count the same lines.
            var userLines = SplitLines(userCode.TrimEnd());
            var userLine = aflLine - runner.UserLineOffset;
            if (userLine <= userLines.Count)
            {
                var show = userLines[userLine - 1];
                var snip = e.Snippet.Count > 0 ? e.Snippet[^1] : "";
                // This is the snippet text up to and including the caret. It is matched against
                // the user's own line to get a column that ignores spacing differences.
                var pos = e.CaretColumn is { } c && c <= snip.Length ? snip[..c] : snip;
                return new RunErrorModel { Message = $"AmiBroker báo lỗi: {head}{hint} — tại: {show.Trim()}", Line = userLine, Column = ColumnIn(show, pos) ?? e.CaretColumn };
            }

            return new RunErrorModel { Message =
                $"Lỗi ở phần MetaKit tự thêm sau code để xuất kết quả: {head} — tại: {ctx}. " +
                "Kiểm tra Buy/Sell/Short/Cover/Filter trong code là điều kiện số hoặc mảng (không phải chuỗi)." };
        }

        var seen = e.Snippet.Count > 0 ? " — đoạn AmiBroker chỉ ra: " + e.Snippet[^1].Trim() : "";
        return new RunErrorModel { Message = "AmiBroker báo lỗi: " + head + hint + seen };
    }

    private static string Hint(AflErrorText e) =>
        e.Message.Contains("SetOption", StringComparison.OrdinalIgnoreCase)
            ? " (tên trường SetOption không hợp lệ; RoundLotSize, TickSize, PointValue, MarginDeposit là biến AFL — gán trực tiếp, ví dụ RoundLotSize = 100;)"
            : "";

    /// <summary>Gộp khoảng trắng thành một dấu cách, bỏ khoảng trắng đầu/cuối và ký tự ngoài ASCII
    /// để so dòng code với đoạn AmiBroker trích.</summary>
    private static string Norm(string s)
    {
        var b = new StringBuilder(s.Length);
        bool pending = false;
        foreach (var c in s)
        {
            // Non-ASCII characters are dropped before the whitespace test, so they never split or
            // join words.
            if (c > 127) continue;
            if (char.IsWhiteSpace(c))
            {
                // Whitespace before any content is dropped. Trailing whitespace is dropped too,
                // because a space is written only before a following character.
                pending = b.Length > 0;
            }
            else
            {
                if (pending)
                {
                    b.Append(' ');
                    pending = false;
                }
                b.Append(c);
            }
        }
        return b.ToString();
    }

    /// <summary>Cột 1-based trong dòng code người dùng mà phần đứng trước nó (sau <see cref="Norm"/>)
    /// khớp với đoạn AmiBroker trích tới dấu <c>^</c>.</summary>
    private static int? ColumnIn(string line, string shown)
    {
        var s = Norm(shown);
        if (s.Length == 0) return null;
        // Returns the shortest prefix whose normalized text equals the snippet part, which is the
        // column of the caret character.
        for (var c = 1; c <= line.Length; c++)
        {
            if (Norm(line[..c]) == s) return c;
        }

        return null;
    }

    /// <summary>Tìm dòng code bắt đầu bằng dòng cuối của đoạn AmiBroker trích và có nhiều dòng liền
    /// trước khớp với phần còn lại của đoạn trích nhất; trả số dòng 1-based.</summary>
    public static int? LocateLine(IReadOnlyList<string> codeLines, IReadOnlyList<string> snippet)
    {
        if (snippet.Count == 0) return null;
        var tail = Norm(snippet[^1]);
        var prefix = snippet.Take(snippet.Count - 1).Select(Norm).ToList();
        int best = -1, bestLen = -1;
        for (var i = 0; i < codeLines.Count; i++)
        {
            // An empty normalized tail matches every line, so the choice rests on the preceding
            // lines.
            if (tail.Length <= 0 || Norm(codeLines[i]).StartsWith(tail, StringComparison.Ordinal))
            {
                var l = 0;
                // Compares upward from the line above i against the snippet from its end, stopping
                // at the first mismatch.
                for (var j = 1; j <= prefix.Count && i - j >= 0 && Norm(codeLines[i - j]) == prefix[prefix.Count - j]; j++) l++;
                // An empty tail needs at least one matching line above it; the strict > keeps the
                // earliest line on ties.
                if ((tail.Length > 0 || l > 0) && l > bestLen) { best = i; bestLen = l; }
            }
        }
        return best < 0 ? null : best + 1;
    }

    /// <summary>
    /// Handles \r\n, lone \r and \n; a trailing newline yields an empty last entry.
    /// </summary>
    private static List<string> SplitLines(string text) => text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').ToList();
}
