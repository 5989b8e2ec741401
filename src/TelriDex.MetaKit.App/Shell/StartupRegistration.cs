using Microsoft.Win32;

namespace TelriDex.MetaKit.App.Shell;

/// <summary>Khởi động cùng Windows: giá trị trong HKCU\...\Run, chạy ẩn vào khay (--minimized).</summary>
public static class StartupRegistration
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    public const string ValueName = "TelriDex MetaKit 6";

    public static void Apply(bool enabled, string exePath)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey, true);
        if (enabled) key.SetValue(ValueName, $"\"{exePath}\" --minimized", RegistryValueKind.String);
        else key.DeleteValue(ValueName, throwOnMissingValue: false);
    }
}
