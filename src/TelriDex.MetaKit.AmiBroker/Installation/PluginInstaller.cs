/*
 * Installs AmiBroker add-ons from two sources. One is a data plugin bundled under the
 * application's "amibroker" folder, which CopyDataPlugin copies. The other is a function DLL and a
 * formula zip fetched over HTTP. The download methods only save to a temp file after a header
 * check. The static CopyAflPlugin and ExtractScripts then place those files, so callers download
 * first and install second. The install steps refuse while AmiBroker is running from that folder
 * and report through OperationResultView rather than exceptions. NeedsElevation lets a caller
 * probe write access beforehand.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using TelriDex.MetaKit.Core.Http;
using Microsoft.Extensions.Logging;

namespace TelriDex.MetaKit.AmiBroker;

/// <summary>Cài (copy) plugin AmiBroker từ gói plugin đóng sẵn trong cài đặt vào thư mục AmiBroker.</summary>
public sealed class PluginInstaller
{
    private readonly TelriDexEndpoints _endpoints;
    private readonly ILogger<PluginInstaller> _log;
    private readonly HttpClient _http;

    public PluginInstaller(TelriDexEndpoints endpoints, ILogger<PluginInstaller> log)
    {
        _endpoints = endpoints;
        _log = log;
        // A single client serves both downloads. It decompresses any supported encoding and allows
        // five minutes for large files.
        _http = new HttpClient(new SocketsHttpHandler { AutomaticDecompression = DecompressionMethods.All })
        {
            Timeout = TimeSpan.FromMinutes(5),
        };
    }

    public static string PackageRoot => Path.Combine(AppContext.BaseDirectory, "amibroker");

    /// <summary>
    /// Any bitness other than 64 selects the x86 package.
    /// </summary>
    public static string PluginPackageDir(int bitness) =>
        Path.Combine(PackageRoot, "plugin", bitness == 64 ? "x64" : "x86");

    /// <summary>
    /// The package counts as present when MetaKit.dll exists in that bitness folder.
    /// </summary>
    public static bool IsPackageAvailable(int bitness) =>
        File.Exists(Path.Combine(PluginPackageDir(bitness), "MetaKit.dll"));

    /// <summary>Thư mục AmiBroker có cần quyền quản trị để ghi (Program Files…) không?</summary>
    public static bool NeedsElevation(string amiDir)
    {
        try
        {
            // A random probe name avoids touching real files. If creating the folder, writing or
            // deleting the probe fails with an access or I/O error, elevation is assumed to be
            // needed.
            var probe = Path.Combine(amiDir, "Plugins", ".metakit-write-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(amiDir, "Plugins"));
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return false;
        }
        catch (UnauthorizedAccessException) { return true; }
        catch (IOException) { return true; }
    }

    /// <summary>Cài DataPlugin vào thư mục AmiBroker: MetaKit.dll + phụ thuộc + root/common|x64.</summary>
    public static OperationResultView CopyDataPlugin(string amiDir, int bitness)
    {
        // This is checked first because a running AmiBroker holds the plugin files that are about
        // to be overwritten.
        if (AmiBrokerProcesses.IsRunning(amiDir))
        {
            return OperationResultView.Fail("AmiBroker đang chạy. Đóng AmiBroker rồi thử lại.");
        }

        var pkg = PluginPackageDir(bitness);
        if (!File.Exists(Path.Combine(pkg, "MetaKit.dll")))
        {
            return OperationResultView.Fail("Bản cài thiếu gói plugin AmiBroker " + bitness + "-bit.");
        }

        try
        {
            var plugins = Path.Combine(amiDir, "Plugins");
            Directory.CreateDirectory(plugins);
            // MetaKit.dll goes into Plugins and always replaces any existing copy. The .pdb is
            // copied only if the package has one.
            File.Copy(Path.Combine(pkg, "MetaKit.dll"), Path.Combine(plugins, "MetaKit.dll"), overwrite: true);
            var pdb = Path.Combine(pkg, "MetaKit.pdb");
            if (File.Exists(pdb))
            {
                File.Copy(pdb, Path.Combine(plugins, "MetaKit.pdb"), overwrite: true);
            }

            // Every other DLL in the package goes into the AmiBroker folder itself, not Plugins.
            // CopyIfNewer is used so shared libraries are never downgraded.
            foreach (var dll in Directory.EnumerateFiles(pkg, "*.dll")
                                         .Where(f => !Path.GetFileName(f).Equals("MetaKit.dll", StringComparison.OrdinalIgnoreCase)))
            {
                CopyIfNewer(dll, Path.Combine(amiDir, Path.GetFileName(dll)));
            }

            // "common" is copied before the bitness folder. Both overwrite, so a same-named file
            // in x64/x86 wins over the common one.
            foreach (var sub in new[] { "common", bitness == 64 ? "x64" : "x86" })
            {
                var rootDir = Path.Combine(PackageRoot, "root", sub);
                if (!Directory.Exists(rootDir)) continue;
                foreach (var file in Directory.EnumerateFiles(rootDir))
                {
                    // Files whose names begin with a dot are skipped.
                    if (!Path.GetFileName(file).StartsWith('.'))
                    {
                        File.Copy(file, Path.Combine(amiDir, Path.GetFileName(file)), overwrite: true);
                    }
                }
            }

            return OperationResultView.Success("Đã cài plugin MetaKit cho AmiBroker. Mở AmiBroker để sử dụng.", Path.Combine(plugins, "MetaKit.dll"));
        }
        catch (Exception e)
        {
            // Any exception becomes a Fail result. Files copied before the failure stay in place.
            return OperationResultView.Fail("Không cài được plugin: " + e.Message);
        }
    }

    /// <summary>
    /// File chỉ được nâng phiên bản: nếu dll chung trong thư mục AmiBroker đã có phiên bản bằng hoặc mới hơn,
    /// bỏ qua thay vì ghi đè.
    /// </summary>
    private static void CopyIfNewer(string source, string target)
    {
        if (File.Exists(target))
        {
            try
            {
                // A missing FileVersion counts as 0.0. For example, source 1.2 against target 1.3
                // skips the copy, and against 1.1 it copies. Version.Parse throws on a non-numeric
                // string, which falls through to overwriting.
                var srcVer = Version.Parse(FileVersionInfo.GetVersionInfo(source).FileVersion ?? "0.0");
                var dstVer = Version.Parse(FileVersionInfo.GetVersionInfo(target).FileVersion ?? "0.0");
                if (dstVer >= srcVer) return;
            }
            catch { /* version không đọc được ⇒ cứ ghi */ }
        }

        File.Copy(source, target, overwrite: true);
    }

    /// <summary>Tải TelriDex.dll về file tạm.</summary>
    public async Task<string> DownloadAflPluginAsync(int bitness, CancellationToken ct = default)
    {
        // The base URL is concatenated directly, so it must end with a slash. 64-bit builds come
        // from its "x64/" subpath.
        var url = _endpoints.AmiPluginsBaseUrl + (bitness == 64 ? "x64/TelriDex.dll" : "TelriDex.dll");
        var bytes = await _http.GetByteArrayAsync(url, ct);
        // The whole body is buffered in memory. It must be at least 1024 bytes and start with
        // "MZ", the Windows executable signature, or nothing is written.
        if (bytes.Length < 1024 || bytes[0] != 'M' || bytes[1] != 'Z')
        {
            throw new InvalidDataException("File TelriDex.dll tải về không hợp lệ.");
        }
        // The temp file has a random name. Deleting it after use is left to the caller.
        var tmp = Path.Combine(Path.GetTempPath(), "TelriDex-" + Guid.NewGuid().ToString("N") + ".dll");
        await File.WriteAllBytesAsync(tmp, bytes, ct);
        return tmp;
    }

    /// <summary>Tải Formulas.zip về file tạm.</summary>
    public async Task<string> DownloadScriptsAsync(int bitness, CancellationToken ct = default)
    {
        var url = _endpoints.AmiScriptsBaseUrl + (bitness == 64 ? "x64/Formulas.zip" : "Formulas.zip");
        var bytes = await _http.GetByteArrayAsync(url, ct);
        // 22 bytes is the size of an empty zip's end record, and "PK" is the zip signature.
        // Anything shorter or differently headed is rejected.
        if (bytes.Length < 22 || bytes[0] != 'P' || bytes[1] != 'K')
        {
            throw new InvalidDataException("File Formulas.zip tải về không hợp lệ.");
        }
        var tmp = Path.Combine(Path.GetTempPath(), "TelriDex-Formulas-" + Guid.NewGuid().ToString("N") + ".zip");
        await File.WriteAllBytesAsync(tmp, bytes, ct);
        return tmp;
    }

    /// <summary>Copy TelriDex.dll đã tải vào <c>{amiDir}\Plugins</c>.</summary>
    public static OperationResultView CopyAflPlugin(string amiDir, string downloadedDll)
    {
        if (AmiBrokerProcesses.IsRunning(amiDir))
        {
            return OperationResultView.Fail("AmiBroker đang chạy. Đóng AmiBroker rồi thử lại.");
        }

        try
        {
            var target = Path.Combine(amiDir, "Plugins", "TelriDex.dll");
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Unlike CopyIfNewer, this always replaces an existing TelriDex.dll without comparing
            // versions.
            File.Copy(downloadedDll, target, overwrite: true);
            return OperationResultView.Success("Đã cài thư viện hàm TelriDex (FA_*) cho AmiBroker.", target);
        }
        catch (Exception e)
        {
            return OperationResultView.Fail("Không cài được thư viện hàm TelriDex: " + e.Message);
        }
    }

    /// <summary>Giải nén Formulas.zip vào <c>{amiDir}\Formulas</c>; bỏ qua mục nào trỏ ra ngoài thư mục đó.</summary>
    public static OperationResultView ExtractScripts(string amiDir, string zipPath)
    {
        try
        {
            // The trailing separator makes the prefix check reject sibling folders such as
            // "Formulas2".
            var root = Path.GetFullPath(Path.Combine(amiDir, "Formulas")) + Path.DirectorySeparatorChar;
            var count = 0;
            using var zip = ZipFile.OpenRead(zipPath);
            foreach (var entry in zip.Entries)
            {
                // An entry like "../Plugins/x.dll" resolves to amiDir\Plugins\x.dll. It then fails
                // the prefix check and is skipped silently.
                var target = Path.GetFullPath(Path.Combine(root, entry.FullName));
                if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;
                // An entry with an empty Name is a directory entry, since its FullName ends with a
                // slash.
                if (string.IsNullOrEmpty(entry.Name))
                {
                    Directory.CreateDirectory(target);
                }
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    entry.ExtractToFile(target, overwrite: true);
                    // Only extracted files are counted; directories and skipped entries are not.
                    count++;
                }
            }

            return OperationResultView.Success($"Đã cài {count} file công thức TelriDex vào AmiBroker.", root);
        }
        catch (Exception e)
        {
            return OperationResultView.Fail("Không giải nén được thư viện công thức: " + e.Message);
        }
    }
}
