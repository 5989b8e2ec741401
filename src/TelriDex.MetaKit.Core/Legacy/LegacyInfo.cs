/*
 * Detects a locally installed copy of the legacy application and reports on it. FindInstallDir
 * reads InstallLocation from the machine uninstall key, and IsRunning checks a named mutex and
 * then the matching processes. ReadSettings parses the newest user.config XML, and GetInfo
 * combines these with the data folder from RegistryStore and a count of custom indices read
 * through LegacyFormats. CloseRunning asks each matching process to close its main window and
 * kills its process tree if it does not exit in time. Most lookups log and swallow failures,
 * returning null or zero instead of throwing.
 */
using System.Diagnostics;
using System.IO;
using System.Xml.Linq;
using TelriDex.MetaKit.Contracts.Storage;
using TelriDex.MetaKit.Core.Integration;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace TelriDex.MetaKit.Core.Legacy;

/// <summary>
/// Snapshot built by GetInfo. DataDir is null when no folder was resolved, and CustomIndicesCount
/// is 0 when the indices file is missing or unreadable. Imported just echoes GetInfo's argument.
/// </summary>
public sealed class LegacyInfoView
{
    public bool Installed { get; set; }
    public string? InstallDir { get; set; }
    public bool Running { get; set; }
    public string? DataDir { get; set; }
    public int CustomIndicesCount { get; set; }
    public bool Imported { get; set; }
}

/// <summary>
/// Each nullable flag stays null when its setting is absent or its text does not parse as a bool.
/// </summary>
public sealed class LegacySettings
{
    public string? DataDir { get; set; }
    public string? UserName { get; set; }
    public bool? UpdateTick { get; set; }
    public bool? UpdateMinute { get; set; }
    public bool? UpdateMetaStock { get; set; }
    public string? LastCalculateUserIndexes { get; set; }
}

/// <summary>
/// Phát hiện MetaKit 5 đã cài: thư mục cài, dữ liệu, tiến trình đang chạy, và đóng máy nếu cần.
/// </summary>
public sealed class MetaKit5
{
    const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\TelriDex Metakit_is1";
    readonly RegistryStore _registry;
    readonly ILogger<MetaKit5> _log;

    public MetaKit5(RegistryStore registry, ILogger<MetaKit5> log) { _registry = registry; _log = log; }

    /// <summary>
    /// The 64-bit registry view is tried first, so its value wins when both views have one. The
    /// trailing backslash is trimmed, so "C:\Apps\X\" becomes "C:\Apps\X" before the prefix check
    /// in LegacyProcesses.
    /// </summary>
    public string? FindInstallDir()
    {
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                using var key = root.OpenSubKey(UninstallKey);
                if (key?.GetValue("InstallLocation") is string loc && !string.IsNullOrWhiteSpace(loc))
                    return loc.TrimEnd('\\');
            }
            catch (Exception ex) { _log.LogDebug(ex, "Không đọc được khoá gỡ cài đặt ({View})", view); }
        }
        return null;
    }

    /// <summary>Mutex "MetaKit" — chính mutex mà MetaKit 5 tạo khi chạy.</summary>
    public bool IsRunning()
    {
        try
        {
            // The mutex is opened only to test whether it exists and is released at once. An
            // access-denied error means it exists under another security context, so that also
            // counts as running.
            if (Mutex.TryOpenExisting("MetaKit", out var mutex))
            {
                mutex.Dispose();
                return true;
            }
        }
        catch (UnauthorizedAccessException)
        {
            return true;
        }

        // This fallback runs only when the mutex is not found. The loop keeps going after the
        // first match so that every yielded process gets disposed.
        var running = false;
        foreach (var p in LegacyProcesses())
            using (p) running = true;
        return running;
    }

    /// <summary>
    /// Yields processes lazily, and the caller must dispose each one. The current process is
    /// excluded. A process is kept when its module path can't be read or the install folder is
    /// unknown, and dropped only when its path is known to lie outside that folder.
    /// </summary>
    IEnumerable<Process> LegacyProcesses()
    {
        var installDir = FindInstallDir();
        foreach (var p in Process.GetProcessesByName("MetaKit"))
        {
            string? path = null;
            try { path = p.MainModule?.FileName; } catch { /* tiến trình khác session */ }
            if (p.Id == Environment.ProcessId) { p.Dispose(); continue; }
            if (path is not null && installDir is not null &&
                !path.StartsWith(installDir, StringComparison.OrdinalIgnoreCase))
            {
                p.Dispose();
                continue;
            }
            yield return p;
        }
    }

    /// <summary>Đóng MetaKit 5 và worker của nó. Trả về số tiến trình đã đóng.</summary>
    public int CloseRunning()
    {
        var closed = 0;
        // Processes from the second name query are added without the install-folder filter.
        foreach (var p in LegacyProcesses().Concat(Process.GetProcessesByName("MetaKit.BE")))
        {
            try
            {
                // CloseMainWindow returns false when there is no main window, and the process is
                // then killed at once. A process counts as closed even if it still hasn't exited
                // after the 5-second wait.
                if (!p.CloseMainWindow() || !p.WaitForExit(3000))
                {
                    p.Kill(entireProcessTree: true);
                    p.WaitForExit(5000);
                }
                closed++;
            }
            catch (Exception ex) { _log.LogWarning(ex, "Không đóng được tiến trình {Name} ({Pid})", p.ProcessName, p.Id); }
            finally { p.Dispose(); }
        }
        return closed;
    }

    /// <summary>
    /// Đọc user.config của MetaKit 5 — nó lưu UserScopedSettings (DataDir, thời gian cập nhật) như
    /// một tệp XML riêng. Tệp nằm ở %LocalAppData%\FireAnt\MetaKit.exe_…\…\user.config.
    /// </summary>
    public LegacySettings? ReadSettings()
    {
        try
        {
            // Looks in the vendor folder under local application data. Among all versioned
            // subfolders, the most recently written user.config wins.
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelriDex");
            if (!Directory.Exists(root)) return null;

            var file = Directory.EnumerateDirectories(root, "MetaKit.exe_*")
                .SelectMany(d => Directory.EnumerateFiles(d, "user.config", SearchOption.AllDirectories))
                .Select(f => new FileInfo(f))
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .FirstOrDefault();
            if (file is null) return null;

            var doc = XDocument.Load(file.FullName);
            // Names are matched case-insensitively. A name that appears twice makes ToDictionary
            // throw, and the catch below then returns null.
            var values = doc.Descendants("setting")
                .Where(s => s.Attribute("name") is not null)
                .ToDictionary(s => (string)s.Attribute("name")!, s => s.Element("value")?.Value,
                    StringComparer.OrdinalIgnoreCase);

            return new LegacySettings
            {
                DataDir = values.GetValueOrDefault(nameof(LegacySettings.DataDir)),
                UserName = values.GetValueOrDefault(nameof(LegacySettings.UserName)),
                UpdateTick = ReadNullableBool(values, nameof(LegacySettings.UpdateTick)),
                UpdateMinute = ReadNullableBool(values, nameof(LegacySettings.UpdateMinute)),
                UpdateMetaStock = ReadNullableBool(values, nameof(LegacySettings.UpdateMetaStock)),
                LastCalculateUserIndexes = values.GetValueOrDefault(nameof(LegacySettings.LastCalculateUserIndexes))
            };
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Không đọc được thiết lập MetaKit 5");
            return null;
        }
    }

    public LegacyInfoView GetInfo(bool imported)
    {
        var dir = FindInstallDir();
        var settings = ReadSettings();
        // A data folder stored in the registry takes precedence, and user.config is used only when
        // that value is blank.
        var dataDir = _registry.GetDataDir();
        if (string.IsNullOrWhiteSpace(dataDir)) dataDir = settings?.DataDir;

        var indices = 0;
        if (!string.IsNullOrWhiteSpace(dataDir))
        {
            var file = DataPaths.Extra(dataDir, "userIndices.dat");
            if (File.Exists(file))
                try { indices = LegacyFormats.ReadUserIndices(file).Count; }
                catch (Exception ex) { _log.LogWarning(ex, "Không đọc được chỉ số tự tạo của MetaKit 5"); }
        }

        return new LegacyInfoView
        {
            Installed = dir is not null,
            InstallDir = dir,
            Running = IsRunning(),
            DataDir = string.IsNullOrWhiteSpace(dataDir) ? null : dataDir,
            CustomIndicesCount = indices,
            Imported = imported
        };
    }

    /// <summary>
    /// bool.TryParse accepts "True" or "false" in any case. A missing key or text such as "yes"
    /// gives null.
    /// </summary>
    internal static bool? ReadNullableBool(Dictionary<string, string?> d, string k) =>
        d.TryGetValue(k, out var v) && bool.TryParse(v, out var b) ? b : null;
}
