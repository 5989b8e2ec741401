/*
 * Holds a lexing error's message and the text span it covers.
 */
namespace TelriDex.MetaKit.Afl.Syntax;

public sealed record LexError(
    string Message,
    TextPos Start,
    TextPos End);
