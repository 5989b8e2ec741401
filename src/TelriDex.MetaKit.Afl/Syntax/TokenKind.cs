/*
 * Names the kinds of syntax token, including end-of-file and error markers.
 */
namespace TelriDex.MetaKit.Afl.Syntax;

public enum TokenKind
{
    Identifier,
    Word,
    Number,
    String,
    Operator,
    UnaryOperator,
    Punct,
    Preprocessor,
    Script,
    EndOfFile,
    Error,
}
