/*
 * Immutable expression node holding a condition and two branch expressions, WhenTrue and
 * WhenFalse, plus its source span.
 */
namespace TelriDex.MetaKit.Afl.Syntax;

public sealed record TernaryExpr(Expr Condition, Expr WhenTrue, Expr WhenFalse, TextPos Start, TextPos End) : Expr(Start, End);
