using System;
using System.IO;
using TelriDex.MetaKit.AmiPlugin.Diagnostics;
using TelriDex.MetaKit.AmiPlugin.Integration;
using TelriDex.MetaKit.AmiPlugin.Native;
using TelriDex.MetaKit.Contracts.Licensing;
using TelriDex.MetaKit.Contracts.Storage;

namespace TelriDex.MetaKit.AmiPlugin.Data
{
    /// <summary>
    /// Nguồn dữ liệu của plugin: thư mục dữ liệu mà ứng dụng TelriDex MetaKit ghi vào (registry
    /// <c>DataDir</c>), license, danh mục mã, thông tin doanh nghiệp và file .dat của từng mã.
    /// Theo dõi thư mục dữ liệu để báo AmiBroker làm mới khi ứng dụng ghi dữ liệu mới.
    /// </summary>
    internal sealed class DataSource : IDisposable
    {
        /// <summary>
        /// Periodicity is in seconds: 60 is one minute and 86400 is one day.
        /// </summary>
        private const int PeriodicityMinute = 60;
        private const int PeriodicityDaily = 86400;

        /// <summary>
        /// Guards replacement of the cached fields and of the watcher. Readers outside the lock
        /// copy a field into a local first.
        /// </summary>
        private readonly object _sync = new object();

        private string _dataDir;
        /// <summary>
        /// Stays at the free license until RefreshSettings has read the real one.
        /// </summary>
        private LicenseInfo _license = LicenseInfo.Free();
        private SymbolCatalog _catalog;
        private SymbolInfoCatalog _symbolInfo;
        private FileSystemWatcher _watcher;
        private string _watchedDir;
        private bool _disposed;

        public DataSource(string databasePath)
        {
            DatabasePath = databasePath;
            RefreshSettings();
        }

        /// <summary>Ticker có file dữ liệu vừa đổi (null khi danh mục mã đổi).</summary>
        public event Action<string> DataSourceChanged;

        public string DatabasePath { get; set; }

        public string DataDir => _dataDir;

        public LicenseInfo License => _license;

        public SymbolCatalog Catalog
        {
            // Loaded lazily on first access. A failed load returns SymbolCatalog.Empty, so this
            // getter never returns null.
            get
            {
                var catalog = _catalog;
                if (catalog != null) return catalog;
                LoadSymbolList();
                return _catalog ?? SymbolCatalog.Empty;
            }
        }

        public SymbolInfoCatalog SymbolInfo
        {
            get
            {
                var info = _symbolInfo;
                if (info != null) return info;
                LoadSymbolInfo();
                return _symbolInfo ?? SymbolInfoCatalog.Empty;
            }
        }

        /// <summary>Đọc lại thư mục dữ liệu và license từ registry.</summary>
        public void RefreshSettings()
        {
            string dir = null;
            try { dir = RegistrySettings.ReadDataDir(); }
            catch (Exception ex) { PluginLog.Warn("Không đọc được DataDir từ registry", ex); }

            // Read outside the lock; only the field assignment happens under it.
            var license = LicenseReader.Load();
            lock (_sync)
            {
                // Cached catalogs are dropped only when the directory changes (case-insensitive
                // compare). The same directory keeps its loaded data.
                if (!string.Equals(dir, _dataDir, StringComparison.OrdinalIgnoreCase))
                {
                    _dataDir = dir;
                    _catalog = null;
                    _symbolInfo = null;
                }
                _license = license;
            }
        }

        /// <summary>Nạp danh sách mã và loại mã; lỗi thì giữ danh mục đã nạp trước đó.</summary>
        public bool LoadSymbolList()
        {
            var dir = _dataDir;
            if (string.IsNullOrEmpty(dir)) return false;
            // The write time is read before the files. If a write lands during loading, a later
            // EnsureWatcher still sees a newer time and reloads.
            var written = MetadataLoader.LastWriteUtc(dir);
            var symbols = MetadataLoader.LoadSymbols(dir);
            var types = MetadataLoader.LoadTypes(dir);
            // On failure the previously loaded catalog is kept.
            if (symbols == null || types == null) return false;
            lock (_sync)
                _catalog = new SymbolCatalog(symbols.Items, types.Items, symbols.Source, written);
            PluginLog.Info("Đã nạp " + symbols.Items.Count + " mã (" + symbols.Source + "), " + types.Items.Count + " loại mã");
            return true;
        }

        public bool LoadSymbolInfo()
        {
            var dir = _dataDir;
            if (string.IsNullOrEmpty(dir)) return false;
            var info = MetadataLoader.LoadSymbolInfo(dir);
            if (info == null) return false;
            lock (_sync)
                _symbolInfo = new SymbolInfoCatalog(info.Items, info.Source);
            return true;
        }

        /// <summary>
        /// Nến của một mã theo chu kỳ cơ sở của database (tối đa <paramref name="size"/> nến gần nhất):
        /// ngày ⇒ EOD, phút ⇒ Minute, dưới một phút ⇒ Tick. Chỉ các loại mã mà license cho phép.
        /// </summary>
        public Quotation[] GetQuotes(string symbol, int periodicity, int size)
        {
            var dir = _dataDir;
            var item = string.IsNullOrEmpty(dir) ? null : Catalog.FindSymbol(symbol);
            // An unknown symbol, or a type the license does not allow, yields an empty array.
            if (item == null || !LicensePolicy.IsTypeAllowed(_license.Version, item.Type))
                return Array.Empty<Quotation>();

            // Example: 86400 gives EOD, 300 gives Minute, and 10 gives Tick.
            var kind = periodicity >= PeriodicityDaily ? DataKind.EOD
                : periodicity >= PeriodicityMinute ? DataKind.Minute
                : DataKind.Tick;
            var quotes = AmiDatReader.TryReadQuotes(DataPaths.DatFile(dir, kind, item.Type, item.Symbol), size);
            return QuoteConverter.Convert(quotes);
        }

        /// <summary>Đọc lại thiết lập, danh mục mã và thông tin doanh nghiệp.</summary>
        public void Reload()
        {
            RefreshSettings();
            LoadSymbolList();
            LoadSymbolInfo();
            EnsureWatcher();
        }

        /// <summary>Bỏ mọi thứ đã nạp; lần truy cập sau đọc lại từ đĩa.</summary>
        public void InvalidateAll()
        {
            lock (_sync)
            {
                _catalog = null;
                _symbolInfo = null;
            }
        }

        /// <summary>
        /// Theo dõi thư mục dữ liệu hiện hành (tạo lại khi thư mục đổi) và nạp lại danh mục khi file
        /// metadata mới hơn bản đã nạp.
        /// </summary>
        public void EnsureWatcher()
        {
            var dir = _dataDir;
            lock (_sync)
            {
                if (_disposed) return;
                // Rebuilt when the directory changed, or when no watcher exists for a non-null
                // directory.
                if (!string.Equals(dir, _watchedDir, StringComparison.OrdinalIgnoreCase) || (_watcher == null && dir != null))
                {
                    StopWatcher();
                    // With no existing directory, no watcher is created. A later call retries
                    // because _watcher stays null.
                    if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                    {
                        var watcher = new FileSystemWatcher(dir) { IncludeSubdirectories = true, NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size };
                        watcher.Changed += OnFileChanged;
                        watcher.Created += OnFileChanged;
                        watcher.Renamed += OnFileChanged;
                        // Watcher errors are logged at most once per 5 minutes.
                        watcher.Error += (s, e) => PluginLog.WarnThrottled("watcher", TimeSpan.FromMinutes(5), "Lỗi theo dõi thư mục dữ liệu", e.GetException());
                        watcher.EnableRaisingEvents = true;
                        _watcher = watcher;
                        _watchedDir = dir;
                    }
                }
            }

            var catalog = _catalog;
            // The reload runs outside the lock. The null event fires only if the reload succeeded.
            if (catalog != null && dir != null && MetadataLoader.LastWriteUtc(dir) > catalog.LoadedFromUtc && LoadSymbolList())
                DataSourceChanged?.Invoke(null);
        }

        /// <summary>
        /// Runs on the watcher's thread, so DataSourceChanged handlers are called from there too.
        /// </summary>
        private void OnFileChanged(object sender, FileSystemEventArgs e)
        {
            var ext = Path.GetExtension(e.FullPath);
            var dir = _dataDir;
            // Only .dat and .json files count; everything else is ignored.
            if (dir == null || !string.Equals(ext, ".dat", StringComparison.OrdinalIgnoreCase) && !string.Equals(ext, ".json", StringComparison.OrdinalIgnoreCase))
                return;

            // A change under the extra directory invalidates all cached data. A change under the
            // AmiBroker directory reports the ticker taken from the file name, for example "X.dat"
            // gives "X".
            if (e.FullPath.StartsWith(DataPaths.ExtraDir(dir), StringComparison.OrdinalIgnoreCase))
            {
                InvalidateAll();
                DataSourceChanged?.Invoke(null);
            }
            else if (e.FullPath.StartsWith(DataPaths.AmiBrokerDir(dir), StringComparison.OrdinalIgnoreCase))
                DataSourceChanged?.Invoke(Path.GetFileNameWithoutExtension(e.FullPath));
        }

        private void StopWatcher()
        {
            _watcher?.Dispose();
            _watcher = null;
            _watchedDir = null;
        }

        public void Dispose()
        {
            lock (_sync)
            {
                // Set under the lock so that a concurrent EnsureWatcher cannot create a new
                // watcher after disposal.
                _disposed = true;
                StopWatcher();
            }
        }
    }
}
