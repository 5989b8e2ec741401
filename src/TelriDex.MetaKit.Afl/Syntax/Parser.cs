/*
 * Builds a syntax tree from AFL source by lexing it and then descending recursively over the
 * tokens with one cursor, _pos. Statement handles statement forms and keyword-led constructs,
 * while Expression, Binary, Unary, Postfix and Primary form the precedence chain from loosest to
 * tightest. Errors are thrown as the private SyntaxError and caught only in StatementOrRecover. It
 * appends them to the same list the Lexer filled and skips ahead, so a bad statement is the only
 * one lost. Parse, Block and switch bodies all gather statements through StatementOrRecover.
 */
using System.Globalization;

namespace TelriDex.MetaKit.Afl.Syntax;

/// <summary>
/// Parser đệ quy xuống cho AFL. Gặp lỗi cú pháp thì ghi lỗi, bỏ qua tới <c>;</c> hoặc <c>}</c> kế tiếp
/// (hoặc trước <c>{</c>) và parse tiếp — cây trả về vẫn có mọi câu lệnh còn lại để các bước phân tích sau chạy được.
/// Thứ tự ưu tiên theo AFL: <c>^</c>, dấu âm, <c>* / %</c>, <c>+ -</c>, so sánh, <c>== !=</c>,
/// <c>&amp;</c>, <c>|</c>, <c>NOT</c>, <c>AND</c>, <c>OR</c>, (<c>?:</c>), gán.
/// </summary>
public sealed class Parser
{
    /// <summary>
    /// The levels run from loosest to tightest: Binary(0) starts at "or"/"||". Index 2 is the
    /// prefix "not" level, and word and symbol spellings share a level. Levels tighter than "*" are
    /// handled by Unary.
    /// </summary>
    private static readonly string[][] Levels =
        [["or", "||"], ["and", "&&"], ["not", "!"], ["|"], ["&"], ["==", "!="], ["<", ">", "<=", ">="], ["+", "-"], ["*", "/", "%"]];

    /// <summary>
    /// Assignment is checked in Expression only after any ?: part, which makes it the loosest
    /// operator.
    /// </summary>
    private static readonly HashSet<string> AssignOps = ["=", "+=", "-=", "*=", "/=", "%=", "&=", "|="];

    private readonly List<Token> _tokens;
    private readonly List<LexError> _errors;
    private int _pos;

    private Parser(List<Token> tokens, List<LexError> errors)
    {
        _tokens = tokens;
        _errors = errors;
    }

    /// <summary>Parse cả chương trình; Item2 là lỗi cú pháp (của Lexer và Parser) theo thứ tự gặp.</summary>
    public static (ProgramNode Program, List<LexError> Errors) Parse(string code)
    {
        var (tokens, errors) = Lexer.Tokenize(code);
        var parser = new Parser(tokens, errors);
        var body = new List<Stmt>();
        while (parser.Cur.Kind != TokenKind.EndOfFile)
        {
            if (parser.StatementOrRecover() is { } s)
                body.Add(s);
        }
        return (new ProgramNode(body), errors);
    }

    private sealed class SyntaxError(string message, TextPos start, TextPos end) : Exception(message)
    {
        public TextPos Start { get; } = start;
        public TextPos End { get; } = end;
    }

    private Token Cur => _tokens[_pos];
    private Token Prev => _tokens[Math.Max(0, _pos - 1)];
    /// <summary>
    /// At the last token (EndOfFile), Next returns it without advancing. Loops that test for
    /// EndOfFile therefore terminate, and _pos never runs past the list.
    /// </summary>
    private Token Next() => _tokens[_pos < _tokens.Count - 1 ? _pos++ : _pos];
    private bool Sym(string s) => (Cur.Kind == TokenKind.Punct && Cur.Text == s) || Cur.Is(s);

    private Token Expect(string s) =>
        Sym(s) ? Next() : throw Error($"Thiếu '{s}'" + (Cur.Kind == TokenKind.EndOfFile ? " trước khi hết mã." : $", gặp '{Cur.Text}'."));

    /// <summary>
    /// The error spans the current token, which is the one that could not be used.
    /// </summary>
    private SyntaxError Error(string message) => new(message, Cur.Start, Cur.End);

    private Stmt? StatementOrRecover()
    {
        int start = _pos;
        try
        {
            return Statement();
        }
        catch (SyntaxError e)
        {
            _errors.Add(new LexError(e.Message, e.Start, e.End));
            // If the failed statement consumed nothing, one token is skipped so the same token
            // cannot fail forever.
            if (_pos == start)
                Next();
            // Tokens are dropped up to and including a ';' punctuation token. The loop stops
            // before '{' or '}' without consuming them, so an enclosing Block or switch still sees
            // its brace. Example: in "x = ) ; y = 1;" the error is at ')', the skip consumes ')
            // ;', and "y = 1;" parses.
            while (Cur.Kind != TokenKind.EndOfFile && !Sym("}") && !Sym("{"))
            {
                if (Next().Text == ";" && Prev.Kind == TokenKind.Punct)
                    break;
            }
            // A null result is dropped by every caller, so the tree holds only the statements that
            // parsed.
            return null;
        }
    }

    /// <summary><c>;</c> thiếu ở cuối dòng chỉ được ghi lỗi, không làm mất câu lệnh sau.</summary>
    private void EndStatement()
    {
        if (Sym(";"))
        {
            Next();
            return;
        }
        // A missing ';' throws only when another token follows on the same line. At a line end, at
        // EndOfFile, or before '}' it is just recorded, with a zero-width span at the end of the
        // previous token. So "a = 1\nb = 2;" yields one error and both statements.
        if (Cur.Kind != TokenKind.EndOfFile && !Sym("}") && Cur.Start.Line == Prev.End.Line)
            throw Error($"Thiếu ';', gặp '{Cur.Text}'.");
        _errors.Add(new LexError("Thiếu ';' ở cuối câu lệnh.", Prev.End, Prev.End));
    }

    private BlockStmt Block()
    {
        var open = Expect("{");
        var body = new List<Stmt>();
        while (!Sym("}") && Cur.Kind != TokenKind.EndOfFile)
        {
            if (StatementOrRecover() is { } s)
                body.Add(s);
        }
        // At EndOfFile this throws, and the caller's StatementOrRecover records the missing brace.
        Expect("}");
        return new BlockStmt(body, open.Start, Prev.End);
    }

    private Expr Condition()
    {
        Expect("(");
        var c = Expression();
        Expect(")");
        return c;
    }

    private Stmt Statement()
    {
        var t = Cur;
        switch (t.Kind)
        {
            case TokenKind.Preprocessor:
                Next();
                return new PreprocessorStmt(t.Text, t.Start, t.End);
            case TokenKind.Script:
                Next();
                return new ScriptStmt(t.Text, t.Start, t.End);
        }
        if (Sym("{"))
            return Block();
        if (Sym(";"))
        {
            Next();
            return new EmptyStmt(t.Start, t.End);
        }
        // Any statement not led by a keyword, such as an identifier, number or "-x", is parsed as
        // an expression followed by ';'.
        if (t.Kind != TokenKind.Word)
        {
            var e = Expression();
            EndStatement();
            return new ExprStmt(e, e.Start, Prev.End);
        }

        // The keyword is consumed before dispatch. The "not" and default cases step back so the
        // keyword is seen again.
        Next();
        switch (t.Text.ToLowerInvariant())
        {
            case "if":
            {
                var cond = Condition();
                var then = Statement();
                Stmt? otherwise = null;
                // The inner Statement checks for else first, so an else binds to the nearest if.
                if (Cur.IsWord("else"))
                {
                    Next();
                    otherwise = Statement();
                }
                return new IfStmt(cond, then, otherwise, t.Start, Prev.End);
            }
            case "for":
            {
                Expect("(");
                // Each of the three clauses may be empty; an empty clause is stored as null.
                var init = Sym(";") ? null : Expression();
                Expect(";");
                var cond = Sym(";") ? null : Expression();
                Expect(";");
                var step = Sym(")") ? null : Expression();
                Expect(")");
                var body = Statement();
                return new ForStmt(init, cond, step, body, t.Start, Prev.End);
            }
            case "while":
            {
                var cond = Condition();
                var body = Statement();
                return new WhileStmt(cond, body, t.Start, Prev.End);
            }
            case "do":
            {
                var body = Statement();
                if (!Cur.IsWord("while"))
                    throw Error("Thiếu 'while' sau thân do.");
                Next();
                var cond = Condition();
                EndStatement();
                return new DoWhileStmt(body, cond, t.Start, Prev.End);
            }
            case "switch":
            {
                var value = Condition();
                Expect("{");
                var cases = new List<SwitchCase>();
                while (!Sym("}") && Cur.Kind != TokenKind.EndOfFile)
                {
                    var head = Cur;
                    Expr? caseValue = null;
                    if (head.IsWord("case"))
                    {
                        Next();
                        caseValue = Expression();
                    }
                    else if (head.IsWord("default"))
                        Next();
                    else
                        throw Error("Trong switch chỉ có 'case' hoặc 'default'.");
                    Expect(":");
                    var body = new List<Stmt>();
                    while (!Cur.IsWord("case") && !Cur.IsWord("default") && !Sym("}") && Cur.Kind != TokenKind.EndOfFile)
                    {
                        if (StatementOrRecover() is { } s)
                            body.Add(s);
                    }
                    cases.Add(new SwitchCase(caseValue, body, head.Start, Prev.End));
                }
                Expect("}");
                return new SwitchStmt(value, cases, t.Start, Prev.End);
            }
            case "break" or "continue" or "return":
            {
                // Only return takes a value, and only when the next token is not ';' or '}'.
                var value = t.IsWord("return") && !Sym(";") && !Sym("}") ? Expression() : null;
                EndStatement();
                return new JumpStmt(t.Text.ToLowerInvariant(), value, t.Start, Prev.End);
            }
            case "function" or "procedure":
            {
                var name = Cur.Kind == TokenKind.Identifier ? Next() : throw Error($"Thiếu tên sau '{t.Text}'.");
                Expect("(");
                var parameters = new List<string>();
                // An empty list "()" is allowed. The loop ends at ')' or when no comma follows,
                // and Expect(")") then reports anything else.
                while (!Sym(")"))
                {
                    parameters.Add(Cur.Kind == TokenKind.Identifier ? Next().Text : throw Error("Tham số phải là một tên."));
                    if (!Sym(","))
                        break;
                    Next();
                }
                Expect(")");
                var body = Block();
                return new FunctionDecl(t.Text.ToLowerInvariant(), name.Text, parameters, body, t.Start, body.End);
            }
            case "local" or "global":
            {
                var names = new List<(string Name, Expr Init)>();
                do
                {
                    // From the second name on, the comma that kept the loop going is consumed
                    // here.
                    if (names.Count > 0)
                        Next();
                    var name = Cur.Kind == TokenKind.Identifier ? Next() : throw Error($"Thiếu tên biến sau '{t.Text}'.");
                    Expr? init = null;
                    if (Cur.Is("="))
                    {
                        Next();
                        init = Expression();
                    }
                    // Init stays null when no '=' follows; the '!' only silences the nullable
                    // warning.
                    names.Add((name.Text, init!));
                } while (Sym(","));
                EndStatement();
                return new ScopeDecl(t.Text.ToLowerInvariant(), names, t.Start, Prev.End);
            }
            case "not":
            {
                // Stepping back lets Binary see "not" again at its prefix level, so "not x;"
                // becomes an expression statement.
                _pos--;
                var e = Expression();
                EndStatement();
                return new ExprStmt(e, e.Start, Prev.End);
            }
            default:
                // Stepping back makes the error point at the keyword. Because _pos is back at the
                // start, recovery then skips it.
                _pos--;
                throw Error($"Không mong đợi từ khoá '{t.Text}' ở đây.");
        }
    }

    private Expr Expression()
    {
        var left = Binary(0);
        if (Cur.Is("?"))
        {
            // AFL không có ?: — vẫn parse để linter báo AFL004 kèm cách sửa.
            Next();
            var whenTrue = Expression();
            Expect(":");
            var whenFalse = Expression();
            // The branches recurse into Expression, so nested ?: and assignments inside them group
            // to the right.
            left = new TernaryExpr(left, whenTrue, whenFalse, left.Start, whenFalse.End);
        }
        if (Cur.Kind == TokenKind.Operator && AssignOps.Contains(Cur.Text))
        {
            var op = Next().Text;
            var value = Expression();
            // Recursing for the value makes assignment right-associative: "a = b = 1" becomes a =
            // (b = 1). Any expression is accepted on the left.
            return new AssignExpr(op, left, value, left.Start, value.End);
        }
        return left;
    }

    private Expr Binary(int level)
    {
        if (level == Levels.Length)
            return Unary();
        var ops = Levels[level];
        bool Match() => ops.Any(o => Cur.Is(o) || Cur.IsWord(o));
        // The "not" level is prefix rather than binary, and its operand is parsed at the same
        // level. So "not not x" nests, and "not a == b" applies not to (a == b).
        if (ops[0] == "not")
        {
            if (!Match())
                return Binary(level + 1);
            var t = Next();
            var operand = Binary(level);
            return new UnaryExpr(t.Text, operand, t.Start, operand.End);
        }
        var left = Binary(level + 1);
        // The loop builds left-associative trees: "a - b - c" becomes (a - b) - c.
        while (Match())
        {
            var op = Next().Text;
            var right = Binary(level + 1);
            left = new BinaryExpr(op, left, right, left.Start, right.End);
        }
        return left;
    }

    private Expr Unary()
    {
        // Prefix operators recurse, so "- -x" nests two UnaryExpr nodes.
        if (Cur.Is("-") || Cur.Is("+") || Cur.Is("++") || Cur.Is("--") || Cur.Is("!"))
        {
            var t = Next();
            var operand = Unary();
            return new UnaryExpr(t.Text, operand, t.Start, operand.End);
        }
        var b = Postfix();
        // '^' binds tighter than a prefix sign and groups to the right. "-2^2" becomes -(2^2) and
        // "2^3^2" becomes 2^(3^2).
        if (!Cur.Is("^"))
            return b;
        Next();
        var exponent = Unary();
        return new BinaryExpr("^", b, exponent, b.Start, exponent.End);
    }

    private Expr Postfix()
    {
        var e = Primary();
        // The loop chains calls, indexing, member access and postfix ++/--, so "a.b(1)[0]++" is
        // read left to right.
        while (true)
        {
            if (Sym("("))
            {
                Next();
                var args = new List<Expr>();
                while (!Sym(")"))
                {
                    args.Add(Expression());
                    if (!Sym(","))
                        break;
                    Next();
                }
                Expect(")");
                e = new CallExpr(e, args, e.Start, Prev.End);
            }
            else if (Sym("["))
            {
                Next();
                var index = Expression();
                Expect("]");
                e = new IndexExpr(e, index, e.Start, Prev.End);
            }
            else if (Sym("."))
            {
                Next();
                // A keyword token is accepted as a member name.
                var member = Cur.Kind is TokenKind.Identifier or TokenKind.Word ? Next() : throw Error("Thiếu tên thành viên sau '.'.");
                e = new MemberExpr(e, member.Text, e.Start, member.End);
            }
            else if (Cur.Is("++") || Cur.Is("--"))
            {
                var op = Next();
                e = new PostfixExpr(op.Text, e, e.Start, op.End);
            }
            else
                return e;
        }
    }

    private Expr Primary()
    {
        var t = Cur;
        switch (t.Kind)
        {
            case TokenKind.Number:
                Next();
                // The Lexer emits Number tokens only after TryParse succeeds with the same style
                // and culture, so this Parse does not fail on them.
                return new NumberExpr(double.Parse(t.Text, NumberStyles.Float, CultureInfo.InvariantCulture), t.Start, t.End);
            case TokenKind.String:
                Next();
                return new StringExpr(t.Text, t.Start, t.End);
            case TokenKind.Identifier:
                Next();
                return new IdentExpr(t.Text, t.Start, t.End);
        }
        if (Sym("("))
        {
            Next();
            var inner = Expression();
            Expect(")");
            // Parentheses add no node; the inner expression keeps its own span.
            return inner;
        }
        throw Error(t.Kind == TokenKind.EndOfFile ? "Mã kết thúc giữa chừng một biểu thức." : $"Không mong đợi '{t.Text}' ở đây.");
    }
}
