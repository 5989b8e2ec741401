/*
 * Polls the visible standard dialogs of every running Broker.exe every 250 ms on a background
 * thread, reads each one's title and control texts, classifies it and closes it unless it asks a
 * Yes/No question. Dialogs with the same kind, stale flag, title and text are merged into one
 * report whose Repeats count grows. Formula errors from dialogs that were not already open at
 * start are collected, and ThrowIfFormulaError polls once more on the caller's thread before
 * throwing them. Dispose signals the loop to stop at its next wait.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace TelriDex.MetaKit.AmiBroker.Com;

public enum AmiDialogKind
{
    /// <summary>AmiBroker could not run the formula ("Error 30. Syntax error…").</summary>
    FormulaError,
    /// <summary>A dialog that waits for the user's answer (Yes/No…): left open.</summary>
    Question,
    /// <summary>Any other message box: closed.</summary>
    Message,
}

/// <summary>
/// Watches AmiBroker's dialog windows while a formula runs. Error and message dialogs are closed so the
/// blocked OLE call returns; each new dialog is reported to <c>onDialog</c>. Dialogs already open when the
/// watch began are reported as <see cref="AmiDialog.Stale"/> and are not this run's error.
/// </summary>
public sealed class AmiDialogWatcher : IDisposable
{
    private static readonly Regex ErrorLine = new(@"^\s*Error\s+\d+", RegexOptions.Multiline | RegexOptions.IgnoreCase);

    private readonly Action<AmiDialog>? _onDialog;
    private readonly object _gate = new();
    /// <summary>
    /// Snapshot taken in the constructor before the polling thread starts, so only dialogs already
    /// up at that moment count as stale.
    /// </summary>
    private readonly HashSet<nint> _before;
    /// <summary>
    /// Every handle already classified, including Yes/No dialogs left open, so later polls neither
    /// report nor close the same window again.
    /// </summary>
    private readonly HashSet<nint> _handled = [];
    /// <summary>
    /// Keyed by kind, stale flag, title and text, so a dialog that reappears under a new handle
    /// with the same content only bumps Repeats of the first report.
    /// </summary>
    private readonly Dictionary<string, AmiDialog> _seen = [];
    private readonly List<AmiDialog> _errors = [];
    private readonly CancellationTokenSource _stop = new();

    private AmiDialogWatcher(Action<AmiDialog>? onDialog)
    {
        _onDialog = onDialog;
        _before = [.. DialogWindows()];
    }

    public static AmiDialogWatcher Start(Action<AmiDialog>? onDialog)
    {
        var watcher = new AmiDialogWatcher(onDialog);
        new Thread(watcher.Loop) { Name = "AmiBroker dialogs", IsBackground = true }.Start();
        return watcher;
    }

    /// <summary>AmiBroker reported a formula error during this watch.</summary>
    public bool HasFormulaError
    {
        get { lock (_gate) return _errors.Count > 0; }
    }

    public void ThrowIfFormulaError()
    {
        // Polling here on the caller's thread counts an error dialog that appeared since the last
        // 250 ms tick; unlike in the loop, an exception from this poll is not swallowed.
        Poll();
        lock (_gate)
        {
            if (_errors.Count > 0)
                throw new AmiFormulaException(_errors.ToList());
        }
    }

    private void Loop()
    {
        // WaitOne returns true once Dispose cancels the token, which ends the loop; otherwise it
        // times out after 250 ms and the loop polls again.
        while (!_stop.Token.WaitHandle.WaitOne(250))
        {
            try { Poll(); }
            catch { /* a window vanished while read */ }
        }
    }

    private void Poll()
    {
        lock (_gate)
        {
            foreach (var hwnd in DialogWindows())
            {
                if (_handled.Contains(hwnd)) continue;
                var title = Text(hwnd);
                var children = Children(hwnd);
                // Body text is the non-empty texts of the non-button controls joined by newlines;
                // button captions feed only the classification.
                var text = string.Join("\n", children.Where(c => c.Class != "Button").Select(c => c.Text).Where(t => t.Length > 0));
                var kind = Classify(title, text, children.Where(c => c.Class == "Button").Select(c => c.Text));
                var stale = _before.Contains(hwnd);
                _handled.Add(hwnd);

                var key = kind + "\n" + stale + "\n" + title + "\n" + text;
                if (_seen.TryGetValue(key, out var same))
                {
                    same.Repeats++;
                    // A repeat is still closed unless it is a question, so the blocked call can
                    // return, but it is not reported again.
                    if (kind != AmiDialogKind.Question) Close(hwnd);
                    continue;
                }

                // CloseFailed marks a non-question that was still a window after the close wait.
                var closed = kind != AmiDialogKind.Question && Close(hwnd);
                var dialog = new AmiDialog
                {
                    Kind = kind, Stale = stale, Title = title, Text = text,
                    Closed = closed, CloseFailed = kind != AmiDialogKind.Question && !closed,
                };
                _seen[key] = dialog;
                // Stale formula errors are passed to onDialog but never reach _errors, so they do
                // not set HasFormulaError.
                if (kind == AmiDialogKind.FormulaError && !stale) _errors.Add(dialog);
                _onDialog?.Invoke(dialog);
            }
        }
    }

    /// <summary>A dialog with an "Error N" line (or an error title) is a formula error; one with Yes/No
    /// buttons asks the user; anything else is a message.</summary>
    internal static AmiDialogKind Classify(string title, string text, IEnumerable<string> buttons)
    {
        // Text "Error 30. Syntax error" matches the per-line Error-number pattern, and a title
        // containing "error" anywhere also matches. The error check runs before the button check,
        // so an error dialog with Yes/No buttons is still FormulaError.
        if (ErrorLine.IsMatch(text) || title.Contains("error", StringComparison.OrdinalIgnoreCase))
            return AmiDialogKind.FormulaError;
        // Ampersands are stripped so that an accelerator caption such as "&Yes" compares as "Yes".
        var names = buttons.Select(b => b.Replace("&", "").Trim()).ToList();
        return names.Any(b => b.Equals("Yes", StringComparison.OrdinalIgnoreCase) || b.Equals("No", StringComparison.OrdinalIgnoreCase))
            ? AmiDialogKind.Question
            : AmiDialogKind.Message;
    }

    public void Dispose() => _stop.Cancel();

    // ------------------------------------------------------------------ user32

    private static bool Close(nint hwnd)
    {
        // PostMessage returns without waiting for the target; IsWindow is then checked every 50 ms
        // up to 20 times, so one close waits about a second at most.
        PostMessage(hwnd, WmClose, 0, 0);
        for (var i = 0; i < 20 && IsWindow(hwnd); i++)
            Thread.Sleep(50);
        return !IsWindow(hwnd);
    }

    /// <summary>Visible standard dialog windows (class #32770) of running Broker.exe processes.</summary>
    private static List<nint> DialogWindows()
    {
        var pids = Process.GetProcessesByName("Broker").Select(p => (uint)p.Id).ToHashSet();
        var list = new List<nint>();
        if (pids.Count == 0) return list;
        EnumWindows((hwnd, _) =>
        {
            GetWindowThreadProcessId(hwnd, out var pid);
            if (pids.Contains(pid) && IsWindowVisible(hwnd) && ClassOf(hwnd) == "#32770")
                list.Add(hwnd);
            return true;
        }, 0);
        return list;
    }

    private static List<(string Class, string Text)> Children(nint hwnd)
    {
        var list = new List<(string, string)>();
        EnumChildWindows(hwnd, (child, _) =>
        {
            list.Add((ClassOf(child), Text(child)));
            return true;
        }, 0);
        return list;
    }

    private static string ClassOf(nint hwnd)
    {
        var sb = new StringBuilder(256);
        GetClassName(hwnd, sb, sb.Capacity);
        return sb.ToString();
    }

    // WM_GETTEXT reads controls of another process too (GetWindowText does not).
    private static string Text(nint hwnd)
    {
        var sb = new StringBuilder(8192);
        // The call gives up after 500 ms, or at once if the target is hung, which yields empty
        // text; the 8192-character buffer caps the length that is read.
        SendMessageTimeout(hwnd, WmGetText, sb.Capacity, sb, SmtoAbortIfHung, 500, out _);
        return sb.ToString().Trim();
    }

    private const uint WmClose = 0x0010;
    private const uint WmGetText = 0x000D;
    private const uint SmtoAbortIfHung = 0x0002;

    private delegate bool EnumProc(nint hwnd, nint lParam);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumProc callback, nint lParam);

    [DllImport("user32.dll")]
    private static extern bool EnumChildWindows(nint parent, EnumProc callback, nint lParam);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hwnd, out uint processId);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint hwnd);

    [DllImport("user32.dll")]
    private static extern bool IsWindow(nint hwnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint hwnd, StringBuilder name, int max);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint SendMessageTimeout(nint hwnd, uint msg, nint wParam, StringBuilder lParam, uint flags, uint timeout, out nint result);

    [DllImport("user32.dll")]
    private static extern bool PostMessage(nint hwnd, uint msg, nint wParam, nint lParam);
}
