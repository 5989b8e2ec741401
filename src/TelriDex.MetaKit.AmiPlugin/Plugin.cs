/*
 * Exposes the entry points AmiBroker calls and keeps failures from reaching it: calls that do real
 * work catch their exceptions, log them and return a fixed value. Lifecycle calls go to
 * PluginHost. Quote and recent-info requests read from the data source that PluginHost creates on
 * first use, and PluginStatusWriter formats the status. Notify opens the context menu and
 * Configure opens the configuration window. The static constructor installs the assembly resolver
 * before any entry point runs.
 */
using System;
using TelriDex.MetaKit.AmiPlugin.Configure;
using TelriDex.MetaKit.AmiPlugin.Data;
using TelriDex.MetaKit.AmiPlugin.Diagnostics;
using TelriDex.MetaKit.AmiPlugin.Integration;
using TelriDex.MetaKit.AmiPlugin.Native;
using TelriDex.MetaKit.AmiPlugin.Realtime;

namespace TelriDex.MetaKit.AmiPlugin
{
    /// <summary>
    /// Entry-point của data plugin AmiBroker: DLL .NET Framework 4.8 xuất các hàm theo
    /// virtual table của AmiBroker SDK.
    /// </summary>
    public static partial class Plugin
    {
        internal const int PluginVersion = 60000;
        internal const int MinAmiVersion = 5600000; // 5.60
        internal const string PluginName = "MetaKit® data Plug-in";
        internal const string VendorName = "TelriDex Media, JSC.";

        private const int PluginTypeData = 2;
        private const int PluginIdCode = 1179205966;
        /// <summary>
        /// Byte capacity of the Name and Vendor buffers, so each text is cut to 63 bytes plus a
        /// terminator.
        /// </summary>
        private const int InfoTextSize = 64;

        /// <summary>
        /// The reason is a bit mask, and one notification may set several bits; they are handled in
        /// the order loaded, unloaded, context menu.
        /// </summary>
        private const int ReasonDatabaseLoaded = 1;
        private const int ReasonDatabaseUnloaded = 2;
        private const int ReasonContextMenu = 8;

        private const uint MbOk = 0x0;
        private const uint MbIconWarning = 0x30;

        static Plugin()
        {
            try { AssemblyResolver.Install(); } catch { }
        }

        /// <summary>Thông tin plugin (tên, nhà cung cấp, phiên bản, ID code).</summary>
        public static unsafe int GetPluginInfo(PluginInfo* info)
        {
            try
            {
                if (info == null)
                    return 0;

                // The structure is filled in a local copy and written to the caller's memory in
                // one assignment, after every field is set.
                var p = new PluginInfo
                {
                    StructSize = sizeof(PluginInfo),
                    Type = PluginTypeData,
                    Version = PluginVersion,
                    IDCode = PluginIdCode,
                };
                AnsiText.Write(p.Name, InfoTextSize, PluginName);
                AnsiText.Write(p.Vendor, InfoTextSize, VendorName);
                p.Certificate = 0;
                p.MinAmiVersion = MinAmiVersion;

                *info = p;
                return 1;
            }
            catch (Exception ex)
            {
                PluginLog.Error("GetPluginInfo", ex);
                return 0;
            }
        }

        public static int Init()
        {
            try { PluginHost.Init(); }
            catch (Exception ex) { PluginLog.Error("Init", ex); }
            // Init and Release report success even when the host call failed; the failure is only
            // logged.
            return 1;
        }

        public static int Release()
        {
            try { PluginHost.Release(); }
            catch (Exception ex) { PluginLog.Error("Release", ex); }
            return 1;
        }

        /// <summary>Thông báo vòng đời — đọc trường theo kích thước struct mà caller khai báo.</summary>
        public static unsafe int Notify(PluginNotification* notification)
        {
            try
            {
                if (notification == null)
                    return 0;

                var size = notification->StructSize;
                var reason = notification->Reason;
                var mainWnd = notification->MainWnd;

                if ((reason & ReasonDatabaseLoaded) != 0)
                    PluginHost.OnDatabaseLoaded(AnsiText.FromPtr(notification->DatabasePath), mainWnd);

                if ((reason & ReasonDatabaseUnloaded) != 0)
                    PluginHost.OnDatabaseUnloaded();

                if ((reason & ReasonContextMenu) != 0)
                {
                    // When no symbol can be read from the notification, the ticker last seen by
                    // GetRecentInfo is used.
                    var ticker = ReadCurrentSymbol(notification, size)
                                 ?? PluginHost.LastTicker;
                    // If the notification gives a zero window, the menu uses the one stored when
                    // the database loaded.
                    StatusMenu.Show(mainWnd != IntPtr.Zero ? mainWnd : PluginHost.MainWnd,
                        ticker, PluginHost.DatabasePath);
                }

                return 1;
            }
            catch (Exception ex)
            {
                PluginLog.Error("Notify", ex);
                return 0;
            }
        }

        public static int SetTimeBase(int timeBase)
        {
            return 1;
        }

        public static unsafe int GetQuotesEx(IntPtr ticker, int periodicity, int lastValid, int size, Quotation* quotes, IntPtr context)
        {
            try
            {
                var symbol = AnsiText.FromPtr(ticker);
                // On bad input or no data, the call returns lastValid + 1, which is 100 for
                // lastValid 99, so the reported bar count stays unchanged.
                if (string.IsNullOrEmpty(symbol) || quotes == null || size <= 0)
                    return lastValid + 1;

                var source = PluginHost.EnsureDataSource();
                var rows = source.GetQuotes(symbol, periodicity, size);
                if (rows.Length == 0)
                    return lastValid + 1;

                // size là số nến tối đa AmiBroker cấp; chỉ ghi tối đa size phần tử.
                var n = Math.Min(rows.Length, size);
                // Rows are written from index zero, replacing what was there. For example, 1500
                // rows with size 1000 writes the first 1000 and returns 1000.
                for (int k = 0; k < n; k++)
                    quotes[k] = rows[k];
                return n;
            }
            catch (Exception ex)
            {
                // Repeated failures log at most one warning per minute.
                PluginLog.WarnThrottled("GetQuotesEx", TimeSpan.FromMinutes(1), "GetQuotesEx lỗi", ex);
                return lastValid + 1;
            }
        }

        /// <summary>Dữ liệu bổ sung — chưa hỗ trợ, luôn trả giá trị không xác định.</summary>
        public static AmiVar GetExtraData(IntPtr ticker, IntPtr name, int arraySize, int periodicity, IntPtr alloc)
        {
            return new AmiVar { Type = 0, Value = IntPtr.Zero };
        }

        public static int GetSymbolLimit()
        {
            return 10000;
        }

        public static int GetStatus(IntPtr status)
        {
            try
            {
                // PluginHost builds the status and PluginStatusWriter copies it to the caller's
                // memory; the call returns 0 only when either step throws.
                PluginStatusWriter.Write(status, PluginHost.GetStatus());
                return 1;
            }
            catch (Exception ex)
            {
                PluginLog.WarnThrottled("GetStatus", TimeSpan.FromMinutes(5), "GetStatus lỗi", ex);
                return 0;
            }
        }

        public static IntPtr GetRecentInfo(IntPtr ticker)
        {
            try
            {
                var symbol = AnsiText.FromPtr(ticker);
                if (string.IsNullOrEmpty(symbol))
                    return IntPtr.Zero;

                // The recorded ticker is what the context menu later offers as the symbol being
                // viewed.
                PluginHost.NoteTicker(symbol);

                // Đăng ký stream cho symbol này rồi trả snapshot cache.
                var svc = RealtimeService.Default;
                // The subscription is made before the cached snapshot is read. The result combines
                // that snapshot, the catalog entry from the data source and the current local
                // time.
                svc.Subscribe(symbol);
                var source = PluginHost.EnsureDataSource();
                return RecentInfoBuilder.Build(
                    symbol, svc.Get(symbol), source.SymbolInfo.Find(symbol), DateTime.Now);
            }
            catch (Exception ex)
            {
                PluginLog.WarnThrottled("GetRecentInfo", TimeSpan.FromMinutes(1), "GetRecentInfo lỗi", ex);
                return IntPtr.Zero;
            }
        }

        /// <summary>Cấu hình plugin ⇒ mở cửa sổ cấu hình.</summary>
        public static int Configure(IntPtr path, IntPtr infoSite)
        {
            try
            {
                ConfigureHost.Show(AnsiText.FromPtr(path), infoSite);
            }
            catch (Exception ex)
            {
                PluginLog.Error("Configure", ex);
                // The error is also shown in a message box owned by the stored AmiBroker window,
                // and the call still returns 1.
                NativeMethods.MessageBox(PluginHost.MainWnd,
                    "Không mở được cửa sổ cấu hình TelriDex MetaKit:\n" + ex.Message,
                    "TelriDex MetaKit", MbOk | MbIconWarning);
            }
            return 1;
        }
    }
}
