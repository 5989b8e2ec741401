/*
 * Puts an icon in the notification area on construction and wires its menu, double-click and
 * balloon clicks to caller-supplied actions for opening the window, navigating to the Studio or
 * Data route, showing help and quitting. SetStatus rewrites the tooltip, ShowBalloon shows a
 * five-second notification, and Dispose hides and releases the icon.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using TelriDex.MetaKit.App.Views;

namespace TelriDex.MetaKit.App.Services;

/// <summary>Notification-area icon with quick navigation — keeps MetaKit discoverable when its window is
/// closed (heavy jobs keep running in the background).</summary>
public sealed class TrayIcon : IDisposable
{
    private readonly NotifyIcon _icon;
    /// <summary>
    /// Starts empty, so the first non-empty status always updates the tooltip.
    /// </summary>
    private string _status = "";

    public TrayIcon(Action open, Action<string> navigate, Action help, Action quit)
    {
        var source = Path.Combine(AppContext.BaseDirectory, "Assets", "TelriDex.ico");
        // Falls back to the stock application icon when the .ico is not beside the executable.
        _icon = new NotifyIcon
        {
            Icon = File.Exists(source) ? new Icon(source) : SystemIcons.Application,
            Text = "TelriDex MetaKit",
            Visible = true,
        };

        var menu = new ContextMenuStrip();
        menu.Items.Add("Mở TelriDex MetaKit", null, (_, _) => open());
        menu.Items.Add("Quant AI Studio", null, (_, _) => navigate(ViewRoutes.Studio));
        menu.Items.Add("Trung tâm dữ liệu", null, (_, _) => navigate(ViewRoutes.Data));
        menu.Items.Add("Hướng dẫn sử dụng", null, (_, _) => help());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Thoát", null, (_, _) => quit());
        _icon.ContextMenuStrip = menu;
        _icon.DoubleClick += (_, _) => open();
        _icon.BalloonTipClicked += (_, _) => open();
    }

    /// <summary>Reflect connection status in the tooltip (63-char NotifyIcon limit handled).</summary>
    public void SetStatus(string status)
    {
        if (status == _status)
        {
            return;
        }

        _status = status;
        var text = "TelriDex MetaKit — " + status;
        // Example: a 70-character text becomes its first 62 characters plus an ellipsis, 63 in
        // total.
        _icon.Text = text.Length > 63 ? text[..62] + "…" : text;
    }

    public void ShowBalloon(string title, string message, string level)
    {
        // Any other level, including null, gets the Info icon.
        _icon.ShowBalloonTip(5000, title, message, level switch
        {
            "error" => ToolTipIcon.Error,
            "warning" => ToolTipIcon.Warning,
            _ => ToolTipIcon.Info,
        });
    }

    public void Dispose()
    {
        // Hidden before disposal so the icon leaves the tray at once.
        _icon.Visible = false;
        _icon.Dispose();
    }
}
