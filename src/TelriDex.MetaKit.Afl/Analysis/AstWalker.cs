using TelriDex.MetaKit.Afl.Syntax;

namespace TelriDex.MetaKit.Afl.Analysis;

// ---------------------------------------------------
// AstWalker.cs — Duyệt cây cú pháp AFL.
//
// Mục đích: gom mọi phép duyệt vào MỘT nơi để các bước phân tích
// sau này KHÔNG phải tự viết lại visitor theo từng loại Node.
// ---------------------------------------------------

/// <summary>Helper duyệt AST: con trực tiếp, cả cây, và tìm tên/biến.</summary>
internal static class AstWalker
{
    /// <summary>
    /// Liệt kê CON TRỰC TIẾP của <paramref name="node"/> (chỉ 1 tầng).
    /// Null-skipping: con nào không có (mệnh đề if-else/for thiếu) không
    /// bị đưa ra — caller không cần tự lọc null, dùng được trong LINQ.
    /// </summary>
    public static IEnumerable<Node> Children(Node node)
    {
        // Yield order is source order, and Descendants relies on it to visit nodes in reading
        // order. This is why do-while yields the body before the condition.
        switch (node)
        {
            case IfStmt n:
                yield return n.Condition;
                yield return n.Then;
                if (n.Else is not null)
                    yield return n.Else;
                break;
            case ForStmt n:
                if (n.Init is not null)
                    yield return n.Init;
                if (n.Condition is not null)
                    yield return n.Condition;
                if (n.Step is not null)
                    yield return n.Step;
                yield return n.Body;
                break;
            case WhileStmt n:
                yield return n.Condition;
                yield return n.Body;
                break;
            case DoWhileStmt n:
                yield return n.Body;
                yield return n.Condition;
                break;
            case SwitchStmt n:
                yield return n.Value;
                foreach (var c in n.Cases)
                {
                    // A case with a null Value contributes only its body statements.
                    if (c.Value is not null)
                        yield return c.Value;
                    foreach (var s in c.Body)
                        yield return s;
                }
                break;
            case BlockStmt n:
                foreach (var s in n.Body)
                    yield return s;
                break;
            case ExprStmt n:
                yield return n.Expression;
                break;
            // A jump with no value matches no case, so it has no children.
            case JumpStmt { Value: not null } n:
                yield return n.Value;
                break;
            case FunctionDecl n:
                yield return n.Body;
                break;
            case ScopeDecl n:
                // Only initializer expressions are children. The declared names are strings, not
                // nodes, so a name with no initializer adds nothing.
                foreach (var (_, expr) in n.Names)
                    if (expr is not null)
                        yield return expr;
                break;
            case CallExpr n:
                yield return n.Callee;
                foreach (var a in n.Args)
                    yield return a;
                break;
            case IndexExpr n:
                yield return n.Target;
                yield return n.Index;
                break;
            case MemberExpr n:
                yield return n.Target;
                break;
            case UnaryExpr n:
                yield return n.Operand;
                break;
            case PostfixExpr n:
                yield return n.Operand;
                break;
            case BinaryExpr n:
                yield return n.Left;
                yield return n.Right;
                break;
            case AssignExpr n:
                yield return n.Target;
                yield return n.Value;
                break;
            case TernaryExpr n:
                yield return n.Condition;
                yield return n.WhenTrue;
                yield return n.WhenFalse;
                break;
                // Các nút lá (số, tên, chuỗi, lệnh nhảy không có giá trị): không có con.
        }
    }

    /// <summary>
    /// Duyệt CẢ cây từ node gốc. <paramref name="enterFunctions"/>=false để
    /// bỏ qua thân hàm — chỉ đi qua "kịch bản top-level".
    /// </summary>
    public static IEnumerable<Node> Descendants(Node node, bool enterFunctions = true)
    {
        // An explicit stack keeps the call stack flat however deeply the tree nests.
        var stack = new Stack<Node>();
        stack.Push(node);
        while (stack.Count > 0)
        {
            var n = stack.Pop();
            // The root itself is never yielded. Callers that need it either Prepend it or, like
            // All, yield it themselves.
            if (!ReferenceEquals(n, node))
                yield return n; // không trả chính node gốc
            // A FunctionDecl root is still entered. Only nested function declarations are yielded
            // without being entered.
            if (!enterFunctions && n is FunctionDecl && !ReferenceEquals(n, node))
                continue;
            var kids = Children(n).ToList();
            // Children are pushed in reverse so they pop in source order, giving a left-to-right
            // pre-order walk. For a + b the order is the BinaryExpr, then a, then b.
            for (int i = kids.Count - 1; i >= 0; i--)
                stack.Push(kids[i]);
        }
    }

    /// <summary>Toàn bộ nút của chương trình; <paramref name="enterFunctions"/>=false bỏ qua thân hàm.</summary>
    public static IEnumerable<Node> All(ProgramNode program, bool enterFunctions = true)
    {
        foreach (var s in program.Body)
        {
            // Descendants skips its root, so each top-level statement is yielded here first.
            yield return s;
            // This check is needed here because Descendants would still enter a FunctionDecl
            // passed in as its root.
            if (!enterFunctions && s is FunctionDecl)
                continue;
            foreach (var d in Descendants(s, enterFunctions))
                yield return d;
        }
    }

    // Tên biến mà biểu thức ở vế trái "gán" tới:
    // x = ...; a[i] = ... (gán vào phần tử mảng). NULL khi vế
    // trái không phải tên biến đơn (MemberExpr coi như mutate cấu
    // trúc).
    public static string? AssignedName(Expr target) =>
        target switch
        {
            IdentExpr i => i.Name,
            IndexExpr { Target: IdentExpr i } => i.Name,
            _ => null,
        };

    /// <summary>Tên biến bị GÁN trong cây (không đi vào thân hàm).</summary>
    public static IEnumerable<string> AssignedNames(Node node)
    {
        // Prepend adds back the root that Descendants leaves out, so AssignedNames on x = 1 gives
        // "x". Names are not deduplicated: x = 1; x = 2 yields "x" twice.
        foreach (var n in Descendants(node, enterFunctions: false).Prepend(node))
        {
            switch (n)
            {
                case AssignExpr a:
                    var assignedName = AssignedName(a.Target);
                    if (assignedName is not null)
                        yield return assignedName;
                    break;
                // Any postfix operator on a plain name counts as an assignment, but a[i]++ does
                // not.
                case PostfixExpr { Operand: IdentExpr i }:
                    yield return i.Name;
                    break;
                case UnaryExpr { Op: "++" or "--", Operand: IdentExpr i }:
                    yield return i.Name;
                    break;
                // Every declared name counts, with or without an initializer.
                case ScopeDecl s:
                    foreach (var (name, _) in s.Names)
                        yield return name;
                    break;
            }
        }
    }

    /// <summary>
    /// Chuỗi "a.b.c" của biểu thức truy cập thành viên.
    /// null khi gốc không phải Ident (VD a().b, a[0].b).
    /// </summary>
    public static string? DottedName(Expr e) =>
        e switch
        {
            IdentExpr i => i.Name,
            MemberExpr m => DottedName(m.Target) is { } b ? b + "." + m.Member : null,
            _ => null,
        };

    /// <summary>
    /// Giá trị số CỐ ĐỊNH của biểu thức.
    /// null nếu không tĩnh.
    /// </summary>
    public static double? ConstValue(Expr e) =>
        e switch
        {
            NumberExpr n => n.Value,
            UnaryExpr { Op: "-", Operand: var o } when ConstValue(o) is { } v => -v,
            UnaryExpr { Op: "+", Operand: var o } => ConstValue(o),
            _ => null,
        };

    /// <summary>Biến <paramref name="name"/> có xuất hiện (bất kỳ ref nào) không.</summary>
    public static bool Mentions(Node node, string name) =>
        Descendants(node, enterFunctions: true)
            .Prepend(node)
            .OfType<IdentExpr>()
            .Any(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));
}
