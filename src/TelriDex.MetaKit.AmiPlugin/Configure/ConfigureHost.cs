/*
 * Opens the modal configuration window for the AmiBroker database being configured, after making
 * sure a data source exists and syncing its path. It tries to wrap the native InfoSite, and if
 * that fails the window still opens with a null site and the reason text.
 */
using System;
using System.Windows.Interop;
using TelriDex.MetaKit.AmiPlugin.Diagnostics;
using TelriDex.MetaKit.AmiPlugin.Native;

namespace TelriDex.MetaKit.AmiPlugin.Configure
{
    /// <summary>Cầu nối từ code gốc C cho bước Configure của AmiBroker.</summary>
    internal static class ConfigureHost
    {
        public static void Show(string databasePath, IntPtr infoSitePtr)
        {
            PluginLog.Info("Configure: " + (databasePath ?? "(không rõ database)"));
            var source = PluginHost.EnsureDataSource(databasePath);
            if (!string.IsNullOrEmpty(databasePath))
                source.DatabasePath = databasePath;

            var infoSite = NativeInfoSite.TryCreate(infoSitePtr, out var reason);
            if (infoSite == null) PluginLog.Warn("Configure: " + reason);

            var window = new ConfigureWindow(source, infoSite, reason);
            var owner = NativeMethods.GetActiveWindow();
            // Falls back to the host's main window when no window is active. If both are zero, the
            // dialog is shown unowned at its default position.
            if (owner == IntPtr.Zero) owner = PluginHost.MainWnd;
            if (owner != IntPtr.Zero)
            {
                new WindowInteropHelper(window).Owner = owner;
                window.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            }
            // Blocks until the user closes the window.
            window.ShowDialog();
        }
    }
}
