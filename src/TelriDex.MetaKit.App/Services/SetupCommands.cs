using Microsoft.Extensions.Logging.Abstractions;
using TelriDex.MetaKit.App.Shell;
using TelriDex.MetaKit.Core.Common;
using TelriDex.MetaKit.Core.Integration;
using TelriDex.MetaKit.Core.Settings;

namespace TelriDex.MetaKit.App.Services;

/// <summary>
/// Dòng lệnh bộ cài chạy (không mở giao diện):
/// <c>--setup-install</c> sau khi cài/cập nhật: ghi đường dẫn app cho plugin AmiBroker, khởi động cùng Windows theo thiết lập;
/// <c>--setup-uninstall</c> khi gỡ: bỏ khởi động cùng Windows.
/// </summary>
public static class SetupCommands
{
    public const string Install = "--setup-install";
    public const string Uninstall = "--setup-uninstall";

    public static bool TryRun(string[] args, out int exitCode)
    {
        exitCode = 0;
        var command = args.Length > 0 ? args[0].ToLowerInvariant() : "";
        if (command is not (Install or Uninstall)) return false;

        var exe = Environment.ProcessPath!;
        try
        {
            if (command == Install)
            {
                new RegistryStore().SetAppInfo(exe, AppHost.AppVersion);
                var settings = new SettingsStore(new AppPaths(), NullLogger<SettingsStore>.Instance).Current;
                StartupRegistration.Apply(settings.StartWithWindows, exe);
            }
            else
            {
                StartupRegistration.Apply(false, exe);
            }
        }
        catch (Exception)
        {
            exitCode = 1;
        }
        return true;
    }
}
