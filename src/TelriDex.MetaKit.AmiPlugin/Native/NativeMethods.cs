/*
 * Declares the user32 calls the plugin makes: message boxes, window messages sent with a timeout
 * or posted, window checks, and a popup menu shown at the cursor position. A menu handle from
 * CreatePopupMenu is filled with AppendMenu, shown with TrackPopupMenuEx and released with
 * DestroyMenu. Only MessageBox and AppendMenu take strings, and CharSet.Unicode binds them to the
 * UTF-16 variants.
 */
using System;
using System.Runtime.InteropServices;

namespace TelriDex.MetaKit.AmiPlugin.Native
{
    /// <summary>Các hàm user32 mà plugin gọi.</summary>
    internal static class NativeMethods
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct POINT
        {
            public int X;
            public int Y;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int MessageBox(IntPtr hWnd, string text, string caption, uint type);

        /// <summary>
        /// SetLastError keeps the Win32 error code, so Marshal.GetLastWin32Error can read it after
        /// a zero return.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr SendMessageTimeout(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam,
            uint flags, uint timeout, out IntPtr result);

        /// <summary>
        /// Win32 BOOL is a 4-byte int, so it is marshalled explicitly to a .NET bool.
        /// </summary>
        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern IntPtr GetActiveWindow();

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool IsWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern IntPtr CreatePopupMenu();

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool AppendMenu(IntPtr hMenu, uint flags, UIntPtr idNewItem, string newItem);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool DestroyMenu(IntPtr hMenu);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetCursorPos(out POINT point);

        /// <summary>
        /// Returns int rather than bool because, with the TPM_RETURNCMD flag, it yields the chosen
        /// item id, or 0 if nothing was picked.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern int TrackPopupMenuEx(IntPtr hMenu, uint flags, int x, int y, IntPtr hWnd, IntPtr tpm);
    }
}
