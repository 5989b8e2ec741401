using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using TelriDex.MetaKit.Contracts.Integration;

namespace TelriDex.MetaKit.Core.Integration;

/// <summary>
/// HKCU\SOFTWARE\TelriDex\MetaKit — các giá trị dùng chung với plugin MetaKit.dll (RegistrySettings) và MetaKit 5.
/// </summary>
public sealed class RegistryStore
{
    /// <summary>
    /// Blank or non-string values count as unset. A stored value comes back trimmed.
    /// </summary>
    public string? GetDataDir() => Read(MetaKitRegistry.DataDir) is string s && !string.IsNullOrWhiteSpace(s) ? s.Trim() : null;

    /// <summary>
    /// Null deletes the value, so readers see it as unset.
    /// </summary>
    public void SetDataDir(string? dataDir) => Write(MetaKitRegistry.DataDir, dataDir, RegistryValueKind.String);

    /// <summary>Token dạng chữ của MetaKit 5 và plugin cũ.</summary>
    public string? GetLegacyToken() => Read(MetaKitRegistry.LegacyAccessToken) as string;

    public void SetLegacyToken(string? token) => Write(MetaKitRegistry.LegacyAccessToken, token, RegistryValueKind.String);

    /// <summary>AccessToken.v6: UTF-8 mã hoá DPAPI (người dùng hiện tại, TokenEntropy) — plugin đọc bằng AccessTokenProvider.</summary>
    public void SetProtectedToken(string? token) =>
        Write(MetaKitRegistry.ProtectedAccessToken,
            token is null ? null : ProtectedData.Protect(Encoding.UTF8.GetBytes(token), MetaKitRegistry.TokenEntropy, DataProtectionScope.CurrentUser),
            RegistryValueKind.Binary);

    /// <summary>License của plugin (LicenseReader); null xoá.</summary>
    public void SetLicense(byte[]? license) => Write(MetaKitRegistry.License, license, RegistryValueKind.Binary);

    /// <summary>Đường dẫn và phiên bản app — plugin (AppLauncher) mở app theo đường dẫn này.</summary>
    public void SetAppInfo(string appPath, string version)
    {
        Write(MetaKitRegistry.AppPath, appPath, RegistryValueKind.String);
        // Two separate writes. A reader in between can see the new path with the old version.
        Write(MetaKitRegistry.AppVersion, version, RegistryValueKind.String);
    }

    /// <summary>Test seam: values kept in memory instead of HKCU (the registry throws off Windows).</summary>
    internal Dictionary<string, object?>? Values { get; init; }

    object? Read(string name)
    {
        // With the test dictionary set, HKCU is never opened, for reads or writes.
        if (Values is not null) return Values.GetValueOrDefault(name);
        // Opened read-only, so a missing key gives null instead of being created.
        using var key = Registry.CurrentUser.OpenSubKey(MetaKitRegistry.KeyPath, false);
        return key?.GetValue(name);
    }

    void Write(string name, object? value, RegistryValueKind kind)
    {
        if (Values is not null) { Values[name] = value; return; }
        using var key = Registry.CurrentUser.CreateSubKey(MetaKitRegistry.KeyPath, true);
        // A missing value is not an error when deleting.
        if (value is null) key.DeleteValue(name, throwOnMissingValue: false);
        else key.SetValue(name, value, kind);
    }
}
