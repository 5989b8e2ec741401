/*
 * Shows a native popup menu at the cursor, waits for the user's pick and turns it into an
 * AppPipeMessage handed to AppLauncher. Show owns the menu handle and destroys it on every path.
 * It then maps the returned command id through ToMessage. A dismissed menu maps to null, so
 * nothing is sent.
 */
using System;
using TelriDex.MetaKit.AmiPlugin.Diagnostics;
using TelriDex.MetaKit.AmiPlugin.Native;
using TelriDex.MetaKit.Contracts.Integration;

namespace TelriDex.MetaKit.AmiPlugin.Integration
{
    /// <summary>
    /// Menu popup hiện trong AmiBroker; lệnh được chọn chuyển sang ứng dụng MetaKit.
    /// </summary>
    internal static class StatusMenu
    {
        /// <summary>
        /// Ids start at one because the popup returns zero when nothing is picked, and ToMessage
        /// treats zero as no command.
        /// </summary>
        private const int CmdActivate = 1;
        private const int CmdOpenAiStudio = 2;
        private const int CmdAskAboutSymbol = 3;
        private const int CmdOpenDataCenter = 4;

        private const uint MfString = 0x0;
        private const uint MfSeparator = 0x800;
        // TPM_RETURNCMD | TPM_NONOTIFY | TPM_BOTTOMALIGN | TPM_RIGHTBUTTON
        private const uint TrackFlags = 0x1A2;
        private const uint WmNull = 0x0;

        public static void Show(IntPtr owner, string currentSymbol, string databasePath)
        {
            // A handle that no longer names a live window is rejected as well as a zero one.
            if (owner == IntPtr.Zero || !NativeMethods.IsWindow(owner))
            {
                PluginLog.Warn("Không hiện được menu: chưa biết cửa sổ chính AmiBroker", null);
                return;
            }

            var menu = NativeMethods.CreatePopupMenu();
            if (menu == IntPtr.Zero)
                return;

            int cmd;
            AppPipeMessage message;
            try
            {
                // With symbol "ABC", the label ends in "(ABC)"; with no symbol it stays generic.
                var askLabel = string.IsNullOrEmpty(currentSymbol)
                    ? "Hỏi AI về mã đang xem"
                    : "Hỏi AI về mã đang xem (" + currentSymbol + ")";
                NativeMethods.AppendMenu(menu, MfString, UIntPtr.Zero + CmdActivate, "Mở TelriDex MetaKit");
                NativeMethods.AppendMenu(menu, MfString, UIntPtr.Zero + CmdOpenAiStudio, "Mở Quant AI Studio");
                NativeMethods.AppendMenu(menu, MfString, UIntPtr.Zero + CmdAskAboutSymbol, askLabel);
                NativeMethods.AppendMenu(menu, MfSeparator, UIntPtr.Zero, null);
                NativeMethods.AppendMenu(menu, MfString, UIntPtr.Zero + CmdOpenDataCenter, "Xem trạng thái dữ liệu");

                // If the cursor position cannot be read, the finally block still destroys the menu
                // and nothing is dispatched.
                if (!NativeMethods.GetCursorPos(out var point))
                    return;

                // Because of the return-command flag, this gives the chosen item id, or zero when
                // the menu is dismissed.
                cmd = NativeMethods.TrackPopupMenuEx(
                    menu,
                    TrackFlags,
                    point.X,
                    point.Y,
                    owner,
                    IntPtr.Zero);
                // Posting an empty message to the owner after tracking lets its message loop run
                // once the menu has closed.
                NativeMethods.PostMessage(owner, WmNull, IntPtr.Zero, IntPtr.Zero);
            }
            finally
            {
                NativeMethods.DestroyMenu(menu);
            }

            // Dispatch sau khi menu đã đóng.
            message = ToMessage(cmd, currentSymbol, databasePath);
            if (message != null)
                AppLauncher.Dispatch(message);
        }

        /// <summary>Lệnh menu → thông điệp pipe (null nếu menu đóng không chọn gì).</summary>
        internal static AppPipeMessage ToMessage(int command, string currentSymbol, string databasePath)
        {
            string c;
            switch (command)
            {
                case CmdActivate: c = AppPipe.Activate; break;
                case CmdOpenAiStudio: c = AppPipe.OpenAiStudio; break;
                case CmdAskAboutSymbol: c = AppPipe.AskAboutSymbol; break;
                case CmdOpenDataCenter: c = AppPipe.OpenDataCenter; break;
                default: return null;
            }

            // Only the ask command carries a symbol; command 1 with symbol "ABC" gives a null
            // Symbol. An empty database path is sent as null.
            return new AppPipeMessage
            {
                Command = c,
                Symbol = command == CmdAskAboutSymbol && !string.IsNullOrEmpty(currentSymbol) ? currentSymbol : null,
                Path = string.IsNullOrEmpty(databasePath) ? null : databasePath,
                Source = AppLauncher.SourceName,
            };
        }
    }
}
