namespace TelriDex.MetaKit.Afl.Syntax;

/// <summary>
/// Base type of all statements.
/// </summary>
public abstract record Stmt(TextPos Start, TextPos End) : Node(Start, End);

/// <summary>
/// Statement: <c>{ ... }</c> block.
/// </summary>
public sealed record BlockStmt(List<Stmt> Body, TextPos Start, TextPos End) : Stmt(Start, End);

/// <summary>
/// Statement: bare expression followed by <c>;</c> (e.g. <c>i++;</c>).
/// </summary>
public sealed record ExprStmt(Expr Expression, TextPos Start, TextPos End) : Stmt(Start, End);

/// <summary>
/// Statement: <c>if (cond) stmt [else stmt]</c>.
/// </summary>
public sealed record IfStmt(Expr Condition, Stmt Then, Stmt? Else, TextPos Start, TextPos End) : Stmt(Start, End);
