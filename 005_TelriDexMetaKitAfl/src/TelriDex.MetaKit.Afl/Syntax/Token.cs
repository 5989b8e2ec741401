namespace TelriDex.MetaKit.Afl.Syntax;

public enum TokenKind
{
    Identifier,
    Number,
    String,
    Operator,
    Punct,
    Preprocessor,
    Script,
    EndOfFile,
    Error,
}
