using System.Runtime.Versioning;

namespace TelriDex.MetaKit.AmiBroker.Com;

/// <summary>
/// A modal dialog that blocked AmiBroker while a formula ran. Repeated copies of
/// the same one are collapsed and counted in <see cref="Repeats"/>.
/// </summary>
public sealed class AmiDialog
{
    public required AmiDialogKind Kind { get; init; }
    public bool Stale { get; init; }

    /// <summary>
    /// Counts copies after the first, so 0 means the dialog was seen once.
    /// </summary>
    public int Repeats { get; set; }

    /// <summary>True once the window has been asked to close.</summary>
    public bool Closed { get; set; }

    /// <summary>Could not be closed; leave it open so the user still sees it.</summary>
    public bool CloseFailed { get; set; }
    public string Title { get; init; } = "";
    public string Text { get; init; } = "";
}

/// <summary>
/// A formula did not run: AmiBroker reported dialogs instead of the scan. The
/// message is taken from the first dialog's text, starting at its first
/// "Error " line when there is one.
/// </summary>
public sealed class AmiFormulaException : InvalidOperationException
{
    public IReadOnlyList<AmiDialog> Dialogs { get; }

    public AmiFormulaException(IReadOnlyList<AmiDialog> dialogs) : base(Summary(dialogs)) => Dialogs = dialogs;

    private static string Summary(IReadOnlyList<AmiDialog> dialogs)
    {
        // With no dialogs the text is empty, and the message falls back to the fixed "unknown"
        // text.
        var lines = (dialogs.Count > 0 ? dialogs[0].Text : "")
            .Replace("\r\n", "\n")
            .Split('\n')
            .Select(l => l.Trim())
            .ToList();

        var start = lines.FindIndex(l => l.StartsWith("Error ", StringComparison.OrdinalIgnoreCase));
        // Without an "Error " line, the last non-empty line becomes the message.
        if (start < 0) return lines.LastOrDefault(l => l.Length > 0) ?? "không rõ nội dung";

        // At most 3 lines from the Error line, stopping at the first blank one. "Error 30.",
        // "Syntax error", "" gives "Error 30. Syntax error".
        return string.Join(" ", lines.Skip(start).TakeWhile(l => l.Length > 0).Take(3));
    }
}
