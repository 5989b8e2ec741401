/*
 * Handles elevated and setup commands first and returns before any window exists. Otherwise it
 * parses the options and allows one instance per user. A second launch sends its options to the
 * running instance and exits; the first acquires the installer mutex and runs the App.
 */
using System.Security.Principal;
using System.Windows;
using TelriDex.MetaKit.App.Services;
using TelriDex.MetaKit.Contracts.Integration;

namespace TelriDex.MetaKit.App;

/// <summary>
/// Tham số khởi động.
/// </summary>
public sealed class StartupOptions
{
    /// <summary>Khởi động ẩn vào khay.</summary>
    public bool Minimized { get; init; }

    /// <summary>Lệnh gửi cho bản đang chạy (mặc định activate).</summary>
    public string? PipeCommand { get; init; }
    public string? Symbol { get; init; }
    public bool DevTools { get; init; }

    /// <summary>
    /// Switch names are case-insensitive, and unknown arguments are ignored. A value option takes
    /// the next argument only if one exists, and a repeated option keeps its last value.
    /// </summary>
    public static StartupOptions Parse(string[] args)
    {
        bool minimized = false, devTools = false; string? cmd = null, sym = null;
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i].ToLowerInvariant())
            {
                case "--minimized": minimized = true; break;
                case "--devtools": devTools = true; break;
                case "--pipe-command" when i + 1 < args.Length: cmd = args[++i]; break;
                case "--symbol" when i + 1 < args.Length: sym = args[++i]; break;
            }
        }
        return new StartupOptions { Minimized = minimized, PipeCommand = cmd, Symbol = sym, DevTools = devTools };
    }

    /// <summary>
    /// A missing or blank command becomes "activate".
    /// </summary>
    public AppPipeMessage ToPipeMessage() => new()
    { Command = string.IsNullOrWhiteSpace(PipeCommand) ? "activate" : PipeCommand!, Symbol = Symbol, Source = "cli" };
}

/// <summary>
/// Điểm vào.
/// </summary>
public static class Program
{
    /// <summary>
    /// Falls back to the user name when no SID is available. The same key names the instance lock
    /// and the pipe, so each user gets a separate instance.
    /// </summary>
    public static string UserSid => WindowsIdentity.GetCurrent().User?.Value ?? Environment.UserName;

    [STAThread]
    public static int Main(string[] args)
    {
        // Needs at least two arguments, with "--elevated" matched case-sensitively.
        if (args.Length >= 2 && args[0] == "--elevated")
            return ElevatedTasks.RunElevated(args[1]);
        if (SetupCommands.TryRun(args, out var setupExit))
            return setupExit;

        var opts = StartupOptions.Parse(args);

        using var instance = new SingleInstance(UserSid);
        if (!instance.IsFirst)
        {
            // Waits up to 3000 ms and then exits with 0 whatever the outcome.
            SingleInstance.Send(UserSid, opts.ToPipeMessage(), 3000);
            return 0;
        }

        InstallerMutex.Acquire();

        var app = new App(opts, instance);
        return app.Run();
    }
}
