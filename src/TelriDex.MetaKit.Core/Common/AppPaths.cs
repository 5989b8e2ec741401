namespace TelriDex.MetaKit.Core.Common;

/// <summary>
/// Thư mục riêng của MetaKit 6 cho người dùng Windows hiện tại (%LocalAppData%\TelriDex\MetaKit6):
/// thiết lập, trạng thái, phiên đăng nhập, log, lượt chạy AmiBroker và tệp tạm.
/// </summary>
public sealed class AppPaths
{
    public AppPaths()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelriDex", "MetaKit6"))
    {
    }

    /// <summary>
    /// Directories are created here, so construction throws when root cannot be created.
    /// </summary>
    public AppPaths(string root)
    {
        Root = root;
        // WebViewData is not created here, unlike these four.
        foreach (var dir in new[] { Root, Logs, Runs, Temp })
            Directory.CreateDirectory(dir);
    }

    public string Root { get; }
    public string SettingsFile => Path.Combine(Root, "settings.json");
    /// <summary>Phiên đăng nhập, mã hoá DPAPI theo người dùng Windows.</summary>
    public string AuthFile => Path.Combine(Root, "auth.dat");
    public string Logs => Path.Combine(Root, "logs");
    public string Runs => Path.Combine(Root, "runs");
    public string Temp => Path.Combine(Root, "temp");
    public string WebViewData => Path.Combine(Root, "webview");

    public string RunDir(string runId) => Path.Combine(Runs, runId);
}
