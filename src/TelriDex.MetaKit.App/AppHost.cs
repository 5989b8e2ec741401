/*
 * Builds every service of the desktop app once in the constructor, in dependency order, and
 * exposes them as properties for BridgeMethods and the views. ConnectEvents turns service events
 * into named bridge messages and queues any work that touches WPF objects onto the app dispatcher.
 * Start creates the tray and window, listens for pipe messages, starts the account, update and
 * status timers, and launches data updates on the thread pool. Exit goes through QuitAsync, which
 * an interlocked flag guards, or through ShutdownForSessionEnd when Windows ends the session.
 * Dispose then releases services and flushes the log.
 */
using System.Reflection;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Extensions.Logging;
using TelriDex.MetaKit.AI.Agent;
using TelriDex.MetaKit.AI.Knowledge;
using TelriDex.MetaKit.AI.Llm;
using TelriDex.MetaKit.AI.Studio;
using TelriDex.MetaKit.Afl.Analysis;
using TelriDex.MetaKit.Afl.Catalog;
using TelriDex.MetaKit.AmiBroker;
using TelriDex.MetaKit.AmiBroker.Runs;
using TelriDex.MetaKit.App.Bridge;
using TelriDex.MetaKit.App.Services;
using TelriDex.MetaKit.App.Views;
using TelriDex.MetaKit.Contracts.Integration;
using TelriDex.MetaKit.Core.Auth;
using TelriDex.MetaKit.Core.Common;
using TelriDex.MetaKit.Core.Http;
using TelriDex.MetaKit.Core.Integration;
using TelriDex.MetaKit.Core.Legacy;
using TelriDex.MetaKit.Core.Settings;
using TelriDex.MetaKit.Data.Api;
using TelriDex.MetaKit.Data.Engine;
using TelriDex.MetaKit.Data.Explorer;
using TelriDex.MetaKit.Data.Indices;
using TelriDex.MetaKit.Data.Realtime;
using TelriDex.MetaKit.Data.Storage;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace TelriDex.MetaKit.App;

/// <summary>
/// Tạo mỗi dịch vụ một lần, nối sự kiện của chúng sang bridge (UI), khay hệ thống và pipe; giữ vòng đời của app.
/// Thông báo (<see cref="INotifier"/>) hiện ở bóng khay và sự kiện <c>app.notify</c>.
/// </summary>
public sealed class AppHost : INotifier, IDisposable
{
    /// <summary>Biến môi trường: địa chỉ máy chủ dev của giao diện (chỉ dùng cùng <c>--devtools</c>).</summary>
    public const string DevUrlVariable = "METAKIT_DEV_URL";

    /// <summary>
    /// Status is pushed to the UI and tray on every tick. A pending navigation waits for at least
    /// two consecutive attached ticks, which is roughly two to four seconds.
    /// </summary>
    private static readonly TimeSpan StatusInterval = TimeSpan.FromSeconds(2);

    private readonly App _app;
    private readonly StartupOptions _options;
    private readonly SingleInstance _instance;
    private readonly SerilogLoggerFactory _logs;
    private readonly DispatcherTimer _statusTimer;
    /// <summary>
    /// Holds one navigation request that arrived before the page was ready. A newer request
    /// replaces it.
    /// </summary>
    private NavigateRequest? _pendingNavigate;
    /// <summary>
    /// Counts consecutive status ticks on which the bridge was attached. It resets to 0 on any tick
    /// where it isn't.
    /// </summary>
    private int _attachedTicks;
    /// <summary>
    /// 0 or 1. It is set with Interlocked so that only the first QuitAsync call proceeds.
    /// </summary>
    private int _quitting;

    public AppHost(App app, StartupOptions options, SingleInstance instance)
    {
        _app = app;
        _options = options;
        _instance = instance;

        Paths = new AppPaths();
        // The logger is configured before any service is built, so every L<T>() logger writes to
        // the daily rolling file. Fourteen files are kept, and shared lets another process write
        // the same file.
        Serilog.Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .WriteTo.File(Path.Combine(Paths.Logs, "metakit-.log"), rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 14, shared: true)
            .CreateLogger();
        _logs = new SerilogLoggerFactory(Serilog.Log.Logger);
        Log = _logs.CreateLogger("TelriDex.MetaKit");
        // Read only with the DevTools option, so a normal start ignores the variable.
        DevUrl = options.DevTools ? Environment.GetEnvironmentVariable(DevUrlVariable) : null;

        // Order matters: each service takes ones built above it, so a new dependency must be
        // constructed earlier in this list.
        Settings = new SettingsStore(Paths, L<SettingsStore>());
        Endpoints = TelriDexEndpoints.FromEnvironment();
        Registry = new RegistryStore();
        Auth = new AuthService(Paths, Endpoints, Registry, L<AuthService>());
        Api = new MarketDataClient(Endpoints, Auth);
        Realtime = new RealtimeClient(Endpoints, Auth, L<RealtimeClient>());
        Catalog = new SymbolCatalog(L<SymbolCatalog>());
        SyncState = new SyncStateStore(L<SyncStateStore>());
        AmiData = new AmiDataStore(L<AmiDataStore>());
        MetaStock = new MetaStockSink(L<MetaStockSink>());
        Indices = new CustomIndexService(AmiData, MetaStock, L<CustomIndexService>());
        // Receives this host as its notifier, so engine notifications reach the tray and the UI
        // through Notify.
        Engine = new DataEngine(Api, Realtime, Catalog, SyncState, AmiData, MetaStock, Indices, Settings, Auth, Registry, this, L<DataEngine>());
        Explorer = new DataExplorer(Catalog, AmiData);

        Session = new AmiBrokerSession(L<AmiBrokerSession>());
        Locator = new AmiBrokerLocator(Settings);
        Installer = new PluginInstaller(Endpoints, L<PluginInstaller>());
        AmiStatus = new AmiStatusCache(Locator, Session, L<AmiStatusCache>());
        Runner = new AnalysisRunner(Session, Catalog, AmiData, Settings, Paths, L<AnalysisRunner>());
        Runs = new RunService(Runner, Explorer, Settings, Paths, L<RunService>());
        AmiActions = new AmiActions(Runner, Locator);

        AflCatalog = new AflCatalog();
        Linter = new AflLinter(AflCatalog);
        Studio = new StudioDatabase(Paths);
        Llm = new ResponsesLlmClient(Endpoints, Auth, L<ResponsesLlmClient>());
        Usage = new UsageService(Endpoints, Auth);
        Knowledge = new KnowledgeBase();
        Agent = new StudioAgent(Studio, Llm, new AgentTools(Studio, Linter, AflCatalog, Knowledge, Explorer, Catalog, Settings, Runs, AmiActions),
            Auth, Settings, L<StudioAgent>());

        License = new LicenseService(Registry);
        Legacy = new MetaKit5(Registry, L<MetaKit5>());
        LegacyImport = new LegacyImport(Legacy, Registry, Settings, Indices, Paths, L<LegacyImport>());
        // Downloads go to an updates folder under Temp, and installer output goes to setup.log
        // beside the app logs.
        Updates = new UpdateService(Endpoints.UpdateFeedUrl, AppVersion, Path.Combine(Paths.Temp, "updates"),
            Path.Combine(Paths.Logs, "setup.log"), this, L<UpdateService>());
        Account = new AccountMonitor(Auth, License, Registry, Legacy, AmiStatus, this, Endpoints, L<AccountMonitor>());

        // Takes a function rather than the window because Window is only created in Start.
        Dialogs = new Dialogs(() => Window);
        Bridge = new BridgeHost(app.Dispatcher, DevUrl, L<BridgeHost>());
        // Reads DataDir through a lambda on each call, so a changed setting is seen without
        // rebuilding the watcher.
        BarsWatcher = new BarsWatcher(Explorer, () => Settings.Current.DataDir, Bridge.Emit);
        // Registered after every service exists, since the methods reach them through this host.
        BridgeMethods.Register(this);
        ConnectEvents();

        // Background priority places ticks behind input and rendering on the dispatcher.
        _statusTimer = new DispatcherTimer(StatusInterval, DispatcherPriority.Background, (_, _) => OnStatusTick(), app.Dispatcher);
    }

    private ILogger<T> L<T>() => _logs.CreateLogger<T>();

    // ---------------------------------------------------------------- services

    public static string AppVersion => typeof(AppHost).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    public string Version => AppVersion;
    public string InformationalVersion =>
        typeof(AppHost).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? AppVersion;

    public ILogger Log { get; }
    /// <summary>Máy chủ dev của giao diện thay cho wwwroot (null: dùng wwwroot).</summary>
    public string? DevUrl { get; }

    public AppPaths Paths { get; }
    public SettingsStore Settings { get; }
    public TelriDexEndpoints Endpoints { get; }
    public RegistryStore Registry { get; }
    public AuthService Auth { get; }
    public IMarketDataClient Api { get; }
    public RealtimeClient Realtime { get; }
    public SymbolCatalog Catalog { get; }
    public SyncStateStore SyncState { get; }
    public AmiDataStore AmiData { get; }
    public MetaStockSink MetaStock { get; }
    public CustomIndexService Indices { get; }
    public DataEngine Engine { get; }
    public DataExplorer Explorer { get; }
    public BarsWatcher BarsWatcher { get; }

    public AmiBrokerSession Session { get; }
    public AmiBrokerLocator Locator { get; }
    public AmiStatusCache AmiStatus { get; }
    public AmiActions AmiActions { get; }
    public PluginInstaller Installer { get; }
    public AnalysisRunner Runner { get; }
    public RunService Runs { get; }

    public AflCatalog AflCatalog { get; }
    public AflLinter Linter { get; }
    public StudioDatabase Studio { get; }
    public ILlmClient Llm { get; }
    public UsageService Usage { get; }
    public KnowledgeBase Knowledge { get; }
    public StudioAgent Agent { get; }

    public LicenseService License { get; }
    public MetaKit5 Legacy { get; }
    public LegacyImport LegacyImport { get; }
    public UpdateService Updates { get; }
    public AccountMonitor Account { get; }

    public Dialogs Dialogs { get; }
    public BridgeHost Bridge { get; }
    /// <summary>
    /// Null until Start runs. Handlers use ?. so that events arriving earlier skip the tray and
    /// window.
    /// </summary>
    public TrayIcon? Tray { get; private set; }
    public MainWindow? Window { get; private set; }

    // ---------------------------------------------------------------- events → UI

    private void ConnectEvents()
    {
        Auth.Changed += state => Bridge.Emit("auth.changed", state);
        // Runs on the thread pool so that whoever raises the event isn't held by the stop, logout
        // and restart sequence. The task is discarded.
        Account.SessionExpired += () => _ = Task.Run(OnSessionExpiredAsync);
        Engine.SessionKicked += message => _ = Task.Run(() => OnSessionKickedAsync(message));
        Engine.SymbolWritten += BarsWatcher.OnSymbolWritten;
        // EmitStatus updates the tray, so it is queued on the dispatcher whatever thread raises
        // the event.
        Realtime.StateChanged += _ => _app.Dispatcher.InvokeAsync(EmitStatus);
        Catalog.Changed += () => Bridge.Emit("data.symbolsChanged", null);
        Indices.Changed += () =>
        {
            // Danh mục (tìm mã, symbols.json của plugin) thấy ngay chỉ số vừa lưu/xoá, như engine làm khi tải danh mục.
            Catalog.SetCustomIndices(Indices.List());
            // Written to disk only while the engine runs with a data folder. Otherwise only the
            // in-memory catalog changes.
            if (Engine.IsRunning && Engine.DataDir is { } dir) Catalog.Persist(dir);
            Bridge.Emit("indices.changed", null);
        };
        Runs.Progress += p => Bridge.Emit("runs.progress", p);
        Runs.Completed += s => Bridge.Emit("runs.completed", s);
        Updates.Changed += s => Bridge.Emit("app.updateStatus", s);
        Agent.Stream += e => Bridge.Emit("ai.stream", e);
        Settings.Changed += (before, after) =>
        {
            Bridge.Emit("settings.changed", after);
            // Reapplied only when the theme actually changed, and on the dispatcher because the
            // window is a WPF object.
            if (before.Theme != after.Theme)
                _app.Dispatcher.InvokeAsync(() => Window?.ApplyTheme(after.Theme));
        };
        // Pipe messages arrive off the UI thread, and handling them shows the window, so they are
        // queued on the dispatcher.
        _instance.MessageReceived += message => _app.Dispatcher.InvokeAsync(() => OnPipeMessage(message));
    }

    public void Notify(NotifyPayload payload)
    {
        // The balloon is queued on the dispatcher because the tray is a UI object. The bridge
        // event is emitted directly.
        _app.Dispatcher.InvokeAsync(() => Tray?.ShowBalloon(payload.Title, payload.Message, payload.Level));
        Bridge.Emit("app.notify", payload);
    }

    private void OnStatusTick()
    {
        EmitStatus();
        // Example: a command arrives while the page loads and Navigate stores it. The first
        // attached tick sets the count to 1; the second sets it to 2, and the stored request is
        // emitted once and cleared. A detached tick in between resets the count to 0.
        _attachedTicks = Bridge.IsAttached ? _attachedTicks + 1 : 0;
        // Lệnh đến lúc trang chưa tải xong (app vừa được plugin mở): gửi lại khi trang đã sẵn sàng.
        if (_pendingNavigate is { } pending && _attachedTicks >= 2)
        {
            _pendingNavigate = null;
            Bridge.Emit("app.navigate", pending);
        }
    }

    private void EmitStatus()
    {
        var status = Engine.GetStatus();
        Bridge.Emit("data.status", status);
        // Any engine value not listed, including an unknown one, falls to the stopped-updating
        // text.
        Tray?.SetStatus(status.Engine switch
        {
            "running" => status.Connection.State == "connected" ? "đang cập nhật" : "mất kết nối realtime",
            "needsLogin" => "chưa đăng nhập",
            "needsDataDir" => "chưa chọn thư mục dữ liệu",
            "aiOnly" => "chỉ AI",
            "error" => "lỗi cập nhật dữ liệu",
            _ => "đã dừng cập nhật",
        });
    }

    private void OnPipeMessage(AppPipeMessage message)
    {
        Log.LogInformation("Lệnh {Command} từ {Source}", message.Command, message.Source);
        ShowWindow();
        // The window is always shown, but navigation happens only if ViewRoutes maps the message
        // to a view.
        if (ViewRoutes.FromPipe(message) is { } navigate) Navigate(navigate);
    }

    private void Navigate(NavigateRequest request)
    {
        ShowWindow();
        // Emits at once only after two attached ticks. Otherwise the request waits for
        // OnStatusTick, replacing any earlier one.
        if (_attachedTicks >= 2) Bridge.Emit("app.navigate", request);
        else _pendingNavigate = request;
    }

    private async Task OnSessionExpiredAsync()
    {
        Log.LogWarning("Phiên đăng nhập hết hạn");
        // The engine stops before logout and restarts afterwards, so it starts without credentials
        // and reports that login is needed.
        await Engine.StopAsync();
        Auth.Logout();
        Account.ClearLicense();
        Bridge.Emit("auth.sessionExpired", Auth.GetState());
        this.Warning("Phiên đăng nhập đã hết hạn", "Đăng nhập lại để tiếp tục cập nhật dữ liệu và dùng Quant AI.");
        await StartDataAsync();
    }

    private async Task OnSessionKickedAsync(string message)
    {
        Log.LogWarning("Phiên bị đóng: {Message}", message);
        await Engine.StopAsync();
        // Unlike expiry, this path doesn't log out or restart the engine. It forces the login
        // prompt and puts the message into the engine status through ReportBlocked.
        Settings.UpdateState(s => s.ForceLoginPrompt = true);
        Engine.ReportBlocked(message);
        Bridge.Emit("auth.sessionKicked", new { message });
        this.Warning("Đã dừng cập nhật dữ liệu", message);
    }

    // ---------------------------------------------------------------- lifecycle

    public void Start()
    {
        Log.LogInformation("TelriDex MetaKit {Version} khởi động (dữ liệu app: {Root})", InformationalVersion, Paths.Root);
        // A failure to record the app path for the plugin is logged, and startup continues.
        try { Registry.SetAppInfo(Environment.ProcessPath!, AppVersion); }
        catch (Exception ex) { Log.LogWarning(ex, "Không ghi được đường dẫn app cho plugin"); }

        Tray = new TrayIcon(ShowWindow, view => Navigate(new NavigateRequest(view)),
            () => MainWindow.OpenExternal(Endpoints.HelpUrl), () => _ = QuitAsync());
        Window = new MainWindow(this, _options.DevTools);
        // The window is always created but shown only when not started minimized.
        if (!_options.Minimized) ShowWindow();

        _instance.Listen();
        // A command given at startup is handled like a pipe message. If the page isn't attached
        // yet, it waits in _pendingNavigate.
        if (!string.IsNullOrWhiteSpace(_options.PipeCommand)) OnPipeMessage(_options.ToPipeMessage());

        Account.Start();
        Updates.Start();
        _statusTimer.Start();
        // Runs on the thread pool so the UI thread isn't held while the engine starts.
        _ = Task.Run(StartDataAsync);
    }

    /// <summary>
    /// Safe to call from any thread because the work is queued on the dispatcher.
    /// </summary>
    public void ShowWindow() => _app.Dispatcher.InvokeAsync(() => Window?.ShowAndActivate());

    /// <summary>Bắt đầu cập nhật dữ liệu theo thiết lập hiện tại (engine tự báo cần đăng nhập/thư mục).</summary>
    public async Task StartDataAsync()
    {
        // Start errors are logged rather than thrown, and status is emitted either way.
        try { await Engine.StartAsync(); }
        catch (Exception ex) { Log.LogError(ex, "Không khởi động được cập nhật dữ liệu"); }
        await _app.Dispatcher.InvokeAsync(EmitStatus);
    }

    public async Task OnLoggedInAsync()
    {
        // A failed account refresh doesn't block restarting the engine with the new login.
        try { await Account.RefreshAsync(); }
        catch (Exception ex) { Log.LogWarning(ex, "Làm mới tài khoản sau đăng nhập lỗi"); }
        await Engine.StopAsync();
        await StartDataAsync();
    }

    public async Task LogoutAsync()
    {
        await Engine.StopAsync();
        Auth.Logout();
        Account.ClearLicense();
        await StartDataAsync();
    }

    /// <summary>Cài bản cập nhật đã tải ngay (mở lại app sau khi cài).</summary>
    public OperationResultDto InstallUpdateNow()
    {
        // If no installer launches, returns the update status message or a default text, and the
        // app keeps running.
        if (!Updates.LaunchInstaller(relaunch: true))
            return new OperationResultDto(false, Updates.GetStatus().Message ?? "Chưa có bản cập nhật để cài.");
        _ = QuitAsync();
        return new OperationResultDto(true, "Đang cài bản cập nhật — MetaKit sẽ tự mở lại.");
    }

    public async Task QuitAsync()
    {
        // Second and later calls return at once.
        if (Interlocked.Exchange(ref _quitting, 1) == 1) return;
        Log.LogInformation("Thoát");
        // Stopping the timer and saving bounds touch WPF objects, so they run on the dispatcher.
        // Bounds are saved only once the window has loaded.
        await _app.Dispatcher.InvokeAsync(() =>
        {
            _statusTimer.Stop();
            if (Window?.IsLoaded == true) Window.SaveBounds();
        });
        try { await Engine.StopAsync(); }
        catch (Exception ex) { Log.LogWarning(ex, "Dừng cập nhật dữ liệu lỗi"); }
        // Called after the engine has stopped and before the app shuts down.
        Updates.ApplyOnExit();
        await _app.Dispatcher.InvokeAsync(() =>
        {
            // AllowClose is called before Close, and Shutdown then ends the WPF application.
            Window?.AllowClose();
            Window?.Close();
            _app.Shutdown();
        });
    }

    /// <summary>Windows đăng xuất/tắt máy: lưu lại, dừng ghi dữ liệu, không cài cập nhật.</summary>
    public void ShutdownForSessionEnd()
    {
        // Sets the flag so a later QuitAsync does nothing. This path is synchronous and never
        // calls ApplyOnExit.
        Interlocked.Exchange(ref _quitting, 1);
        Log.LogInformation("Windows kết thúc phiên");
        _statusTimer.Stop();
        if (Window?.IsLoaded == true) Window.SaveBounds();
        // Task.Run starts StopAsync without the UI synchronization context, so blocking here can't
        // deadlock on its continuations. The wait is capped at five seconds.
        try { Task.Run(Engine.StopAsync).Wait(TimeSpan.FromSeconds(5)); }
        catch (Exception ex) { Log.LogWarning(ex, "Dừng cập nhật dữ liệu lỗi"); }
    }

    public void Dispose()
    {
        _statusTimer.Stop();
        Account.Dispose();
        Updates.Dispose();
        BarsWatcher.Dispose();
        Session.Dispose();
        Tray?.Dispose();
        // The engine is disposed before MetaStock inside one task, with a five-second limit on
        // both together.
        try { Task.Run(async () => { await Engine.DisposeAsync(); await MetaStock.DisposeAsync(); }).Wait(TimeSpan.FromSeconds(5)); }
        catch (Exception ex) { Log.LogWarning(ex, "Đóng dịch vụ lỗi"); }
        _instance.Dispose();
        InstallerMutex.Release();
        _logs.Dispose();
        // The log is flushed last, so failures logged during earlier steps are still written.
        Serilog.Log.CloseAndFlush();
    }
}
