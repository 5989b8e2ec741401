/*
 * Immutable expression node holding an operator string, a target expression and a value
 * expression, plus its source span.
 */
namespace TelriDex.MetaKit.Afl.Syntax;

public sealed record AssignExpr(string Op, Expr Target, Expr Value, TextPos Start, TextPos End) : Expr(Start, End);
