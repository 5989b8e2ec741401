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

/// <summary>
/// Statement: <c>for (init; cond; step) stmt</c>; each clause may be missing.
/// </summary>
public sealed record ForStmt(Expr? Init, Expr? Condition, Expr? Step, Stmt Body, TextPos Start, TextPos End) : Stmt(Start, End);

/// <summary>
/// Statement: <c>while (cond) stmt</c>.
/// </summary>
public sealed record WhileStmt(Expr Condition, Stmt Body, TextPos Start, TextPos End) : Stmt(Start, End);

/// <summary>
/// Statement: <c>do stmt while (cond);</c>.
/// </summary>
public sealed record DoWhileStmt(Stmt Body, Expr Condition, TextPos Start, TextPos End) : Stmt(Start, End);

/// <summary>
/// Statement: <c>switch (value) { case x: ... default: ... }</c>.
/// </summary>
public sealed record SwitchStmt(Expr Value, List<SwitchCase> Cases, TextPos Start, TextPos End) : Stmt(Start, End);

/// <summary>
/// One <c>case value:</c> of a switch; <c>Value</c> is null for <c>default:</c>.
/// </summary>
public sealed record SwitchCase(Expr? Value, List<Stmt> Body, TextPos Start, TextPos End);

/// <summary>
/// Statement: <c>break;</c>, <c>continue;</c> or <c>return [value];</c>.
/// </summary>
public sealed record JumpStmt(string Keyword, Expr? Value, TextPos Start, TextPos End) : Stmt(Start, End);

/// <summary>
/// Statement: <c>function name(params) { ... }</c> or <c>procedure name(params) { ... }</c>.
/// </summary>
public sealed record FunctionDecl(string Keyword, string Name, List<string> Params, BlockStmt Body, TextPos Start, TextPos End) : Stmt(Start, End);
