/*
 * Runs the market-data update pipeline: server downloads and realtime quote events become
 * per-type, per-kind batches in one shared write queue, and several writer loops drain that queue
 * into AmiBroker files and, when enabled, MetaStock. StartAsync checks login and the data folder,
 * loads cached catalog and state, then starts the background loops on one cancellation token;
 * StopAsync cancels them, waits, saves state and clears the queue. A single coordinator downloads
 * EOD, Tick and Minute data in turn. Writers skip any item whose download key is still downloading
 * or waiting. GetStatus copies the fields guarded by _statusLock into a view for the UI.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using TelriDex.MetaKit.Contracts;
using TelriDex.MetaKit.Contracts.Storage;
using TelriDex.MetaKit.Core.Auth;
using TelriDex.MetaKit.Core.Common;
using TelriDex.MetaKit.Core.Integration;
using TelriDex.MetaKit.Core.Settings;
using TelriDex.MetaKit.Data.Api;
using TelriDex.MetaKit.Data.Indices;
using TelriDex.MetaKit.Data.Realtime;
using TelriDex.MetaKit.Data.Storage;
using Microsoft.Extensions.Logging;

namespace TelriDex.MetaKit.Data.Engine;

/// <summary>
/// Engine tải/cập nhật dữ liệu.
/// Hàng đợi → nhiều luồng ghi → state.json; DataStatus là view-model cho UI.
/// </summary>
public sealed class DataEngine : IAsyncDisposable
{
    /// <summary>
    /// Number of writer loops started. It also caps how many writers one downloaded or adjusted
    /// batch wakes at once.
    /// </summary>
    private const int WriterCount = 5;
    /// <summary>
    /// Pause before each adjusted-data check. The loop waits before its first check, so the
    /// earliest check comes one full interval after start.
    /// </summary>
    internal static TimeSpan AdjustedInterval { get; set; } = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Period for refreshing the symbol list and symbol info from the server.
    /// </summary>
    private static readonly TimeSpan ServerDataInterval = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Period for the non-forced state save. The save is skipped while a full reload is resetting
    /// state.
    /// </summary>
    private static readonly TimeSpan SaveInterval = TimeSpan.FromSeconds(10);

    private readonly IMarketDataClient _api;
    private readonly RealtimeClient _realtime;
    private readonly SymbolCatalog _catalog;
    private readonly SyncStateStore _state;
    private readonly AmiDataStore _ami;
    private readonly MetaStockSink _metaStock;
    private readonly CustomIndexService _indices;
    private readonly SettingsStore _settings;
    private readonly AuthService _auth;
    private readonly RegistryStore _registry;
    private readonly INotifier _notifier;
    private readonly ILogger<DataEngine> _log;

    /// <summary>
    /// Queue shared by every producer and writer, built with the catalog's symbol lookup.
    /// </summary>
    private readonly WriteQueue _queue;
    /// <summary>
    /// Session guard built from the API connection call and the realtime client. StartAsync runs it
    /// so it can raise SessionKicked.
    /// </summary>
    private readonly SessionGuard _sessionGuard;
    /// <summary>
    /// Realtime handlers write here and only MergeLoopAsync reads, which is why SingleReader is
    /// set. Being unbounded, TryWrite from an event handler does not fail for lack of room.
    /// </summary>
    private readonly Channel<QuoteBatch> _incoming = Channel.CreateUnbounded<QuoteBatch>(
        new UnboundedChannelOptions { SingleReader = true });
    /// <summary>
    /// Serializes StartAsync and StopAsync so a restart cannot run alongside a start or stop.
    /// </summary>
    private readonly SemaphoreSlim _lifecycle = new(1, 1);
    /// <summary>
    /// Counts wake-ups for the writer loops. Writers also time out after 500 ms and poll the queue
    /// again, so a missing release only delays a write.
    /// </summary>
    private readonly SemaphoreSlim _itemsSignal = new(0, int.MaxValue);
    /// <summary>
    /// Wakes the download coordinator. Extra releases are drained there, so several requests
    /// collapse into one download pass.
    /// </summary>
    private readonly SemaphoreSlim _downloadSignal = new(0, int.MaxValue);
    private readonly object _statusLock = new();

    // Trạng thái (guard bằng _statusLock)
    private string _engineState = "stopped";
    /// <summary>
    /// Text shown with _engineState. SetEngineState clears it when no message is passed.
    /// </summary>
    private string? _engineMessage;
    /// <summary>
    /// Download key currently being fetched, or null. Writers hold back queued items with this key.
    /// </summary>
    private string? _downloading;
    /// <summary>
    /// Download keys still pending in the current pass. Writers also hold back items with these
    /// keys. A key stays here after a failed download.
    /// </summary>
    private readonly List<string> _waiting = [];
    /// <summary>
    /// Set when a full pass starts. Status shows it as in progress only while work is still
    /// pending.
    /// </summary>
    private bool _initialSync;
    /// <summary>
    /// Symbol most recently started by any writer. A writer clears it only if no other writer has
    /// replaced it since.
    /// </summary>
    private string? _updatingSymbol;
    private DateTime? _lastWriteAt;
    private DateTime? _lastAdjustedCheck;
    /// <summary>
    /// One timestamp per finished write. GetStatus drops entries older than a minute to report
    /// writes in the last minute.
    /// </summary>
    private readonly ConcurrentQueue<DateTime> _writeTimes = new();
    /// <summary>
    /// Error list kept newest first and capped at 50 entries. It is locked on itself, not on
    /// _statusLock.
    /// </summary>
    private readonly LinkedList<DataErrorView> _errors = new();

    /// <summary>
    /// Raised during ReloadAll so realtime handlers drop batches and the periodic save skips a
    /// state that is only half reset.
    /// </summary>
    private volatile bool _preventRealtime;
    /// <summary>
    /// Null means nothing may be written. Each writer reads it once per pass so one item goes into
    /// a single folder.
    /// </summary>
    private volatile string? _dataDir;
    private AppSettings _current;
    /// <summary>
    /// Non-null exactly while the engine runs. IsRunning and most public actions check it.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Realtime handlers are attached once for the engine's life and never detached, so each
    /// handler checks _cts itself.
    /// </summary>
    private bool _handlersAttached;
    private bool _notifiedNotReady;
    /// <summary>
    /// Flag set through Interlocked. A value of 1 asks the coordinator to abandon its current pass
    /// and start a new one.
    /// </summary>
    private int _downloadRestartRequested;
    private readonly Dictionary<string, long> _processingAdjusted = new(); // loại → ngày điều chỉnh đang xử lý
    /// <summary>
    /// Tasks of all background loops started by StartAsync. StopAsync awaits them and then clears
    /// the list.
    /// </summary>
    private readonly List<Task> _loops = [];

    public DataEngine(
        IMarketDataClient api, RealtimeClient realtime, SymbolCatalog catalog, SyncStateStore state,
        AmiDataStore ami, MetaStockSink metaStock, CustomIndexService indices, SettingsStore settings,
        AuthService auth, RegistryStore registry, INotifier notifier, ILogger<DataEngine> log)
    {
        _api = api;
        _realtime = realtime;
        _catalog = catalog;
        _state = state;
        _ami = ami;
        _metaStock = metaStock;
        _indices = indices;
        _settings = settings;
        _auth = auth;
        _registry = registry;
        _notifier = notifier;
        _log = log;
        _current = settings.Current;
        _queue = new WriteQueue(catalog.GetSymbol);
        // The guard gets the API connection call as a delegate and the system clock.
        _sessionGuard = new SessionGuard(api.GetConnectionAsync, realtime, TimeProvider.System, log);

        // Subscribed once in the constructor, so AmiBroker write failures reach the error list
        // across every restart.
        _ami.WriteFailed += (path, ex) => AddError("ghi", $"{Path.GetFileName(path)}: {ex.Message}");
    }

    public bool IsRunning => _cts is not null;
    public string? DataDir => _dataDir;

    /// <summary>Phiên bị buộc thoát (đăng nhập máy khác) — engine Web host nối để dừng tải.</summary>
    public event Action<string>? SessionKicked;

    // ---------------------------------------------------------------- Lifecycle

    /// <remarks>
    /// Lifecycle xong, KHÔNG chờ sync ban đầu (có thể cả giờ). /Status expose tiến độ.
    /// </remarks>
    public async Task StartAsync()
    {
        // Start and stop never overlap. The finally block releases the semaphore on every return
        // path.
        await _lifecycle.WaitAsync();
        try
        {
            // Already running: a repeated start does nothing.
            if (_cts is not null) return;
            _current = _settings.Current;
            var dataDir = _current.DataDir;

            // Early returns leave _cts null. StopAsync therefore treats these states as "not
            // running" and can reset them to "stopped".
            if (!_auth.IsLoggedIn)
            {
                SetEngineState("needsLogin", "Cần đăng nhập để cập nhật dữ liệu.");
                return;
            }
            if (string.IsNullOrWhiteSpace(dataDir) || !DataPaths.IsValidDataDir(dataDir, out _))
            {
                SetEngineState("needsDataDir", "Chưa thiết lập thư mục lưu dữ liệu.");
                return;
            }

            // The catalog cache and custom indices load before the mode check, so AI-only mode can
            // still serve the cached catalog.
            Directory.CreateDirectory(dataDir);
            _catalog.LoadCache(dataDir);
            _indices.Load(dataDir);
            _catalog.SetCustomIndices(_indices.List());

            // AI-only mode sets _dataDir but starts no loops and no _cts, so nothing is written.
            if (_current.Mode == "aiOnly")
            {
                // Chế độ chỉ AI: không ghi gì.
                // Giữ _dataDir để /Symbols phục vụ danh mục đã cache.
                _dataDir = dataDir;
                SetEngineState("aiOnly",
                    "Chế độ chỉ AI: MetaKit 6 không ghi dữ liệu (MetaKit 5 đang đảm nhận).");
                return;
            }

            SetEngineState("starting", "Đang khởi động…");

            _dataDir = dataDir;
            _registry.SetDataDir(dataDir);
            _state.Load(dataDir);

            // From this point IsRunning is true and realtime handlers start accepting events.
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            AttachRealtimeHandlers();

            // The merge loop, the writers and the other loops all share ct, so one Cancel in
            // StopAsync ends them all.
            _loops.Add(Task.Run(() => MergeLoopAsync(ct), ct));
            for (var i = 0; i < WriterCount; i++)
            {
                var id = i;
                _loops.Add(Task.Run(() => WriterLoopAsync(id, ct), ct));
            }

            _loops.Add(Task.Run(() => DownloadCoordinatorAsync(ct), ct));
            _loops.Add(Task.Run(() => AdjustedLoopAsync(ct), ct));
            _loops.Add(Task.Run(() => ServerDataLoopAsync(ct), ct));
            _loops.Add(Task.Run(() => SaveLoopAsync(ct), ct));
            _loops.Add(Task.Run(() => _sessionGuard.RunAsync(
                message => SessionKicked?.Invoke(message), ct), ct));
            // MetaStock starts only when enabled. Writers also check its IsReady before each
            // MetaStock write.
            if (_current.UpdateMetaStock) await _metaStock.StartAsync(DataPaths.MetaStockDir(dataDir), ct);

            // Danh mục: await; coordinator tự thử lại mỗi 5s nếu chưa ready.
            // RequestFullDownload chỉ enqueue → không block.
            await UpdateSymbolListAsync(ct);
            // This runs after the catalog fetch so the waiting list can be built from the enabled
            // types. It does not await the downloads.
            RequestFullDownload();
            // Connection runs fire-and-forget. Its events later flow through the attached
            // handlers.
            _ = _realtime.ConnectAsync();
            // UpdateSymbolListAsync may have set needsLogin on an unauthorized reply. That state
            // is kept rather than replaced by "running".
            if (_engineState != "needsLogin") SetEngineState("running");

            _log.LogInformation("Data engine đã chạy với thư mục {Dir}", dataDir);
        }
        catch (Exception ex)
        {
            // Any startup failure is logged and shown as an "error" state rather than thrown to
            // the caller.
            _log.LogError(ex, "Không khởi động được data engine");
            SetEngineState("error", ex.Message);
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    /// <summary>
    /// Stops the loops and resets the run state. When the engine is not running, it only clears the
    /// early-return start states.
    /// </summary>
    public async Task StopAsync()
    {
        await _lifecycle.WaitAsync();
        try
        {
            if (_cts is null)
            {
                // Không engine nhưng state đang "AIOnly"/"needsDataDir"/"needsLogin"
                // (đổi nhanh chế độ trước khi engine start) → đưa về "stopped" để UI thôi AIOnly.
                if (_engineState is "aiOnly" or "needsDataDir" or "needsLogin")
                    SetEngineState("stopped");
                return;
            }

            // Cancel comes first so the loops stop taking new work. The realtime disconnect then
            // stops new events.
            _cts.Cancel();
            await _realtime.DisconnectAsync();
            // Waits at most 15 seconds. Cancellation exceptions from the loops and a timeout are
            // both swallowed so shutdown always goes on.
            try { await Task.WhenAll(_loops).WaitAsync(TimeSpan.FromSeconds(15)); } catch { /* shutdown */ }
            _loops.Clear();
            // A forced save keeps the last-updated marks the writers recorded before the stop.
            _state.Save(force: true);
            await _metaStock.StopAsync();
            _cts.Dispose();
            _cts = null;
            // Queued items and download status are discarded. The next start rebuilds them with a
            // fresh full download.
            _queue.Clear();
            lock (_statusLock)
            {
                _downloading = null;
                _waiting.Clear();
                _initialSync = false;
                _updatingSymbol = null;
            }
            SetEngineState("stopped");
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    /// <summary>
    /// Takes the lifecycle lock twice in turn, not once, so another start or stop can run between
    /// the two steps.
    /// </summary>
    public async Task RestartAsync()
    {
        await StopAsync();
        await StartAsync();
    }

    /// <summary>
    /// Only shows the message when the engine is not running, so a running engine's state is not
    /// overwritten.
    /// </summary>
    public void ReportBlocked(string message)
    {
        if (_cts is null) SetEngineState("error", message);
    }

    // ---------------------------------------------------------------- Hành động UI

    public void ReloadAll()
    {
        // Clears every queued write and all sync state, then requests a full download. Each type
        // and kind is fetched again from the reset last-updated marks.
        if (_cts is null) return;
        // Realtime batches are dropped while the queue and state reset. Otherwise a fresh realtime
        // write could be recorded into state just before it is wiped.
        _preventRealtime = true;
        try
        {
            _queue.Clear();
            _state.ResetAll();
            RequestFullDownload();
        }
        finally
        {
            _preventRealtime = false;
        }
    }

    /// <summary>
    /// Applies new settings and returns true when the engine starts a reload or download, or is
    /// running after a restart. Example: same folder and mode with UpdateTick turned on sets
    /// engineEnabled, calls ReloadAll and returns true.
    /// </summary>
    public async Task<bool> ApplySettingsAsync(AppSettings before, AppSettings after)
    {
        _current = after;
        // Folder paths compare without case, so changing only letter case does not restart the
        // engine.
        var pathsChanged = !string.Equals(before.DataDir, after.DataDir, StringComparison.OrdinalIgnoreCase);
        var modeChanged = before.Mode != after.Mode;
        // Only turning an output on counts here. Turning one off needs no reload.
        var engineEnabled = (!before.UpdateMetaStock && after.UpdateMetaStock)
            || (!before.UpdateTick && after.UpdateTick)
            || (!before.UpdateMinute && after.UpdateMinute);
        // Compares each catalog type's enabled flag before and after. Any newly enabled type
        // triggers a download without a full reset.
        var typesAdded = _catalog.MainTypes.Any(t => after.IsSymbolTypeEnabled(t.Type) && !before.IsSymbolTypeEnabled(t.Type));

        // A folder or mode change, or an engine not running, goes through a full restart. Any
        // output just turned on then also gets a reload.
        if (pathsChanged || modeChanged || _cts is null)
        {
            await RestartAsync();
            if (_cts is not null && engineEnabled) ReloadAll();
            return _cts is not null;
        }

        // MetaStock is started or stopped in place when only that switch changes and the engine
        // keeps running.
        if (!before.UpdateMetaStock && after.UpdateMetaStock && _dataDir is { } d)
            await _metaStock.StartAsync(DataPaths.MetaStockDir(d), _cts.Token);
        else if (before.UpdateMetaStock && !after.UpdateMetaStock)
            await _metaStock.StopAsync();

        if (engineEnabled)
        {
            ReloadAll();
            return true;
        }

        if (typesAdded)
        {
            RequestFullDownload();
            return true;
        }

        // Bỏ khỏi danh sách chờ các key ({Type}_{Kind}) của loại đã bị tắt.
        var keep = EnabledTypes()
            .SelectMany(t => DataPaths.AllKinds().Select(k => DataPaths.DownloadKey(t.Type, k)))
            .ToHashSet();
        lock (_statusLock) _waiting.RemoveAll(k => !keep.Contains(k));
        return false;
    }

    /// <summary>
    /// Uses the engine's _current settings, unlike DisabledTypes, which reads the settings store
    /// directly.
    /// </summary>
    private List<SymbolType> EnabledTypes() => _catalog.MainTypes.Where(t => _current.IsSymbolTypeEnabled(t.Type)).ToList();

    public List<SymbolType> DisabledTypes()
    {
        var settings = _settings.Current;
        return _catalog.MainTypes.Where(t => !settings.IsSymbolTypeEnabled(t.Type)).ToList();
    }

    // ---------------------------------------------------------------- Danh mục định kỳ

    private async Task UpdateSymbolListAsync(CancellationToken ct)
    {
        // Fetches symbols, then symbol types, and applies both before re-adding the custom
        // indices. The result is persisted only when a data folder is set. An unauthorized reply
        // switches the engine to needsLogin, while other errors are logged and the old catalog is
        // kept.
        try
        {
            var symbols = await _api.GetSymbolsAsync(ct);
            var types = await _api.GetSymbolTypesAsync(ct);
            _catalog.ApplyServer(symbols, types);
            _catalog.SetCustomIndices(_indices.List());
            if (_dataDir is not null) _catalog.Persist(_dataDir);
        }
        catch (UnauthorizedApiException)
        {
            SetEngineState("needsLogin", "Phiên đăng nhập không còn hợp lệ.");
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _log.LogWarning(ex, "Cập nhật danh mục mã thất bại");
        }
    }

    /// <summary>
    /// Applies server symbol info and persists it only when info came back non-null. Every failure
    /// is logged and does not stop the caller's loop.
    /// </summary>
    private async Task UpdateSymbolInfoAsync(CancellationToken ct)
    {
        try
        {
            var info = await _api.GetSymbolInfoAsync(ct);
            _catalog.ApplyServerInfo(info);
            if (_dataDir is not null && info is not null) _catalog.Persist(_dataDir, symbolInfoUpdated: true);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _log.LogWarning(ex, "Cập nhật thông tin cơ bản thất bại");
        }
    }

    /// <summary>
    /// Symbol info is fetched at once, but the symbol list waits for the first interval, because
    /// StartAsync has already fetched it. Cancellation ends the loop by throwing from Task.Delay.
    /// </summary>
    private async Task ServerDataLoopAsync(CancellationToken ct)
    {
        await UpdateSymbolInfoAsync(ct);
        while (!ct.IsCancellationRequested)
        {
            await Task.Delay(ServerDataInterval, ct);
            await UpdateSymbolListAsync(ct);
            await UpdateSymbolInfoAsync(ct);
        }
    }

    // ---------------------------------------------------------------- Realtime → gộp nền

    private void AttachRealtimeHandlers()
    {
        if (_handlersAttached) return;
        _handlersAttached = true;
        _realtime.QuoteChanged += OnQuoteChanged;
        _realtime.IntradayQuoteChanged += OnIntradayQuoteChanged;
        _realtime.MinutelyIntradayQuoteChanged += OnMinutelyIntradayQuoteChanged;
        _realtime.RecoveryRequired += OnRecoveryRequired;
    }

    /// <summary>
    /// Daily quotes from realtime become one overwrite batch per symbol type. Quotes without a
    /// symbol are dropped, and each symbol's list is sorted by date.
    /// </summary>
    private void OnQuoteChanged(string type, Quote[] quotes)
    {
        if (_dataDir is null || _preventRealtime || _cts is null || !_current.IsSymbolTypeEnabled(type)) return;
        // Time is forced to zero so a daily bar is keyed by date alone. This mutates the caller's
        // quote objects before the type lookup.
        foreach (var q in quotes) q.Time = 0; // EOD: giờ = 0
        if (_catalog.GetType(type) is not { } symbolType) return;
        var byCode = quotes.Where(q => q.Symbol is not null)
            .GroupBy(q => q.Symbol!)
            .ToDictionary(g => g.Key, g => g.OrderBy(q => q.Date).ToList());
        _incoming.Writer.TryWrite(new QuoteBatch
        {
            Kind = DataKind.EOD, Overwrite = true, Quotes = byCode, SymbolType = symbolType,
        });
    }

    /// <summary>
    /// Tick events pass through only when tick updates are on. Minute events below check
    /// UpdateMinute the same way.
    /// </summary>
    private void OnIntradayQuoteChanged(string type, Quote[] quotes)
    {
        if (_dataDir is null || _preventRealtime || _cts is null || !_current.UpdateTick) return;
        EnqueueIntraday(type, quotes, DataKind.Tick);
    }

    private void OnMinutelyIntradayQuoteChanged(string type, Quote[] quotes)
    {
        if (_dataDir is null || _preventRealtime || _cts is null || !_current.UpdateMinute) return;
        EnqueueIntraday(type, quotes, DataKind.Minute);
    }

    /// <summary>
    /// Shared path for Tick and Minute events. The type must be known and enabled, and each
    /// symbol's quotes are sorted by date then time so the last one is the newest.
    /// </summary>
    private void EnqueueIntraday(string type, Quote[] quotes, DataKind kind)
    {
        if (_catalog.GetType(type) is not { } symbolType || !_current.IsSymbolTypeEnabled(type)) return;
        var byCode = quotes.Where(q => q.Symbol is not null)
            .GroupBy(q => q.Symbol!)
            .ToDictionary(g => g.Key, g => g.OrderBy(q => q.Date).ThenBy(q => q.Time).ToList());
        _incoming.Writer.TryWrite(new QuoteBatch
        {
            Kind = kind, Overwrite = true, Quotes = byCode, SymbolType = symbolType,
        });
    }

    /// <summary>
    /// A realtime reconnect requests a catch-up download only when no download is active or
    /// waiting, so it never restarts a pass already running.
    /// </summary>
    private void OnRecoveryRequired()
    {
        bool idle;
        lock (_statusLock) idle = _downloading is null && _waiting.Count == 0;
        if (idle)
        {
            // Tải bù dữ liệu sau khi kết nối lại.
            _log.LogInformation("Kết nối lại realtime — tải bù dữ liệu");
            RequestFullDownload();
        }
    }

    /// <summary>
    /// Moves realtime batches from the channel into the write queue and wakes one writer per batch.
    /// An enqueue error is logged and the loop goes on.
    /// </summary>
    private async Task MergeLoopAsync(CancellationToken ct)
    {
        await foreach (var batch in _incoming.Reader.ReadAllAsync(ct))
        {
            try
            {
                _queue.Enqueue(batch);
                _itemsSignal.Release();
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Lỗi gộp dữ liệu vào hàng đợi");
            }
        }
    }

    // ---------------------------------------------------------------- Download coordinator

    public void RequestFullDownload()
    {
        // Does nothing when the engine is not running.
        if (_cts is null) return;
        // The waiting list is filled at once, so the UI shows the pending work and writers hold
        // back those keys before the coordinator wakes.
        lock (_statusLock)
        {
            SetWaitingLocked(EnabledTypes());
            _initialSync = true;
        }

        // The flag makes a coordinator already mid-pass abandon its pass. The release wakes a
        // coordinator that is idle.
        Interlocked.Exchange(ref _downloadRestartRequested, 1);
        _downloadSignal.Release();
    }

    /// <summary>
    /// Callers must hold _statusLock. Keys are added as all EOD keys, then all Tick keys, then all
    /// Minute keys. This only fixes the listing order; the coordinator downloads per type.
    /// </summary>
    private void SetWaitingLocked(List<SymbolType> types)
    {
        _waiting.Clear();
        _waiting.AddRange(types.Where(t => t.HasEOD).Select(t => DataPaths.DownloadKey(t.Type, DataKind.EOD)));
        _waiting.AddRange(types.Where(t => t.HasIntraday).Select(t => DataPaths.DownloadKey(t.Type, DataKind.Tick)));
        _waiting.AddRange(types.Where(t => t.HasIntraday).Select(t => DataPaths.DownloadKey(t.Type, DataKind.Minute)));
    }

    /// <remarks>
    /// Đưa EOD/Tick/Minute vào CÙNG một hàng đợi và tải lần lượt từng mục;
    /// mục lỗi được đẩy cuối hàng đợi với thời gian chờ tăng dần.
    /// </remarks>
    private async Task DownloadCoordinatorAsync(CancellationToken ct)
    {
        // Each signal starts one pass over every enabled type and kind. Extra releases are drained
        // first, so three quick requests give one pass, not three.
        while (!ct.IsCancellationRequested)
        {
            await _downloadSignal.WaitAsync(ct);
            while (_downloadSignal.CurrentCount > 0) await _downloadSignal.WaitAsync(ct);
            // Cleared after draining, so a restart request only counts if it arrives during the
            // pass.
            Interlocked.Exchange(ref _downloadRestartRequested, 0);

            // Without a ready catalog, the list is fetched again every 5 seconds. The notice is
            // shown only once per outage.
            while (!_catalog.IsReady && !ct.IsCancellationRequested)
            {
                if (!_notifiedNotReady)
                {
                    _notifiedNotReady = true;
                    if (_engineState != "needsLogin") SetEngineState("running", "Chưa kết nối được với server, đang thử lại…");
                }

                await Task.Delay(TimeSpan.FromSeconds(5), ct);
                await UpdateSymbolListAsync(ct);
            }

            if (_notifiedNotReady)
            {
                _notifiedNotReady = false;
                SetEngineState("running");
            }

            // Download order is per type: EOD first, then Tick and Minute for intraday types,
            // following the type order from EnabledTypes.
            var types = EnabledTypes();
            var queued = new List<(SymbolType Type, DataKind Kind)>();
            foreach (var t in types)
            {
                if (t.HasEOD) queued.Add((t, DataKind.EOD));        // Priority 1
                if (t.HasIntraday)
                {
                    queued.Add((t, DataKind.Tick));                 // 2
                    queued.Add((t, DataKind.Minute));               // 3
                }
            }

            // The waiting list is rebuilt from the same types so it matches the pass that is about
            // to run.
            lock (_statusLock)
            {
                SetWaitingLocked(types);
                _initialSync = true;
            }

            var failures = new Dictionary<string, int>();
            while (queued.Count > 0 && !ct.IsCancellationRequested)
            {
                // A new full-download request resets the flag and re-releases the signal. The
                // outer wait then returns at once and a fresh pass begins with newly built lists.
                if (Interlocked.CompareExchange(ref _downloadRestartRequested, 0, 1) == 1)
                {
                    _log.LogInformation("Yêu cầu tải lại mới — bắt đầu lại lượt tải");
                    _downloadSignal.Release();
                    break;
                }

                var (type, kind) = queued[0];
                // A type disabled after the pass started is dropped without downloading.
                if (!_current.IsSymbolTypeEnabled(type.Type))
                {
                    queued.RemoveAt(0);
                    continue;
                }

                // Per-symbol last-updated quotes tell the server where each symbol's new data
                // starts.
                var lastUpdated = _state.GetLastUpdated(type.Type, kind);
                var ok = await DownloadDataAsync(type, kind, lastUpdated, ct);
                queued.RemoveAt(0);
                // A failed item moves to the back of the queue and is retried while this pass
                // lasts.
                if (!ok)
                {
                    var key = DataPaths.DownloadKey(type.Type, kind);
                    var f = failures[key] = failures.GetValueOrDefault(key) + 1;
                    queued.Add((type, kind)); // backoff: đẩy cuối hàng đợi
                    // The delay doubles per failure of the same key and is capped: failures 1 to 5
                    // wait 2, 4, 8, 16 and 32 seconds. From the 6th failure 2×2^5 is 64, which is
                    // capped to 60.
                    var delaySecond = Math.Min(60, 2 * Math.Pow(2, Math.Min(f - 1, 5)));
                    await Task.Delay(TimeSpan.FromSeconds(delaySecond), ct);
                }
            }

            // After a pass interrupted by a restart, waiting is not empty, so the initial-sync
            // flag stays set for the next pass.
            lock (_statusLock)
            {
                if (_waiting.Count == 0) _initialSync = false;
            }
        }
    }

    /// <summary>
    /// Fetches one type and kind and returns false when the catalog is not ready, the session is
    /// unauthorized, or the request fails. Cancellation propagates. Downloaded batches are not
    /// overwrites and go straight into the write queue, bypassing the channel.
    /// </summary>
    private async Task<bool> DownloadDataAsync(
        SymbolType type, DataKind kind, Dictionary<string, Quote> lastUpdated, CancellationToken ct)
    {
        if (!_catalog.IsReady) return false;
        var key = DataPaths.DownloadKey(type.Type, kind);
        var request = new QuoteRequest { Type = type.Type, SymbolStartQuotes = lastUpdated };
        Dictionary<string, List<Quote>>? quotes = null;
        var result = true;
        // While set, writers hold back any queued item for this key, so no item for it is written
        // while its download is in progress.
        lock (_statusLock) _downloading = key;
        try
        {
            quotes = await _api.GetQuotesAsync(kind, request, ct);
        }
        catch (UnauthorizedApiException)
        {
            result = false;
            SetEngineState("needsLogin", "Phiên đăng nhập không còn hợp lệ.");
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            result = false;
            AddError($"tải {type.Name ?? type.Type} {kind}", ex.Message);
        }
        finally
        {
            // quotes is assigned only when the fetch succeeds, so only successful results are
            // enqueued. The enqueue happens before the key is cleared from the downloading and
            // waiting slots.
            if (quotes is { Count: > 0 })
                _queue.Enqueue(new QuoteBatch { Kind = kind, Overwrite = false, Quotes = quotes, SymbolType = type });
            lock (_statusLock)
            {
                _downloading = null;
                // On failure the key stays in waiting, so writers keep holding back that key until
                // a later attempt succeeds.
                if (result) _waiting.Remove(key);
            }

            // Wakes one writer per symbol, capped at WriterCount: a 3-symbol result releases 3, a
            // 200-symbol result releases 5.
            if (quotes is { Count: > 0 }) _itemsSignal.Release(Math.Min(WriterCount, quotes.Count));
        }

        return result;
    }

    // ---------------------------------------------------------------- Dữ liệu điều chỉnh

    /// <remarks>
    /// Dedupe: ngày điều chỉnh đang xử lý nằm trong _processingAdjusted — không tải lặp
    /// cùng một ngày cho tới khi được ghi vào state.
    /// </remarks>
    private async Task AdjustedLoopAsync(CancellationToken ct)
    {
        // Every interval, each enabled type's server adjusted date is compared with the newer of
        // the stored date and any date still being processed. Example: stored 100, server 105:
        // data since 100 is fetched and 105 is marked processing. On the next check clientDate is
        // 105, so it is skipped.
        while (!ct.IsCancellationRequested)
        {
            await Task.Delay(AdjustedInterval, ct);
            if (!_catalog.IsReady) continue;
            foreach (var type in EnabledTypes())
            {
                try
                {
                    var serverDate = await _api.GetLastAdjustedDateAsync(type.Type, ct);
                    var clientDate = _state.GetLastAdjustedDate(type.Type);
                    lock (_processingAdjusted)
                        if (_processingAdjusted.TryGetValue(type.Type, out var sent)) clientDate = sent;
                    // The server date is recorded only when DownloadAdjustedAsync reports success.
                    // A refused or failed fetch is tried again on the next check.
                    if (serverDate is { } d && (clientDate is null || d > clientDate)
                        && await DownloadAdjustedAsync(type, clientDate, ct))
                    {
                        lock (_processingAdjusted) _processingAdjusted[type.Type] = d;
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    _log.LogWarning(ex, "Kiểm tra dữ liệu điều chỉnh {Type} lỗi", type.Type);
                }
            }

            lock (_statusLock) _lastAdjustedCheck = DateTime.Now;
        }
    }

    /// <summary>
    /// Refuses while a regular download is active or waiting, returning false so the date is not
    /// marked. Otherwise every kind is fetched in turn. A failed kind sets the result to false but
    /// the other kinds still run. Each key is marked downloading while fetched so writers hold back
    /// items for it.
    /// </summary>
    private async Task<bool> DownloadAdjustedAsync(SymbolType type, long? clientLastAdjustedDate, CancellationToken ct)
    {
        if (_dataDir is null || !_catalog.IsReady) return false;
        lock (_statusLock) if (_downloading is not null || _waiting.Count > 0) return false;
        var result = true;
        foreach (var kind in DataPaths.AllKinds())
        {
            Dictionary<string, List<Quote>>? quotes = null;
            lock (_statusLock) _downloading = DataPaths.DownloadKey(type.Type, kind);
            try
            {
                quotes = await _api.GetAdjustedQuotesAsync(kind, type.Type, clientLastAdjustedDate, ct);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                result = false;
                AddError($"điều chỉnh {type.Name ?? type.Type}", ex.Message);
            }

            if (quotes is { Count: > 0 })
            {
                _queue.Enqueue(new QuoteBatch { Kind = kind, Overwrite = false, Quotes = quotes, SymbolType = type });
                _itemsSignal.Release(Math.Min(WriterCount, quotes.Count));
                _log.LogInformation("Dữ liệu điều chỉnh {Type}/{Kind}: {Count} mã", type.Type, kind, quotes.Count);
            }

            lock (_statusLock) _downloading = null;
            quotes = null; // không giữ reference tới dictionary vừa đưa vào hàng đợi
        }

        return result;
    }

    /// <remarks>
    /// Ghi "ngày điều chỉnh đã xử lý" vào state, chỉ khi hàng đợi ghi rỗng,
    /// cho mọi loại còn trong danh mục.
    /// </remarks>
    private void CommitAdjustedDatesIfIdle()
    {
        // Dates move into state only when the write queue is empty, so a date is not recorded
        // before its queued adjusted batches are dequeued. Types no longer in the catalog stay in
        // the dictionary.
        if (_queue.Count != 0) return;
        lock (_processingAdjusted)
        {
            if (_processingAdjusted.Count == 0) return;
            foreach (var type in _processingAdjusted.Keys.ToList())
                if (_catalog.GetType(type) is not null)
                {
                    _state.SetLastAdjustedDate(type, _processingAdjusted[type]);
                    _processingAdjusted.Remove(type);
                }
        }
    }

    // ---------------------------------------------------------------- Luồng ghi

    private bool IsBlocked(string downloadKey)
    {
        // Passed to Dequeue as the blocking test: true while the key is downloading or still
        // waiting in the current pass.
        lock (_statusLock) return downloadKey == _downloading || _waiting.Contains(downloadKey);
    }

    /// <summary>
    /// Each writer takes the next item not held back, writes it to MetaStock and AmiBroker in
    /// parallel, and then records the last quote as the symbol's last-updated point. Only writer 0
    /// commits adjusted dates while idle; any writer commits after handling an item.
    /// </summary>
    private async Task WriterLoopAsync(int id, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var dataDir = _dataDir;
            if (dataDir is null)
            {
                await Task.Delay(500, ct);
                continue;
            }

            var item = _queue.Dequeue(IsBlocked);
            if (item is null)
            {
                if (id == 0) CommitAdjustedDatesIfIdle();
                // Waits for a release or at most 500 ms, then looks at the queue again.
                await _itemsSignal.WaitAsync(500, ct);
                continue;
            }

            try
            {
                // An item with no quotes writes nothing and leaves state untouched, but still
                // leads to the commit check.
                if (item.Quotes.Count > 0)
                {
                    lock (_statusLock) _updatingSymbol = item.Symbol.Symbol;
                    var steps = new List<Task>(2);
                    // MetaStock: ghi EOD và Tick, không ghi Minute.
                    if (_current.UpdateMetaStock && item.Kind != DataKind.Minute && _metaStock.IsReady)
                        steps.Add(WriteMetaStockAsync(item, ct));
                    // AmiBroker: ghi trên luồng nền.
                    steps.Add(Task.Run(() => WriteAmiBroker(dataDir, item), ct));
                    // If either write throws, control goes to the catch below before
                    // SetLastUpdated, so the symbol's last-updated mark is not advanced.
                    await Task.WhenAll(steps);
                    lock (_statusLock)
                    {
                        if (_updatingSymbol == item.Symbol.Symbol) _updatingSymbol = null;
                        _lastWriteAt = DateTime.Now;
                    }

                    _writeTimes.Enqueue(DateTime.Now);
                    // Uses the item's last quote, which is the newest because every producer sorts
                    // quotes by date, and by time for intraday.
                    _state.SetLastUpdated(item.Kind, item.SymbolType.Type, item.Symbol.Symbol, item.Quotes[^1]);
                }

                CommitAdjustedDatesIfIdle();
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                // A write failure is logged and listed. The writer then goes on with the next
                // item.
                _log.LogError(ex, "Luồng ghi {Id} lỗi khi ghi {Symbol}", id, item.Symbol.Symbol);
                AddError($"ghi {item.Symbol.Symbol}", ex.Message);
            }
        }
    }

    /// <param name="dataDir">dataDir chụp đầu lần dequeue — tránh ghi nửa thư mục khi đổi mid-write.</param>
    private void WriteAmiBroker(string dataDir, QueuedItem item)
    {
        // For EOD and Minute, Append means updating existing bars: EOD updates only the last
        // quote, Minute updates each quote in order. Otherwise the whole list is written with
        // overwrite. SymbolWritten fires once AmiBroker is done, which may be before the parallel
        // MetaStock write finishes.
        var quotes = item.Quotes;
        switch (item.Kind)
        {
            case DataKind.EOD:
                if (!item.Append) _ami.Write(dataDir, item.Symbol, DataKind.EOD, quotes, overwrite: true);
                else _ami.UpdateLast(dataDir, item.Symbol, DataKind.EOD, quotes[^1]);
                break;
            case DataKind.Tick:
                // Tick: nối thêm khi Append, ghi đè khi không.
                _ami.Write(dataDir, item.Symbol, DataKind.Tick, quotes, overwrite: !item.Append);
                break;
            case DataKind.Minute:
                if (!item.Append) _ami.Write(dataDir, item.Symbol, DataKind.Minute, quotes, overwrite: true);
                else foreach (var q in quotes) _ami.UpdateLast(dataDir, item.Symbol, DataKind.Minute, q);
                break;
        }
        OnSymbolWritten(item.SymbolType.Type, item.Kind, item.Symbol.Symbol);
    }

    /// <remarks>Tín hiệu mỗi lần luồng ghi hoàn tất một item cho (type, kind, symbol).</remarks>
    public event Action<string, DataKind, string>? SymbolWritten;

    /// <summary>
    /// Copies the delegate before calling it. Handler errors are logged at debug level so a
    /// subscriber can never fail a writer's item.
    /// </summary>
    private void OnSymbolWritten(string type, DataKind kind, string symbol)
    {
        var handlers = SymbolWritten;
        if (handlers is null) return;
        try { handlers(type, kind, symbol); } catch (Exception ex) { _log.LogDebug(ex, "SymbolWritten handler lỗi"); }
    }

    /// <summary>
    /// Runs only for EOD and Tick items. Without Append it writes the full list with overwrite;
    /// with Append, EOD updates only the last bar and Tick appends the quotes.
    /// </summary>
    private async Task WriteMetaStockAsync(QueuedItem item, CancellationToken ct)
    {
        if (item.Kind == DataKind.EOD)
        {
            if (!item.Append) await _metaStock.WriteEodAsync(item.Symbol, item.SymbolType, item.Quotes, true, ct);
            else await _metaStock.UpdateLastEodAsync(item.Symbol, item.SymbolType, item.Quotes[^1], ct);
        }
        else if (item.Kind == DataKind.Tick)
        {
            // Tick: ghi mới khi không Append, nối đoạn mới khi Append.
            if (!item.Append) await _metaStock.WriteIntradayAsync(item.Symbol, item.SymbolType, item.Quotes, true, ct);
            else await _metaStock.AppendIntradayAsync(item.Symbol, item.SymbolType, item.Quotes, ct);
        }
        // Minute: không ghi MetaStock.
    }

    // ---------------------------------------------------------------- Bền vững & status

    private async Task SaveLoopAsync(CancellationToken ct)
    {
        // Periodic non-forced save. Cancellation ends the loop by throwing from Task.Delay.
        while (!ct.IsCancellationRequested)
        {
            await Task.Delay(SaveInterval, ct);
            if (!_preventRealtime) _state.Save();
        }
    }

    /// <summary>
    /// Both fields are set under one lock, so the status view never pairs one state with another
    /// state's message.
    /// </summary>
    private void SetEngineState(string state, string? message = null)
    {
        lock (_statusLock)
        {
            _engineState = state;
            _engineMessage = message;
        }
    }

    /// <summary>
    /// Writers, download loops and the AmiBroker event all call this, hence the lock on the list.
    /// Timestamps use the round-trip "o" format, and the oldest entries are dropped beyond 50.
    /// </summary>
    public void AddError(string scope, string message)
    {
        lock (_errors)
        {
            _errors.AddFirst(new DataErrorView { At = DateTime.Now.ToString("o"), Scope = scope, Message = message });
            while (_errors.Count > 50) _errors.RemoveLast();
        }
    }

    /// <summary>
    /// Builds the UI snapshot. Adjusted-processing types are copied under their own lock before
    /// _statusLock is taken, so the two locks are never held together here. Initial sync shows as
    /// in progress only while something is waiting or downloading.
    /// </summary>
    public DataStatusView GetStatus()
    {
        var now = DateTime.Now;
        while (_writeTimes.TryPeek(out var t) && now - t > TimeSpan.FromMinutes(1)) _writeTimes.TryDequeue(out _);
        var types = _catalog.MainTypes;
        var counts = _queue.CountsByTypeKind();
        var status = new DataStatusView();
        List<string> processing;
        lock (_processingAdjusted) processing = _processingAdjusted.Keys.ToList();

        lock (_statusLock)
        {
            status.Engine = _engineState;
            status.Message = _engineMessage;
            status.Downloading = _downloading is null ? null : ToDownloadItem(_downloading, types);
            status.Waiting = _waiting.Select(k => ToDownloadItem(k, types)).ToList();
            status.InitialSyncInProgress = _initialSync && (_waiting.Count > 0 || _downloading is not null);
            status.WritingSymbol = _updatingSymbol;
            status.LastWriteAt = _lastWriteAt?.ToString("o");
            status.Adjusted = new AdjustedStatusView
            {
                LastCheckAt = _lastAdjustedCheck?.ToString("o"),
                Processing = processing,
            };
        }

        status.Connection = new ConnectionView
        {
            State = _realtime.State switch
            {
                RealtimeState.Connected => "connected",
                RealtimeState.Connecting => "connecting",
                RealtimeState.Reconnecting => "reconnecting",
                _ => "disconnected",
            },
            Since = _realtime.StateSince?.ToString("o"),
        };
        status.LastRealtimeAt = _realtime.LastMessageAt?.ToString("o");
        status.WritesLastMinute = _writeTimes.Count;
        // One row per catalog type, ordered by priority, with queued item counts per kind; a
        // missing count reads as zero.
        status.Queue = types.OrderBy(t => t.Priority).Select(t => new QueueRowView
        {
            Type = t.Type,
            Name = t.Name ?? t.Type,
            Priority = t.Priority,
            HasEOD = t.HasEOD,
            HasIntraday = t.HasIntraday,
            Enabled = _current.IsSymbolTypeEnabled(t.Type),
            Eod = counts.GetValueOrDefault((t.Type, DataKind.EOD)),
            Tick = counts.GetValueOrDefault((t.Type, DataKind.Tick)),
            Minute = counts.GetValueOrDefault((t.Type, DataKind.Minute)),
        }).ToList();
        // The UI gets the 20 newest errors of the up to 50 kept.
        lock (_errors) status.Errors = _errors.Take(20).ToList();
        status.MetaStock = new MetaStockStatusView
        {
            Enabled = _current.UpdateMetaStock,
            State = _current.UpdateMetaStock ? _metaStock.State : "off",
            Message = _metaStock.Message,
        };
        return status;
    }

    /// <summary>
    /// Splits a key at its last underscore, so underscores inside the type name survive. Example:
    /// "A_B_Tick" gives type "A_B" and kind Tick. A key with no underscore, or a suffix that is not
    /// a kind name, is treated as EOD.
    /// </summary>
    private static DownloadItemView ToDownloadItem(string key, List<SymbolType> types)
    {
        var sep = key.LastIndexOf('_');
        var type = sep > 0 ? key[..sep] : key;
        var kind = Enum.TryParse<DataKind>(sep > 0 ? key[(sep + 1)..] : "EOD", out var k) ? k : DataKind.EOD;
        var st = types.FirstOrDefault(x => x.Type == type);
        return new DownloadItemView { Key = key, Type = type, TypeName = st?.Name ?? type, Kind = kind };
    }

    /// <summary>
    /// Disposing performs a normal stop, so it waits for the loops and saves state the same way.
    /// </summary>
    public async ValueTask DisposeAsync() => await StopAsync();
}
