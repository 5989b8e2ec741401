/*
 * Defines statement records that each pass their start and end positions to the Stmt base.
 */
using System.Collections.Generic;

namespace TelriDex.MetaKit.Afl.Syntax;

/// <summary>
/// Each declared name is paired with its initializer expression, under the given keyword.
/// </summary>
public sealed record ScopeDecl(
    string Keyword,
    List<(string Name, Expr Init)> Names,
    TextPos Start,
    TextPos End) : Stmt(Start, End);

public sealed record PreprocessorStmt(
    string Text,
    TextPos Start,
    TextPos End) : Stmt(Start, End);

public sealed record ScriptStmt(
    string Text,
    TextPos Start,
    TextPos End) : Stmt(Start, End);

public sealed record EmptyStmt(
    TextPos Start,
    TextPos End) : Stmt(Start, End);
