using System;

namespace TelriDex.MetaKit.Afl.Syntax;

/// <summary>
/// Represents a single token within a token stream.
/// </summary>
/// <param name="Kind">The kind of token.</param>
/// <param name="Text">The text of the token.</param>
/// <param name="Start">The zero-indexed position where the token started.</param>
/// <param name="End">The zero-indexed position where the token ended.</param>
public sealed record Token(
    TokenKind Kind,
    string Text,
    TextPos Start,
    TextPos End)
{
    /// <summary>
    /// Determines whether this token is matched with a particular piece of text.
    /// </summary>
    /// <param name="text">The text to match against.</param>
    /// <returns>
    /// <c>true</c> if the token is an operator, and its text is the same as the input text, and <c>false</c> otherwise.
    /// </returns>
    public bool Is(string text)
        => this.Kind is TokenKind.Operator or TokenKind.UnaryOperator
        && this.Text == text;

    /// <summary>
    /// Determines whether this token is matched with a particular word.
    /// </summary>
    /// <param name="word">The word to match against.</param>
    /// <returns>
    /// <c>true</c> if the token is a word, and its text content is the same as the input words (minus casing), and <c>false</c> otherwise.
    /// </returns>
    public bool IsWord(string word)
        => this.Kind == TokenKind.Word
        && string.Equals(this.Text, word, StringComparison.OrdinalIgnoreCase);

    /// <inheritdoc/>
    public override string ToString()
        => $"{this.Kind}:{this.Text}@{this.Start.Line}:{this.Start.Column}";
}
