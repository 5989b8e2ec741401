namespace TelriDex.MetaKit.Afl.Syntax;

/// <summary>
/// Base type of every syntax node: its first position and the position just past it.
/// </summary>
public abstract record Node(TextPos Start, TextPos End);

/// <summary>
/// Base type of all expressions.
/// </summary>
public abstract record Expr(TextPos Start, TextPos End) : Node(Start, End);

/// <summary>
/// Name keeps its source casing. Lookups elsewhere compare it ignoring case.
/// </summary>
public sealed record IdentExpr(string Name, TextPos Start, TextPos End) : Expr(Start, End);

/// <summary>
/// The lexer never reads a sign into a number, so a literal Value is never negative on its own.
/// ConstValue folds a unary minus around it.
/// </summary>
public sealed record NumberExpr(double Value, TextPos Start, TextPos End) : Expr(Start, End);

/// <summary>String literal; <c>Value</c> holds the text with escapes resolved.</summary>
public sealed record StringExpr(string Value, TextPos Start, TextPos End) : Expr(Start, End);

/// <summary>
/// Op is the operator text, such as "-" or "++". Analysis code matches on these exact strings.
/// </summary>
public sealed record UnaryExpr(string Op, Expr Operand, TextPos Start, TextPos End) : Expr(Start, End);

public sealed record CallExpr(Expr Callee, List<Expr> Args, TextPos Start, TextPos End) : Expr(Start, End);

/// <summary>Expression: <c>target[index]</c>.</summary>
public sealed record IndexExpr(Expr Target, Expr Index, TextPos Start, TextPos End) : Expr(Start, End);

/// <summary>Expression: <c>target.member</c> (objects of the custom backtester, COM objects).</summary>
public sealed record MemberExpr(Expr Target, string Member, TextPos Start, TextPos End) : Expr(Start, End);
