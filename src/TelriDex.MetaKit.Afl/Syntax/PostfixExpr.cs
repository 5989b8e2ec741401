/*
 * Immutable expression node holding an operator string and a single operand expression, plus its
 * source span.
 */
namespace TelriDex.MetaKit.Afl.Syntax;

public sealed record PostfixExpr(string Op, Expr Operand, TextPos Start, TextPos End) : Expr(Start, End);
