/*
 * Finds AmiBroker installation folders and describes each one. FindInstalls reads candidate
 * folders from Candidates in order: the preferred path from settings first, then either only
 * SearchDirs or the registry, running Broker processes and fixed folders. It turns them into full
 * paths without trailing separators, drops case-insensitive duplicates keeping the first, and
 * keeps folders that hold Broker.exe. Describe then reads the executable's bitness and file
 * version, checks Plugins for TelriDex.dll and MetaKit.dll, and compares the installed MetaKit.dll
 * version with the packaged one.
 */
using System.ComponentModel;
using System.Diagnostics;
using Microsoft.Win32;
using TelriDex.MetaKit.Core.Settings;

namespace TelriDex.MetaKit.AmiBroker;

/// <summary>One AmiBroker installation (a folder holding Broker.exe).</summary>
public sealed class AmiInstallView
{
    public string Path { get; set; } = "";
    /// <summary>
    /// Either 64 or 32, as read from Broker.exe's PE header by Bitness.
    /// </summary>
    public int Bitness { get; set; }
    public string? Version { get; set; }
    /// <summary><c>missing</c>, <c>installed</c>, or <c>outdated</c> (older MetaKit.dll than this app's package).</summary>
    public string PluginStatus { get; set; } = "missing";
    public string? PluginVersion { get; set; }
    /// <summary>TelriDex.dll (FA_* functions) is in Plugins.</summary>
    public bool AflPlugin { get; set; }
    public bool Running { get; set; }
    /// <summary>
    /// True when this folder equals the settings path after both are normalised.
    /// </summary>
    public bool Preferred { get; set; }
}

/// <summary>Finds AmiBroker installations: the folder chosen in settings, the registered OLE server,
/// installed programs, running Broker.exe and the usual folders.</summary>
public sealed class AmiBrokerLocator(SettingsStore settings)
{
    /// <summary>Test seam: folders searched instead of the registry, processes and Program Files.</summary>
    internal IReadOnlyList<string>? SearchDirs { get; init; }

    /// <summary>
    /// Counts any process named Broker, whatever folder it runs from.
    /// </summary>
    public static bool IsAnyRunning() => Process.GetProcessesByName("Broker").Length > 0;

    public List<AmiInstallView> FindInstalls()
    {
        // The setting is read on every call, so a changed path takes effect without rebuilding the
        // locator.
        var preferred = settings.Current.Amibroker.PreferredPath;
        return Candidates(preferred)
            .Where(d => !string.IsNullOrWhiteSpace(d))
            .Select(d => Path.GetFullPath(d.Trim()).TrimEnd('\\', '/'))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(d => File.Exists(Path.Combine(d, "Broker.exe")))
            .Select(d => Describe(d, preferred))
            .ToList();
    }

    private IEnumerable<string> Candidates(string? preferred)
    {
        // The preferred path is yielded even when SearchDirs is set, so it stays first and wins
        // de-duplication.
        if (preferred != null) yield return preferred;
        if (SearchDirs != null)
        {
            foreach (var d in SearchDirs) yield return d;
            // When SearchDirs is set, the registry, processes and Program Files are never read.
            yield break;
        }

        foreach (var d in RegistryDirs()) yield return d;
        foreach (var p in Process.GetProcessesByName("Broker"))
        {
            string? exe = null;
            // Reading MainModule can throw Win32Exception, for example when access is denied. That
            // process is then skipped.
            try { exe = p.MainModule?.FileName; }
            catch (Win32Exception) { }
            if (exe != null) yield return Path.GetDirectoryName(exe)!;
        }
        foreach (var root in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
            yield return Path.Combine(Environment.GetFolderPath(root), "AmiBroker");
        // Fixed folders are yielded last; ones without Broker.exe are filtered out later.
        yield return @"C:\AmiBroker";
    }

    /// <summary>The OLE server's LocalServer32 and the uninstall entries, in both registry views.</summary>
    private static List<string> RegistryDirs()
    {
        var dirs = new List<string>();
        // 32-bit and 64-bit registrations live in separate registry views, so both are read.
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            using var classes = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, view);
            using var progId = classes.OpenSubKey(AmiBrokerSession.ProgId + @"\CLSID");
            var clsid = progId?.GetValue(null) as string;
            using var localServer = clsid != null ? classes.OpenSubKey(@"CLSID\" + clsid + @"\LocalServer32") : null;
            if (localServer?.GetValue(null) is string server)
                dirs.Add(Path.GetDirectoryName(server.Trim().Split(" /")[0].Trim('"'))!);

            using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            using var uninstall = machine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
            foreach (var name in uninstall?.GetSubKeyNames() ?? [])
            {
                using var app = uninstall!.OpenSubKey(name);
                // Each uninstall entry whose DisplayName contains "AmiBroker" adds its
                // InstallLocation unchanged; FindInstalls normalises it later.
                if (app?.GetValue("DisplayName") is string display && display.Contains("AmiBroker", StringComparison.OrdinalIgnoreCase)
                    && app.GetValue("InstallLocation") is string location)
                    dirs.Add(location);
            }
        }
        return dirs;
    }

    private static AmiInstallView Describe(string dir, string? preferred)
    {
        var exe = Path.Combine(dir, "Broker.exe");
        var view = new AmiInstallView
        {
            Path = dir,
            Bitness = Bitness(exe),
            Version = FileVersionInfo.GetVersionInfo(exe).FileVersion,
            AflPlugin = File.Exists(Path.Combine(dir, "Plugins", "TelriDex.dll")),
            Running = AmiBrokerProcesses.IsRunning(dir),
            Preferred = !string.IsNullOrWhiteSpace(preferred) && string.Equals(Path.GetFullPath(preferred).TrimEnd('\\', '/'), dir, StringComparison.OrdinalIgnoreCase),
        };

        var plugin = Path.Combine(dir, "Plugins", "MetaKit.dll");
        // Without MetaKit.dll, PluginStatus stays "missing" and PluginVersion stays null.
        if (File.Exists(plugin))
        {
            view.PluginVersion = FileVersionInfo.GetVersionInfo(plugin).FileVersion;
            var package = Path.Combine(PluginInstaller.PluginPackageDir(view.Bitness), "MetaKit.dll");
            view.PluginStatus = File.Exists(package)
                && Version.TryParse(view.PluginVersion, out var installed)
                && Version.TryParse(FileVersionInfo.GetVersionInfo(package).FileVersion, out var current)
                && installed < current
                    ? "outdated"
                    : "installed";
        }
        return view;
    }

    /// <summary>64 for an x64/ARM64 PE image, else 32.</summary>
    internal static int Bitness(string exe)
    {
        using var reader = new BinaryReader(File.OpenRead(exe));
        // A file shorter than the 0x40-byte DOS header is reported as 32-bit.
        if (reader.BaseStream.Length < 0x40) return 32;
        reader.BaseStream.Position = 0x3C;
        // The DOS header's offset at 0x3C points to the PE signature.
        var pe = reader.ReadInt32();
        // The two-byte machine field sits right after the four-byte signature, hence the +6 bound
        // check. A bad offset means 32.
        if (pe <= 0 || pe + 6 > reader.BaseStream.Length) return 32;
        reader.BaseStream.Position = pe + 4;
        // Machine values 0x8664 (x64) and 0xAA64 (ARM64) give 64; every other value gives 32.
        return reader.ReadUInt16() is 0x8664 or 0xAA64 ? 64 : 32;
    }
}
