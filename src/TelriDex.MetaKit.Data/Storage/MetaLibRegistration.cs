using Microsoft.Win32;

namespace TelriDex.MetaKit.Data.Storage;

/// <summary>
/// Nhận biết MetaStock MetaLib 32-bit đã đăng ký trong registry (HKCR, view 32-bit,
/// `CLSID\{...}\InprocServer32`).
/// </summary>
public static class MetaLibRegistration
{
    public const string WriterClsid = "{20315AFA-7C65-41BF-98F0-A16DAB307D7A}";

    public static bool IsRegistered => RegisteredPath() is not null;

    /// <summary>
    /// Đường dẫn DLL MetaLib32 đã đăng ký (sau khi mở rộng biến môi trường), hoặc null nếu chưa đăng ký,
    /// không đọc được hoặc file không tồn tại.
    /// </summary>
    public static string? RegisteredPath()
    {
        try
        {
            // The 32-bit view is needed because the 32-bit COM server is registered there on
            // 64-bit Windows.
            using var root = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry32);
            using var key = root.OpenSubKey($@"CLSID\{WriterClsid}\InprocServer32");
            // The path is the key's unnamed default value.
            if (key?.GetValue(string.Empty) is not string path || string.IsNullOrWhiteSpace(path)) return null;
            // Strips surrounding quotes and expands variables such as %SystemRoot%.
            var expanded = Environment.ExpandEnvironmentVariables(path.Trim().Trim('"'));
            return File.Exists(expanded) ? expanded : null;
        }
        catch (Exception)
        {
            // Any registry or access error counts as not registered.
            return null;
        }
    }
}
