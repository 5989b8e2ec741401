/*
 * Turns AFL source text into a list of tokens plus a list of lexical errors in one left-to-right
 * scan. Tokenize keeps a character index and a 1-based line and column, and only Advance moves
 * them, so each token's Start and End match the text it covers. Whitespace and comments produce no
 * tokens. Every other construct becomes one token, and an unknown character is recorded as an
 * error and skipped, so each pass of the loop consumes at least one character. The list always
 * ends with an EndOfFile token.
 */
using System.Globalization;
using System.Text;
using TelriDex.MetaKit.Afl.Catalog;

namespace TelriDex.MetaKit.Afl.Syntax;

/// <summary>
/// Tách mã AFL thành token. Dòng/cột tính từ 1 (như editor và thông báo lỗi của AmiBroker);
/// <c>End</c> là vị trí ngay sau token. Từ khoá (không phân biệt hoa thường) là <see cref="TokenKind.Word"/>,
/// tên khác là <see cref="TokenKind.Identifier"/>; <c>!</c>, <c>++</c>, <c>--</c> là <see cref="TokenKind.UnaryOperator"/>.
/// </summary>
public static class Lexer
{
    /// <summary>
    /// The comparison ignores case, so "IF" and "While" also become Word tokens.
    /// </summary>
    private static readonly HashSet<string> Keywords = new(AflCatalog.BuiltinKeywords, StringComparer.OrdinalIgnoreCase);

    // Dài trước ngắn để khớp toán tử dài nhất.
    private static readonly string[] Operators =
        ["+=", "-=", "*=", "/=", "%=", "&=", "|=", "==", "!=", "<=", ">=", "&&", "||", "++", "--",
         "+", "-", "*", "/", "%", "^", "=", "<", ">", "&", "|", "!", "?", ":"];

    /// <summary>
    /// Errors never stop the scan; each one is added to the list and lexing continues with the next
    /// character.
    /// </summary>
    public static (List<Token> Tokens, List<LexError> Errors) Tokenize(string code)
    {
        var tokens = new List<Token>();
        var errors = new List<LexError>();
        int i = 0, line = 1, col = 1;

        TextPos Pos() => new(line, col);
        void Advance(int n)
        {
            // Advance stops at the end of the text, so callers may ask for more characters than
            // remain. Only '\n' starts a new line; '\r' counts as a column.
            for (; n > 0 && i < code.Length; n--, i++)
            {
                if (code[i] == '\n') { line++; col = 1; }
                else col++;
            }
        }
        // Reading past the end yields '\0'. That character is neither a digit nor a letter, so
        // lookahead checks near the end never throw.
        char At(int k) => k < code.Length ? code[k] : '\0';

        while (i < code.Length)
        {
            char ch = code[i], next = At(i + 1);
            var start = Pos();
            // The start position and index are taken before any branch runs, so each token's text
            // is code[from..i] and its span is start..Pos().
            int from = i;
            if (char.IsWhiteSpace(ch))
            {
                Advance(1);
            }
            else if (ch == '/' && next == '/')
            {
                while (i < code.Length && code[i] != '\n') Advance(1);
            }
            else if ((ch == '/' && next == '*') || (ch == '<' && next == '%'))
            {
                // Chú thích khối hoặc khối script <% ... %>.
                string close = ch == '/' ? "*/" : "%>";
                int end = code.IndexOf(close, i + 2, StringComparison.Ordinal);
                // An unclosed block consumes the rest of the text. Otherwise it consumes through
                // the closer: for "<%x%>" at 0, end is 3 and Advance moves 5.
                Advance((end < 0 ? code.Length : end + 2) - i);
                if (end < 0)
                    errors.Add(new LexError(ch == '/' ? "Chú thích /* chưa được đóng bằng */." : "Khối script <% chưa được đóng bằng %>.", start, Pos()));
                else if (ch == '<')
                    tokens.Add(new Token(TokenKind.Script, code[(from + 2)..end], start, Pos()));
            }
            else if (ch == '#')
            {
                while (i < code.Length && code[i] != '\n' && code[i] != '\r') Advance(1);
                // The line stops before '\r' or '\n', which the whitespace branch consumes later.
                // Trailing spaces are trimmed from the token text.
                tokens.Add(new Token(TokenKind.Preprocessor, code[from..i].TrimEnd(), start, Pos()));
            }
            else if (ch == '"')
            {
                var sb = new StringBuilder();
                Advance(1);
                bool closed = false;
                // A string cannot span lines. An unclosed one still yields a String token with the
                // text collected so far, so the parser can go on.
                while (i < code.Length && code[i] != '\n' && code[i] != '\r')
                {
                    char c = code[i];
                    if (c == '"') { Advance(1); closed = true; break; }
                    if (c == '\\' && i + 1 < code.Length)
                    {
                        char e = code[i + 1];
                        // Only n, t and r are translated. Any other escaped character is kept as
                        // is, so \" adds a quote without closing the string.
                        sb.Append(e switch { 'n' => '\n', 't' => '\t', 'r' => '\r', _ => e });
                        Advance(2);
                        continue;
                    }
                    sb.Append(c);
                    Advance(1);
                }
                if (!closed)
                    errors.Add(new LexError("Chuỗi chưa được đóng bằng dấu \".", start, Pos()));
                tokens.Add(new Token(TokenKind.String, sb.ToString(), start, Pos()));
            }
            else if (char.IsDigit(ch) || (ch == '.' && char.IsDigit(next)))
            {
                while (char.IsDigit(At(i)) || At(i) == '.') Advance(1);
                // An exponent is taken only when a digit follows 'e', either directly or after a
                // sign. So "1e" lexes as the number 1 followed by the identifier e.
                if ((At(i) is 'e' or 'E') && (char.IsDigit(At(i + 1)) || (At(i + 1) is '+' or '-' && char.IsDigit(At(i + 2)))))
                {
                    Advance(2);
                    while (char.IsDigit(At(i))) Advance(1);
                }
                string text = code[from..i];
                // Digits and dots are taken greedily. A run like "1.2.3" fails to parse and
                // becomes an error, not a token.
                if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                    tokens.Add(new Token(TokenKind.Number, text, start, Pos()));
                else
                    errors.Add(new LexError($"Số không hợp lệ: {text}", start, Pos()));
            }
            else if (char.IsLetter(ch) || ch == '_')
            {
                while (char.IsLetterOrDigit(At(i)) || At(i) == '_') Advance(1);
                string word = code[from..i];
                tokens.Add(new Token(Keywords.Contains(word) ? TokenKind.Word : TokenKind.Identifier, word, start, Pos()));
            }
            else if ("(){}[];,.".Contains(ch))
            {
                Advance(1);
                tokens.Add(new Token(TokenKind.Punct, ch.ToString(), start, Pos()));
            }
            else if (Operators.FirstOrDefault(o => string.CompareOrdinal(code, i, o, 0, o.Length) == 0) is { } op)
            {
                Advance(op.Length);
                tokens.Add(new Token(op is "!" or "++" or "--" ? TokenKind.UnaryOperator : TokenKind.Operator, op, start, Pos()));
            }
            else
            {
                Advance(1);
                errors.Add(new LexError($"Ký tự không hợp lệ '{ch}'.", start, Pos()));
            }
        }
        // The closing token has zero width at the final position, and the parser's loops stop on
        // it.
        tokens.Add(new Token(TokenKind.EndOfFile, "", Pos(), Pos()));
        return (tokens, errors);
    }
}
