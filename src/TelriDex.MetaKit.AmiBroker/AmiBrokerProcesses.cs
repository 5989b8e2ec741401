using System.ComponentModel;
using System.Diagnostics;

namespace TelriDex.MetaKit.AmiBroker;

public enum AmiCloseOutcome
{
    Closed,
    /// <summary>The main window is still open (e.g. waiting on "Save changes?").</summary>
    WindowOpen,
    /// <summary>The window closed but Broker.exe did not exit.</summary>
    ProcessHung,
    /// <summary>Broker.exe could not be closed (e.g. it runs elevated).</summary>
    AccessDenied,
}

/// <summary>Running Broker.exe processes, by AmiBroker folder.</summary>
public static class AmiBrokerProcesses
{
    public static bool IsRunning(string amiDir) => Of(amiDir).Count > 0;

    /// <summary>Any AmiBroker with an open main window.</summary>
    public static bool AnyOpenWindow() => Process.GetProcessesByName("Broker").Any(HasWindow);

    public static bool HasOpenWindow(string amiDir) => Of(amiDir).Any(HasWindow);

    /// <summary>Waits for a Broker.exe of the folder that has no window any more (it is shutting down)
    /// to exit. False when one still runs after the timeout, or has an open window.</summary>
    public static async Task<bool> WaitForBackgroundExitAsync(string amiDir, TimeSpan timeout)
    {
        var until = DateTime.UtcNow + timeout;
        while (true)
        {
            var running = Of(amiDir);
            if (running.Count == 0) return true;
            // A process that still has a window is not shutting down, so this returns at once
            // instead of waiting.
            if (running.Any(HasWindow) || DateTime.UtcNow >= until) return false;
            await Task.Delay(200);
        }
    }

    /// <summary>Closes AmiBroker of the folder: asks its window to close, or kills it when
    /// <paramref name="force"/> is set.</summary>
    public static async Task<AmiCloseOutcome> CloseAsync(string amiDir, bool force, TimeSpan timeout)
    {
        foreach (var p in Of(amiDir))
        {
            try
            {
                if (force) p.Kill();
                else p.CloseMainWindow();
            }
            catch (Exception e) when (e is Win32Exception or UnauthorizedAccessException)
            {
                // Stops at the first denied process; the rest are not tried.
                return AmiCloseOutcome.AccessDenied;
            }
            catch (InvalidOperationException)
            {
                // exited meanwhile
            }
        }

        // The window takes a moment to go: wait for it within the timeout, then for the process to exit.
        var until = DateTime.UtcNow + timeout;
        while (HasOpenWindow(amiDir) && DateTime.UtcNow < until) await Task.Delay(200);
        // The remaining time may be zero or negative; then the exit wait makes a single check.
        if (await WaitForBackgroundExitAsync(amiDir, until - DateTime.UtcNow)) return AmiCloseOutcome.Closed;
        return HasOpenWindow(amiDir) ? AmiCloseOutcome.WindowOpen : AmiCloseOutcome.ProcessHung;
    }

    /// <summary>Broker.exe processes started from <paramref name="amiDir"/>; one whose path cannot be
    /// read (elevated) counts as belonging to it.</summary>
    private static List<Process> Of(string amiDir)
    {
        var dir = Path.GetFullPath(amiDir).TrimEnd('\\', '/');
        return Process.GetProcessesByName("Broker").Where(p =>
        {
            try
            {
                var exe = p.MainModule?.FileName;
                // A null module path counts as belonging to this folder.
                return exe == null || string.Equals(Path.GetDirectoryName(exe), dir, StringComparison.OrdinalIgnoreCase);
            }
            catch (Win32Exception)
            {
                // An unreadable process is counted as this folder's, so CloseAsync reports
                // AccessDenied instead of skipping it.
                return true;
            }
            catch (InvalidOperationException)
            {
                return false; // exited meanwhile
            }
        }).ToList();
    }

    private static bool HasWindow(Process p)
    {
        // A zero handle means no main window.
        try { return !p.HasExited && p.MainWindowHandle != 0; }
        catch (InvalidOperationException) { return false; }
    }
}
