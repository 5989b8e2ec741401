/*
 * Immutable expression node holding an operator string with left and right operand expressions,
 * plus its source span.
 */
namespace TelriDex.MetaKit.Afl.Syntax;

public sealed record BinaryExpr(string Op, Expr Left, Expr Right, TextPos Start, TextPos End) : Expr(Start, End);
