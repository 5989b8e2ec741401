/*
 * Hosts the web UI in a WPF window around a WebView2 control and keeps the window's size and
 * position in the host's settings. The constructor sets colors and restores bounds. When Loaded
 * fires, InitializeWebViewAsync checks for the runtime, creates an environment in the host's
 * WebView data folder, restricts browser features, maps the local wwwroot folder to the app host
 * name, attaches the bridge and navigates. Any navigation outside the app origin, the dev URL,
 * about: or data: is cancelled and passed to the default browser. A close request is cancelled
 * unless AllowClose ran first; the window then either hides to the tray or asks the host to quit.
 */
using System.Windows;
using System.Windows.Media;
using Microsoft.Extensions.Logging;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using TelriDex.MetaKit.App.Bridge;
using TelriDex.MetaKit.App.Services;

namespace TelriDex.MetaKit.App;

/// <summary>
/// Cửa sổ chính: khung WebView2 chứa React UI. Đóng cửa sổ = ẩn vào khay nếu được bật, không thì thoát.
/// </summary>
public sealed class MainWindow : Window
{
    /// <summary>
    /// Used only when the runtime is missing and the user answers Yes.
    /// </summary>
    private const string WebView2DownloadUrl = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";

    private readonly AppHost _host;
    private readonly bool _devTools;
    private readonly WebView2 _web;
    /// <summary>
    /// Set by AllowClose; while false, OnClosing cancels every close request.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// Keeps the tray balloon to the first hide during this window's lifetime.
    /// </summary>
    private bool _trayHintShown;

    public MainWindow(AppHost host, bool devTools)
    {
        _host = host;
        _devTools = devTools;

        Title = "TelriDex MetaKit";
        MinWidth = 1024;
        MinHeight = 640;
        try { Icon = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri("pack://application:,,,/Assets/TelriDex.ico", UriKind.Absolute)); }
        catch (Exception ex) { Serilog.Log.Debug(ex, "Không có biểu tượng cửa sổ"); /* asset thiếu */ }

        // Nền cửa sổ tối/sáng để khung trước khi WebView2 vẽ không bị loá trắng
        var dark = WindowTheme.IsDark(host.Settings.Current.Theme);
        // These two colors also appear in the WebView2 default background and in ApplyTheme; keep
        // all three in step or the frame shows a different shade before the page paints.
        Background = new SolidColorBrush(dark
            ? System.Windows.Media.Color.FromRgb(11, 18, 32) : System.Windows.Media.Color.FromRgb(246, 248, 251));

        _web = new WebView2 { DefaultBackgroundColor = dark ? System.Drawing.Color.FromArgb(11, 18, 32) : System.Drawing.Color.FromArgb(246, 248, 251) };
        Content = _web;

        // Runs before Show, so the chosen location and size take effect on the first display.
        RestoreSavedBounds();

        // Tiêu đề cửa sổ theo chế độ sáng/tối (cần handle → SourceInitialized)
        SourceInitialized += (_, _) => WindowTheme.Apply(this, dark);

        Loaded += async (_, _) => await InitializeWebViewAsync();
        Closing += OnClosing;
    }

    // ---------------- WebView2 ----------------

    private async Task InitializeWebViewAsync()
    {
        // Bắt runtime thiếu TRƯỚC khi khởi tạo, hỏi rõ ràng thay vì lỗi chung chung
        try
        {
            // Throws WebView2RuntimeNotFoundException when no runtime is installed; the returned
            // version string is not used.
            CoreWebView2Environment.GetAvailableBrowserVersionString();
        }
        catch (WebView2RuntimeNotFoundException)
        {
            var r = MessageBox.Show(this,
                "Máy chưa có Microsoft Edge WebView2 Runtime — thành phần cần để hiển thị giao diện TelriDex MetaKit.\n\n" +
                "Mở trang tải WebView2 (miễn phí, của Microsoft)?",
                "TelriDex MetaKit", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (r == MessageBoxResult.Yes) OpenExternal(WebView2DownloadUrl);
            // Returns without an environment, so _web.CoreWebView2 stays null; ApplyTheme checks
            // for this.
            _host.QuitAsync();
            return;
        }

        try
        {
            // The user data folder holds the browser profile, such as cache and storage, under the
            // host's path.
            var env = await CoreWebView2Environment.CreateAsync(userDataFolder: _host.Paths.WebViewData,
                options: new CoreWebView2EnvironmentOptions
                {
                    // Không gọi về Microsoft
                    AdditionalBrowserArguments = "--disable-features=msSmartScreenProtection,msEdgeShoppingUI",
                    Language = "vi-VN",
                });

            await _web.EnsureCoreWebView2Async(env);
        }
        catch (Exception ex)
        {
            _host.Log.LogError(ex, "Không khởi tạo được WebView2");
            MessageBox.Show(this, "Không khởi tạo được giao diện (WebView2):\n" + ex.Message,
                "TelriDex MetaKit", MessageBoxButton.OK, MessageBoxImage.Error);
            // After a failure the window stays open with an empty control, and nothing retries.
            return;
        }

        var core = _web.CoreWebView2;

        // ---------------- Hardening ----------------
        var settings = core.Settings;
        // Developer tools and browser shortcut keys are available only with the --devtools switch.
        settings.AreDevToolsEnabled = _devTools;
        settings.AreBrowserAcceleratorKeysEnabled = _devTools;   // chuột giữa/alt-←/F5... của trình duyệt
        settings.AreDefaultContextMenusEnabled = true;
        settings.IsStatusBarEnabled = false;                     // thanh trạng thái kiểu IE ở góc
        settings.IsZoomControlEnabled = false;
        settings.IsPinchZoomEnabled = false;
        settings.IsSwipeNavigationEnabled = false;
        settings.IsPasswordAutosaveEnabled = false;
        settings.IsGeneralAutofillEnabled = false;
        // With host objects off, script can reach the app only through web messages.
        settings.AreHostObjectsAllowed = false;
        settings.IsWebMessageEnabled = true;

        ApplyColorScheme(core, _host.Settings.Current.Theme);

        // Nội dung UI nhúng (origin https://app.metakit.local/...). Không phụ thuộc file:// hay localhost.
        var wwwroot = Path.Combine(AppContext.BaseDirectory, "wwwroot");
        // DenyCors lets pages on the mapped origin load these files but blocks cross-origin
        // requests to them from other origins.
        core.SetVirtualHostNameToFolderMapping(BridgeHost.AppHostName, wwwroot, CoreWebView2HostResourceAccessKind.DenyCors);

        // Link ngoài → mở trình duyệt mặc định; KHÔNG bao giờ mở popup/Chrome bên trong ứng dụng.
        core.NewWindowRequested += (_, e) =>
        {
            // Marking the event handled stops WebView2 from opening its own window. A URI that
            // TryOpenExternal rejects opens nowhere.
            e.Handled = true;
            OpenExternal(e.Uri);
        };
        core.NavigationStarting += (_, e) =>
        {
            // An outside https link is cancelled and sent to the default browser. A file: or
            // javascript: URI is also cancelled, but it fails the scheme check in TryOpenExternal,
            // so it opens nowhere.
            if (!IsAppUri(e.Uri))
            {
                e.Cancel = true;
                OpenExternal(e.Uri);
            }
        };
        core.ProcessFailed += (_, e) =>
        {
            _host.Log.LogError("WebView2 lỗi tiến trình: {Kind} {Reason}", e.ProcessFailedKind, e.Reason);
            // Only a crashed or hung renderer causes a reload, posted through the Dispatcher.
            // Other failure kinds are only logged.
            if (e.ProcessFailedKind is CoreWebView2ProcessFailedKind.RenderProcessExited
                or CoreWebView2ProcessFailedKind.RenderProcessUnresponsive)
                Dispatcher.BeginInvoke(new Action(() => core.Reload()));
        };

        // Attached before any navigation starts.
        _host.Bridge.Attach(core);

        // Order of preference: the dev URL, then the bundled index.html, then an inline notice
        // explaining how to build the UI.
        if (!string.IsNullOrWhiteSpace(_host.DevUrl))
            core.Navigate(_host.DevUrl);
        else if (File.Exists(Path.Combine(wwwroot, "index.html")))
            core.Navigate(BridgeHost.AppOrigin + "/index.html");
        else
            core.NavigateToString("<html><body style=\"font-family:Segoe UI;padding:40px\">"
                + "<h2>Thiếu giao diện</h2><p>Chưa có thư mục <code>wwwroot</code>. Chạy <code>npm run build</code> "
                + "trong <code>MetaKit6\\web</code> rồi mở lại.</p></body></html>");
    }

    /// <summary>
    /// The app origin must be followed by "/", so a longer host name that begins with the origin
    /// text does not match. The dev URL matches whether or not it was given with a trailing slash.
    /// </summary>
    private bool IsAppUri(string uri) =>
        uri.StartsWith(BridgeHost.AppOrigin + "/", StringComparison.OrdinalIgnoreCase) ||
        uri.StartsWith("about:", StringComparison.OrdinalIgnoreCase) ||
        uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase) ||
        (!string.IsNullOrWhiteSpace(_host.DevUrl) && uri.StartsWith(_host.DevUrl.TrimEnd('/'), StringComparison.OrdinalIgnoreCase));

    public static void OpenExternal(string url)
        => TryOpenExternal(url);

    /// <summary>
    /// Accepts only absolute http, https and mailto URIs and opens them through the shell's default
    /// handler. It returns false for relative input, any other scheme, or a failed start.
    /// </summary>
    public static bool TryOpenExternal(string url)
    {
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
            uri.Scheme is "http" or "https" or "mailto")
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri)
                { UseShellExecute = true });
                return true;
            }
            catch (Exception) { }
        }
        return false;
    }

    /// <summary>
    /// Matches "dark" and "light" exactly, case-sensitively; any other value gives Auto. Errors
    /// from the profile are ignored.
    /// </summary>
    private static void ApplyColorScheme(CoreWebView2 core, string theme)
    {
        try
        {
            core.Profile.PreferredColorScheme = theme switch
            {
                "dark" => CoreWebView2PreferredColorScheme.Dark,
                "light" => CoreWebView2PreferredColorScheme.Light,
                _ => CoreWebView2PreferredColorScheme.Auto
            };
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Updates the title bar, background and page color scheme together. The page part waits until
    /// WebView2 has been created.
    /// </summary>
    public void ApplyTheme(string theme)
    {
        // Khung cửa sổ (title bar) theo gam hiện tại
        var dark = WindowTheme.IsDark(theme);
        WindowTheme.Apply(this, dark);
        Background = new SolidColorBrush(dark
            ? System.Windows.Media.Color.FromRgb(11, 18, 32) : System.Windows.Media.Color.FromRgb(246, 248, 251));

        if (_web.CoreWebView2 is not null) ApplyColorScheme(_web.CoreWebView2, theme);
    }

    // ---------------- Cửa sổ ----------------

    public void ShowAndActivate()
    {
        if (!IsVisible) Show();
        // A minimized window goes back to whichever state was saved, maximized or normal.
        if (WindowState == WindowState.Minimized)
            WindowState = _host.Settings.State.WindowMaximized ? WindowState.Maximized : WindowState.Normal;
        Activate();
        // Topmost tạm thời để đảm bảo lên trên IDE đang mở khi từ AmiBroker activate lại
        Topmost = true; Topmost = false;
        Focus();
    }

    public void HideToTray()
    {
        // Bounds are saved while the window is still visible.
        SaveBounds();
        Hide();
        if (!_trayHintShown)
        {
            _trayHintShown = true;
            // If Tray is null, no balloon is shown, but the flag is still set, so no later hide
            // shows it either.
            _host.Tray?.ShowBalloon("TelriDex MetaKit vẫn đang chạy", "Dữ liệu tiếp tục được cập nhật. Mở lại từ biểu tượng ở khay hệ thống.", "info");
        }
    }

    /// <summary>
    /// Must be called before Close for the window to really close; OnClosing then detaches the
    /// bridge.
    /// </summary>
    public void AllowClose() => _allowClose = true;

    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_allowClose)
        {
            _host.Bridge.Detach();
            return;
        }
        e.Cancel = true;
        if (_host.Settings.Current.MinimizeToTray) HideToTray();
        else _host.QuitAsync();
    }

    private void RestoreSavedBounds()
    {
        var wa = SystemParameters.WorkArea;
        var b = _host.Settings.State.WindowBounds;
        // Saved bounds are used only if there are four values, the size meets the minimums and the
        // window can be reached on the virtual screen. For example, with the screen starting at 0,
        // Left -500 and Width 1200 reach 700, which is more than 100, so they pass. Left -1200 and
        // Width 1100 reach -100, which fails, so the window falls back to centering. Top may lie
        // up to 10 above the screen top.
        if (b is { Length: 4 } && b[2] >= MinWidth && b[3] >= MinHeight
            && b[0] + 100 < SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth
            && b[1] + 50 < SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight
            && b[0] + b[2] > SystemParameters.VirtualScreenLeft + 100
            && b[1] >= SystemParameters.VirtualScreenTop - 10)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = b[0]; Top = b[1]; Width = b[2]; Height = b[3];
        }
        else
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // On a 1920×1040 work area this gives 1440×900. On 1280×680 it gives 1126.4 wide, and
            // the height is raised from 612 to the minimum of 640.
            Width = Math.Max(MinWidth, Math.Min(1440, wa.Width * 0.88));
            Height = Math.Max(MinHeight, Math.Min(900, wa.Height * 0.90));
        }
        // Maximizing after the bounds are set means restoring the window returns it to the saved
        // normal rectangle.
        if (_host.Settings.State.WindowMaximized) WindowState = WindowState.Maximized;
    }

    public void SaveBounds()
    {
        // When the window is maximized or minimized, RestoreBounds supplies its normal rectangle.
        // An empty or NaN rectangle, as before layout, skips saving.
        var r = WindowState == WindowState.Normal ? new Rect(Left, Top, Width, Height) : RestoreBounds;
        if (r.IsEmpty || double.IsNaN(r.Width)) return;
        var maximized = WindowState == WindowState.Maximized;
        _host.Settings.UpdateState(s => { s.WindowBounds = new[] { r.Left, r.Top, r.Width, r.Height }; s.WindowMaximized = maximized; });
    }
}
