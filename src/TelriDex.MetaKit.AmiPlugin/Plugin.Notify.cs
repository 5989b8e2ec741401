using System;
using TelriDex.MetaKit.AmiPlugin.Native;

namespace TelriDex.MetaKit.AmiPlugin
{
    public static partial class Plugin
    {
        /// <summary>
        /// Ticker đang xem từ pCurrentSINew — chỉ khi struct mà caller khai báo đủ lớn để có trường
        /// này (API 2.1, AmiBroker 5.30.1 trở lên); không có thì null.
        /// </summary>
        private static unsafe string ReadCurrentSymbol(PluginNotification* notification, int size)
        {
            // The size check must run first. Thanks to short-circuit evaluation, CurrentSINew is
            // never read past the end of a smaller caller struct.
            if (size < sizeof(PluginNotification) || notification->CurrentSINew == IntPtr.Zero)
                return null;
            var symbol = AnsiText.Read(((StockInfo*)notification->CurrentSINew)->ShortName, 48);
            // An empty ShortName is reported as null, the same as no symbol.
            return string.IsNullOrEmpty(symbol) ? null : symbol;
        }
    }
}
