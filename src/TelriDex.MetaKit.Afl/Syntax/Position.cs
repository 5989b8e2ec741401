namespace TelriDex.MetaKit.Afl.Syntax;

/// <summary>
/// Represents a zero-indexed position within text.
/// </summary>
/// <param name="Line">The line number, where the first line is zero.</param>
/// <param name="Column">The column number, where the first column is zero.</param>
public readonly record struct TextPos(int Line, int Column);
