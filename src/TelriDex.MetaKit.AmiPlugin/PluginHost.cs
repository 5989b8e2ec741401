/*
 * Holds the plugin-wide state the entry points share: the data source created on first use, the
 * AmiBroker main window, the current database path and a background pump thread. Data-source
 * change events and RequestRefresh only raise a flag. About once a second the pump clears that
 * flag and sends AmiBroker a single refresh message. On every tenth pass it calls EnsureWatcher.
 * Init and OnDatabaseLoaded start the pump, and Release stops it and disposes the data source.
 */
using System;
using System.IO;
using System.Threading;
using TelriDex.MetaKit.AmiPlugin.Data;
using TelriDex.MetaKit.AmiPlugin.Diagnostics;
using TelriDex.MetaKit.AmiPlugin.Native;
using TelriDex.MetaKit.AmiPlugin.Realtime;
using TelriDex.MetaKit.Contracts.Integration;
using TelriDex.MetaKit.Contracts.Licensing;

namespace TelriDex.MetaKit.AmiPlugin
{
    /// <summary>
    /// Trạng thái chia sẻ của plugin: nguồn dữ liệu, cửa sổ chính AmiBroker, đường dẫn
    /// database hiện hành và luồng làm mới.
    /// </summary>
    internal static class PluginHost
    {
        private const uint RefreshMessage = 14024;
        private const uint SmtoAbortIfHung = 2;

        private static readonly object Sync = new object();
        private static readonly PluginStatusInfo StatusNotLoaded =
            new PluginStatusInfo(0, 0xD3, 0xD3, 0xD3, "FAIS",
                "TelriDex MetaKit: chua mo database");
        // Cache kết quả kiểm tra thư mục dữ liệu (xem DirectoryExists).
        private static DateTime _checkedDirUtc = DateTime.MinValue;
        private static string _checkedDir;
        private static bool _checkedDirExists;

        private static DataSource _dataSource;
        private static IntPtr _mainWnd = IntPtr.Zero;
        private static string _databasePath;
        private static volatile Thread _pump;
        private static volatile bool _pumpStop;
        /// <summary>
        /// Any change or request sets this to 1, and the pump swaps it back to 0. Several changes
        /// within one second therefore cause only one refresh message.
        /// </summary>
        private static int _refreshRequested;
        // Ticker cuối cùng AmiBroker hỏi GetRecentInfo ⇒ dùng cho menu
        // "Hỏi AI về mã đang xem".
        private static string _lastTicker;
        public static string LastTicker => _lastTicker;
        public static void NoteTicker(string ticker) { _lastTicker = ticker; }

        public static IntPtr MainWnd => _mainWnd;
        public static string DatabasePath => _databasePath;
        public static DataSource Current => _dataSource;

        public static void Init()
        {
            PluginLog.Info("Init — MetaKit "
                + typeof(PluginHost).Assembly.GetName().Version
                + " (" + (IntPtr.Size == 8 ? "x64" : "x86") + ")");

            StartPump();
        }

        public static void Release()
        {
            PluginLog.Info("Release");
            StopPump();
            RealtimeService.ShutdownDefault();
            lock (Sync)
            {
                _dataSource?.Dispose();
                _dataSource = null;
            }
        }

        /// <summary>
        /// Lấy (hoặc lần đầu khởi tạo) nguồn dữ liệu. <paramref name="databasePath"/> lấy
        /// từ thông báo DatabaseLoaded của AmiBroker.
        /// </summary>
        public static DataSource EnsureDataSource(string databasePath = null)
        {
            // This is the fast path without the lock. The null check is repeated under the lock so
            // two threads cannot both create a data source.
            var existing = _dataSource;
            if (existing != null) return existing;

            lock (Sync)
            {
                if (_dataSource == null)
                {
                    // The path argument wins over the stored path. After creation the instance is
                    // kept, and later paths are applied through its DatabasePath setter.
                    var ds = new DataSource(databasePath ?? _databasePath);
                    ds.DataSourceChanged += OnDataSourceChanged;
                    _dataSource = ds;
                }
                return _dataSource;
            }
        }

        public static void OnDatabaseLoaded(string databasePath, IntPtr mainWnd)
        {
            if (mainWnd != IntPtr.Zero)
                _mainWnd = mainWnd;
            _databasePath = databasePath;
            PluginLog.Info("DatabaseLoaded: " + (databasePath ?? "(không rõ)"));

            // Database đổi ⇒ catalog phải nạp lại; giữ nguyên instance nguồn dữ liệu.
            var existing = _dataSource;
            // The previous instance is captured before this call, so Reload runs only when an
            // instance already existed; a newly created one skips it.
            var ds = EnsureDataSource(databasePath);
            ds.DatabasePath = databasePath;
            if (existing != null)
                ds.Reload();
            // Restarts the pump if Release stopped it; it does nothing while the thread is
            // running.
            StartPump();
        }

        public static void OnDatabaseUnloaded()
        {
            PluginLog.Info("DatabaseUnloaded");
            var ds = _dataSource;
            if (ds != null)
            {
                // The instance is kept, with its path cleared and InvalidateAll called, so a later
                // OnDatabaseLoaded reuses it.
                ds.DatabasePath = null;
                ds.InvalidateAll();
            }
        }

        private static void OnDataSourceChanged(string ticker)
        {
            Interlocked.Exchange(ref _refreshRequested, 1);
        }

        public static void RequestRefresh()
        {
            Interlocked.Exchange(ref _refreshRequested, 1);
        }

        /// <summary>
        /// Luồng nền 1 Hz: báo AmiBroker làm mới khi nguồn dữ liệu đổi và định kỳ kiểm tra
        /// watcher của thư mục dữ liệu.
        /// </summary>
        private static void StartPump()
        {
            lock (Sync)
            {
                if (_pump != null) return;
                _pumpStop = false;
                var t = new Thread(PumpLoop) { IsBackground = true, Name = "MetaKit.RefreshPump" };
                _pump = t;
                t.Start();
            }
        }

        private static void StopPump()
        {
            Thread t;
            lock (Sync)
            {
                t = _pump;
                // Clearing _pump ends the old loop at its next check even if a new thread starts
                // first, because a loop runs only while it is the current _pump.
                _pump = null;
                _pumpStop = true;
            }
            if (t != null && t != Thread.CurrentThread)
                t.Join(TimeSpan.FromMilliseconds(200));
        }

        private static void PumpLoop()
        {
            int tick = 0;
            while (!_pumpStop && _pump == Thread.CurrentThread)
            {
                try
                {
                    if (Interlocked.Exchange(ref _refreshRequested, 0) == 1)
                        NotifyStreamingUpdate();
                    // With the one-second sleep, every tenth pass comes about every ten seconds.
                    if (++tick % 10 == 0)
                        _dataSource?.EnsureWatcher();
                }
                catch (Exception ex)
                {
                    // Errors are logged at most once every five minutes, and the loop keeps
                    // running.
                    PluginLog.WarnThrottled("pump", TimeSpan.FromMinutes(5), "Lỗi luồng làm mới", ex);
                }
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Báo AmiBroker làm mới bằng SendMessageTimeout (bỏ qua nếu cửa sổ treo).
        /// </summary>
        private static void NotifyStreamingUpdate()
        {
            var wnd = _mainWnd;
            if (wnd == IntPtr.Zero) return;
            // With the abort-if-hung flag and a 5000 ms timeout, the pump waits at most five
            // seconds; the result is ignored.
            NativeMethods.SendMessageTimeout(
                wnd,
                RefreshMessage,
                IntPtr.Zero,
                IntPtr.Zero,
                SmtoAbortIfHung,
                5000,
                out _);
        }

        public static PluginStatusInfo GetStatus()
        {
            var ds = _dataSource;
            if (ds == null)
                return StatusNotLoaded;

            // Checks run in order, and the first problem found is returned: no data directory set,
            // directory missing, then empty catalog. Only after all three pass is the ready status
            // built.
            var dir = ds.DataDir;
            if (string.IsNullOrEmpty(dir))
                return new PluginStatusInfo(0x10000000, 0xFF, 0xD7, 0x00, "FAIS",
                    "TelriDex MetaKit: chua cai dat thu muc du lieu. " +
                    "Mo ung dung TelriDex MetaKit de chon thu muc.");
            if (!DirectoryExists(dir))
                return new PluginStatusInfo(0x10000000, 0xFF, 0xD7, 0x00, "FAIS",
                    "TelriDex MetaKit: khong tim thay thu muc du lieu " + dir);

            if (ds.Catalog.Count == 0)
                return new PluginStatusInfo(0x10000000, 0xFF, 0xD7, 0x00, "FAIS",
                    "TelriDex MetaKit: chua co danh sach ma. Mo TelriDex MetaKit de tai du lieu, " +
                    "sau do Configure > Cap nhat danh sach ma.");

            // The license level and realtime state appear only in the ready text. With no realtime
            // service, the suffix is empty.
            var level = LicensePolicy.LevelName(ds.License.Version);

            var rt = RealtimeService.Current;
            string realtimeStatus;
            if (rt == null) realtimeStatus = string.Empty;
            else switch (rt.State)
            {
                case RealtimeState.Ok: realtimeStatus = ", realtime OK"; break;
                case RealtimeState.Unauthorized: realtimeStatus = ", realtime: can dang nhap lai trong TelriDex MetaKit"; break;
                case RealtimeState.Error: realtimeStatus = ", realtime: mat ket noi"; break;
                default: realtimeStatus = string.Empty; break;
            }

            return new PluginStatusInfo(
                0,
                0x90, 0xEE, 0x90, "FAIS",
                "Du lieu san sang - TelriDex MetaKit 6 (goi " + level + ", " +
                ds.Catalog.Count + " ma" + realtimeStatus + ")");
        }

        /// <summary>Cache 10 s kết quả Directory.Exists để GetStatus không phải chạm đĩa
        /// mỗi lần.</summary>
        private static bool DirectoryExists(string path)
        {
            var now = DateTime.UtcNow;
            // A cached result is reused for the same path, ignoring case, within 10 s. Checks at 0
            // s and 4 s touch the disk once, while a check at 12 s or for another path touches it
            // again. An exception counts as missing.
            if (string.Equals(_checkedDir, path, StringComparison.OrdinalIgnoreCase)
                && (now - _checkedDirUtc) < TimeSpan.FromSeconds(10))
                return _checkedDirExists;

            bool exists;
            try { exists = Directory.Exists(path); }
            catch { exists = false; }

            _checkedDir = path;
            _checkedDirExists = exists;
            _checkedDirUtc = now;
            return exists;
        }
    }
}
