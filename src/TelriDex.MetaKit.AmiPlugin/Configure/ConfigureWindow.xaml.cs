/*
 * Shows the data folder, license level, symbol catalog counts and AmiBroker's current symbol
 * count, and lets the user push the whole symbol list into AmiBroker. Clicking Update reloads the
 * symbol list and symbol info, builds a SymbolListUpdater and keeps its lazy Run iterator in
 * _steps. Step then advances that iterator one batch per dispatcher callback at Background
 * priority, so the window can repaint between batches. The fields _steps, _summary, _infoMissing
 * and _running carry state from Update_Click through Step to Finish. Finish disposes the iterator
 * and reports the result, then closes the window on success.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using TelriDex.MetaKit.AmiPlugin.Data;
using TelriDex.MetaKit.AmiPlugin.Diagnostics;
using TelriDex.MetaKit.AmiPlugin.Integration;
using TelriDex.MetaKit.Contracts.Integration;
using TelriDex.MetaKit.Contracts.Licensing;

namespace TelriDex.MetaKit.AmiPlugin.Configure
{
    internal partial class ConfigureWindow : Window
    {
        // Chỉ dùng cho phần hiển thị của cửa sổ.
        private static readonly CultureInfo Vietnamese = CreateVietnameseCulture();

        private readonly DataSource _dataSource;
        private readonly IInfoSite _site;
        private readonly string _siteError;

        /// <summary>
        /// Holds the iterator from SymbolListUpdater.Run while a run is active. Each MoveNext
        /// writes up to one batch and yields the running processed count; it is null when idle.
        /// </summary>
        private IEnumerator<int> _steps;
        private SymbolListUpdater.Summary _summary;
        /// <summary>
        /// Set from the symbol info load result; only Finish reads it, to add a note to the log
        /// line and to the result message.
        /// </summary>
        private bool _infoMissing;
        /// <summary>
        /// True from SetBusy(true) until Finish. It blocks a second run, disables the Update button
        /// and cancels closing.
        /// </summary>
        private bool _running;

        /// <summary>
        /// site may be null, in which case siteError (or a default text) becomes the warning and
        /// updating stays disabled.
        /// </summary>
        public ConfigureWindow(DataSource dataSource, IInfoSite site, string siteError)
        {
            _dataSource = dataSource;
            _site = site;
            _siteError = siteError;
            InitializeComponent();

            SubtitleText.Text = "Plugin dữ liệu cho AmiBroker • phiên bản " + VersionText() + " • "
                              + (IntPtr.Size == 8 ? "64-bit" : "32-bit");

            Loaded += OnLoaded;
            Closing += OnClosing;
        }

        /// <summary>
        /// If looking up vi-VN throws, the invariant culture is used, so "N0" formatting still
        /// works with different separators.
        /// </summary>
        private static CultureInfo CreateVietnameseCulture()
        {
            try { return CultureInfo.GetCultureInfo("vi-VN"); }
            catch { return CultureInfo.InvariantCulture; }
        }

        private static string VersionText()
        {
            Version version = typeof(ConfigureWindow).Assembly.GetName().Version;
            return version == null ? "6" : version.Major + "." + version.Minor + "." + version.Build;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // A failed settings reload is only logged; RefreshInfo still runs with whatever
            // settings the data source already holds.
            try { _dataSource.RefreshSettings(); }
            catch (Exception ex) { PluginLog.Warn("Configure: không đọc lại được thiết lập", ex); }
            RefreshInfo();
        }

        // -------------------------------------------------------------- thông tin

        private void RefreshInfo()
        {
            string dataDir = _dataSource.DataDir;
            DataDirText.Text = string.IsNullOrEmpty(dataDir) ? "Chưa cài đặt" : dataDir;

            LicenseInfo license = _dataSource.License;
            string level = LicensePolicy.LevelName(license.Version);
            // DateTime.MaxValue means no expiry, so no date is shown; a version of zero or less
            // gets the index-only note instead.
            if (license.Version > 0 && license.ExpiredDate != DateTime.MaxValue)
                level += " — hết hạn " + license.ExpiredDate.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
            else if (license.Version <= 0)
                level += " — chỉ dữ liệu chỉ số";
            LicenseText.Text = level;

            SymbolCatalog catalog = _dataSource.Catalog;
            SymbolsText.Text = catalog.Count == 0
                ? "Chưa có"
                : catalog.Count.ToString("N0", Vietnamese) + " mã, " + catalog.Types.Count.ToString("N0", Vietnamese) + " loại mã";

            if (_site != null)
            {
                try { StockQtyText.Text = "Hiện có " + _site.GetStockQty().ToString("N0", Vietnamese) + " mã."; }
                catch (Exception ex)
                {
                    StockQtyText.Text = "Không xác định";
                    PluginLog.Warn("GetStockQty lỗi", ex);
                }
            }
            else StockQtyText.Text = "Không xác định";

            string warning = null;
            // Only the first matching warning is shown, in this order: no site, then no data
            // folder, then an empty catalog.
            if (_site == null) warning = _siteError ?? "AmiBroker không cho phép cập nhật danh sách mã từ cửa sổ này.";
            else if (string.IsNullOrEmpty(dataDir))
                warning = "Chưa cài đặt thư mục dữ liệu. Hãy mở ứng dụng TelriDex MetaKit, đăng nhập và chọn thư mục lưu dữ liệu, sau đó bấm “Cập nhật danh sách mã”.";
            else if (catalog.Count == 0)
                warning = "Chưa có danh sách mã trong thư mục dữ liệu. Hãy mở ứng dụng TelriDex MetaKit để tải dữ liệu trước.";

            ShowWarning(warning);
            // An empty catalog does not disable the button, because Update_Click reloads the list
            // before checking it.
            UpdateButton.IsEnabled = !_running && _site != null && !string.IsNullOrEmpty(dataDir);
        }

        private void ShowWarning(string text)
        {
            WarningText.Text = text ?? string.Empty;
            WarningPanel.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        }

        // -------------------------------------------------------------- cập nhật

        private void Update_Click(object sender, RoutedEventArgs e)
        {
            // Guards against a second click or a missing site even though the button state should
            // already prevent it.
            if (_running || _site == null) return;

            // Both loads run before the check. A failed info load does not abort the run; it is
            // only recorded in _infoMissing.
            bool loaded = _dataSource.LoadSymbolList();
            bool infoLoaded = _dataSource.LoadSymbolInfo();
            if (!loaded || _dataSource.Catalog.Count == 0)
            {
                RefreshInfo();
                MessageBox.Show(this,
                    "Không tải được danh sách mã. Bạn hãy thử lại sau.\n\n" +
                    "Hãy kiểm tra ứng dụng TelriDex MetaKit đã tải dữ liệu vào thư mục:\n" + (_dataSource.DataDir ?? "(chưa cài đặt)"),
                    "TelriDex MetaKit", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _infoMissing = !infoLoaded;
            // When no icbMap.txt is found, Source is null and every ICB code falls back to the
            // computed value.
            IcbCodes icb = IcbCodes.Load(IcbCodes.DefaultDirectories());
            if (icb.Source == null) PluginLog.Info("Configure: không có icbMap.txt, tự tính mã ICB");

            SymbolListUpdater updater = new SymbolListUpdater(_site, _dataSource.Catalog, _dataSource.SymbolInfo, icb);
            _summary = new SymbolListUpdater.Summary();
            // Run is lazy: nothing is written to AmiBroker until the first MoveNext in Step, and
            // it yields after every 50 symbols.
            _steps = updater.Run(_summary, 50).GetEnumerator();

            SetBusy(true);
            Progress.Value = 0;
            ProgressText.Text = "Đang cập nhật…";
            PluginLog.Info("Configure: bắt đầu cập nhật " + updater.CountSymbols() + " mã"
                         + " (DataDir=" + _dataSource.DataDir + ", icbMap=" + (icb.Source ?? "tự tính") + ")");

            // Để cửa sổ kịp vẽ rồi mới chạy từng lô.
            Dispatcher.BeginInvoke(new Action(Step), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void Step()
        {
            IEnumerator<int> steps = _steps;
            SymbolListUpdater.Summary summary = _summary;
            // A Step still queued after Finish cleared _steps simply returns.
            if (steps == null || summary == null) return;

            try
            {
                if (steps.MoveNext())
                {
                    // Math.Max avoids dividing by zero when Total is 0, and Math.Min keeps the bar
                    // at or below full. For example, 150 done of 1,200 gives 0.125.
                    int total = Math.Max(1, summary.Total);
                    Progress.Value = Math.Min(1d, (double)steps.Current / total);
                    ProgressText.Text = "Đang cập nhật " + steps.Current.ToString("N0", Vietnamese)
                                      + " / " + summary.Total.ToString("N0", Vietnamese) + " mã…";
                    // Each batch re-queues the next one instead of looping, so input and rendering
                    // are handled between batches.
                    Dispatcher.BeginInvoke(new Action(Step), System.Windows.Threading.DispatcherPriority.Background);
                }
                else Finish(summary, null);
            }
            catch (Exception ex) { Finish(summary, ex); }
        }

        private void Finish(SymbolListUpdater.Summary summary, Exception error)
        {
            // Disposing runs any pending cleanup in the iterator, and clearing the field stops any
            // Step that is still queued.
            _steps?.Dispose();
            _steps = null;
            // Clearing _running here is required, because OnClosing would otherwise cancel the
            // Close() call at the end.
            SetBusy(false);

            if (error != null)
            {
                PluginLog.Error("Configure: cập nhật danh sách mã thất bại", error);
                ProgressText.Text = "Có lỗi xảy ra.";
                MessageBox.Show(this, "Cập nhật danh sách mã bị lỗi:\n" + error.Message,
                    "TelriDex MetaKit", MessageBoxButton.OK, MessageBoxImage.Error);
                // After a failure, the window stays open with refreshed info so the user can
                // retry.
                RefreshInfo();
                return;
            }

            PluginLog.Info(string.Format(CultureInfo.InvariantCulture,
                "Configure: xong {0} mã, {1} nhóm, {2} sàn, {3} ngành cấp 1, {4} ngành cấp 3, lỗi {5}, AmiBroker có {6} mã{7}",
                summary.Processed, summary.Groups, summary.Markets, summary.Sectors, summary.Industries, summary.Errors,
                summary.StockQty, _infoMissing ? " (không có symbolInfo)" : string.Empty));

            Progress.Value = 1;
            StockQtyText.Text = "Hiện có " + summary.StockQty.ToString("N0", Vietnamese) + " mã.";
            ProgressText.Text = "Hoàn tất.";

            string message = "Đã cập nhật xong danh sách mã (" + summary.StockQty.ToString("N0", Vietnamese) + " mã).";
            if (summary.Errors > 0)
                message += "\n\n" + summary.Errors.ToString("N0", Vietnamese) + " mã không cập nhật được"
                         + (summary.FirstError != null ? " (ví dụ " + summary.FirstError + ")" : string.Empty)
                         + ". Chi tiết trong " + PluginLog.LogFile;
            if (_infoMissing)
                message += "\n\nChưa có thông tin doanh nghiệp (symbolInfo) nên các chỉ tiêu cơ bản chưa được ghi.";

            MessageBoxResult dismissed = MessageBox.Show(this, message, "TelriDex MetaKit", MessageBoxButton.OK, MessageBoxImage.Information);
            PluginLog.Info("Configure: đóng thông báo kết quả (" + dismissed + ")");
            Close();
        }

        private void SetBusy(bool busy)
        {
            _running = busy;
            UpdateButton.IsEnabled = !busy && _site != null && !string.IsNullOrEmpty(_dataSource.DataDir);
            CloseButton.IsEnabled = !busy;
            OpenAppButton.IsEnabled = !busy;
            // The progress panel stays visible after the run so the final status text remains
            // readable.
            ProgressPanel.Visibility = Visibility.Visible;
            Cursor = busy ? System.Windows.Input.Cursors.Wait : null;
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            // This also cancels closing from the title bar or the system menu during a run.
            if (_running) e.Cancel = true;
        }

        private void Close_Click(object sender, RoutedEventArgs e) { Close(); }

        private void OpenApp_Click(object sender, RoutedEventArgs e)
        {
            // Asks the companion app to come forward, passing the current database path.
            AppLauncher.Dispatch(new AppPipeMessage
            {
                Command = AppPipe.Activate,
                Source = AppLauncher.SourceName,
                Path = _dataSource.DatabasePath,
            });
        }
    }
}
