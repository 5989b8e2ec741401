/*
 * Calls the plugin's exported entry points one after another, as a host would, and prints what
 * each returns. An optional data-folder argument is written to the current user's registry before
 * any plugin call. Unmanaged ANSI strings for the database path and ticker are allocated before
 * Notify and freed in the finally block after Release, so Release still runs if a call throws.
 * Text turns the plugin's fixed byte buffers into strings, and Date unpacks a bar's 64-bit
 * timestamp.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;
using TelriDex.MetaKit.AmiPlugin;
using TelriDex.MetaKit.AmiPlugin.Native;
using TelriDex.MetaKit.Contracts.Integration;

namespace AmiBrokerHost
{
    /// <summary>
    /// Does AmiBroker's part for the data plugin MetaKit.dll and no more: GetPluginInfo, Init,
    /// Notify(database loaded), GetQuotesEx, GetRecentInfo, GetStatus, Release; prints what comes back.
    /// Usage: AmiBrokerHost SYMBOL [DATADIR] [PERIODICITY: 86400 daily, 60 minute, 0 tick]
    /// </summary>
    internal static class Program
    {
        private const int ReasonDatabaseLoaded = 1;

        private static unsafe int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("Usage: AmiBrokerHost SYMBOL [DATADIR] [PERIODICITY]");
                return 2;
            }
            string symbol = args[0];
            // Periodicity defaults to 86400 (daily). A non-numeric third argument makes int.Parse
            // throw before any plugin call.
            int periodicity = args.Length > 2 ? int.Parse(args[2]) : 86400;
            if (args.Length > 1)
            {
                // As the app does when the user picks the data folder.
                using (var key = Registry.CurrentUser.CreateSubKey(MetaKitRegistry.KeyPath))
                    key.SetValue(MetaKitRegistry.DataDir, args[1]);
            }

            var info = new PluginInfo();
            Plugin.GetPluginInfo(&info);
            Console.WriteLine("GetPluginInfo: {0} / {1}, version {2}, type {3}, ID {4}, min AmiBroker {5}",
                Text(info.Name, 64), Text(info.Vendor, 64), info.Version, info.Type, info.IDCode, info.MinAmiVersion);
            Console.WriteLine("Init: " + Plugin.Init());

            // The current directory is passed as the database path. Both strings stay allocated
            // until the finally block, so the plugin can read them during every call.
            IntPtr database = Marshal.StringToHGlobalAnsi(Environment.CurrentDirectory);
            IntPtr ticker = Marshal.StringToHGlobalAnsi(symbol);
            try
            {
                // StructSize carries the managed struct's size, so the plugin sees the size of the
                // layout it was given.
                var notification = new PluginNotification
                {
                    StructSize = sizeof(PluginNotification),
                    Reason = ReasonDatabaseLoaded,
                    DatabasePath = database,
                };
                Console.WriteLine("Notify(DatabaseLoaded): " + Plugin.Notify(&notification));

                // The array caps the result at 1000 bars, and its length is passed as the limit.
                // Fixed pins the array so the plugin writes straight into it.
                var quotes = new Quotation[1000];
                int count;
                fixed (Quotation* q = quotes)
                    count = Plugin.GetQuotesEx(ticker, periodicity, -1, quotes.Length, q, IntPtr.Zero);
                Console.WriteLine("GetQuotesEx({0}, {1}): {2} bars", symbol, periodicity, count);
                // Only the last ten bars are printed. With 1000 bars, i runs 990..999; with 3
                // bars, 0..2. A zero or negative count prints nothing.
                for (int i = Math.Max(0, count - 10); i < count; i++)
                {
                    Quotation b = quotes[i];
                    Console.WriteLine("  {0}  O={1} H={2} L={3} C={4} V={5}", Date(b.DateTime), b.Open, b.High, b.Low, b.Price, b.Volume);
                }

                // AmiBroker asks again and again; the first call subscribes the symbol.
                RecentInfo* ri = (RecentInfo*)Plugin.GetRecentInfo(ticker);
                // The first pointer is overwritten. The pause gives the plugin time after
                // subscribing before it is asked again.
                Thread.Sleep(2000);
                ri = (RecentInfo*)Plugin.GetRecentInfo(ticker);
                // A null pointer means the plugin returned no recent info for the ticker.
                if (ri == null) Console.WriteLine("GetRecentInfo: none");
                else
                    Console.WriteLine("GetRecentInfo: last {0}, open {1}, high {2}, low {3}, prev {4}, change {5}, bid {6}x{7}, ask {8}x{9}, total vol {10}, EPS {11}, 52w {12}-{13}, updated {14} {15:D6}",
                        ri->Last, ri->Open, ri->High, ri->Low, ri->Prev, ri->Change, ri->Bid, ri->BidSize, ri->Ask, ri->AskSize,
                        ri->TotalVol, ri->EPS, ri->Low52Week, ri->High52Week, ri->DateUpdated, ri->TimeUpdated);

                var status = new PluginStatus { StructSize = sizeof(PluginStatus) };
                Plugin.GetStatus((IntPtr)(&status));
                Console.WriteLine("GetStatus: code 0x{0:X8}, colour 0x{1:X6}, {2}: {3}",
                    status.StatusCode, status.StatusColor, Text(status.ShortMessage, 32), Text(status.LongMessage, 256));
            }
            finally
            {
                // Release is printed before the strings it may have used are freed.
                Console.WriteLine("Release: " + Plugin.Release());
                Marshal.FreeHGlobal(database);
                Marshal.FreeHGlobal(ticker);
            }
            return 0;
        }

        /// <summary>
        /// Counts bytes up to the first zero but never past capacity, so an unterminated buffer is
        /// cut at capacity.
        /// </summary>
        private static unsafe string Text(byte* buffer, int capacity)
        {
            int n = 0;
            while (n < capacity && buffer[n] != 0) n++;
            return new string((sbyte*)buffer, 0, n);
        }

        /// <summary>The packed 64-bit date of AmiBroker's Quotation.</summary>
        private static string Date(ulong d)
        {
            // Fields are taken from the top bits down: year from bit 52, month 4 bits at 48, day 5
            // at 43, hour 5 at 38, minute 6 at 32, second 6 at 26. The low 26 bits are ignored.
            return string.Format("{0:D4}-{1:D2}-{2:D2} {3:D2}:{4:D2}:{5:D2}",
                d >> 52, (d >> 48) & 0xF, (d >> 43) & 0x1F, (d >> 38) & 0x1F, (d >> 32) & 0x3F, (d >> 26) & 0x3F);
        }
    }
}
