/*
 * Exposes the app's features to the UI as named bridge methods, each a small handler that closes
 * over the single AppHost passed to Register. The handlers fall into three groups: app shell and
 * settings, market data with custom indices and AmiBroker integration, and the AI studio with its
 * conversations, strategies and backtest runs. Settings changes always pass through Validate,
 * EnsureSomeSymbolTypeEnabled and ApplyAsync; ApplyAsync compares the old and new settings to
 * decide whether the data engine restarts, applies changes in place, or does nothing. Rule breaks
 * are thrown as BridgeException with a dotted code and a user message, while some AmiBroker
 * actions return an OperationResultDto with Ok false instead. The AFL catalog DTO is built once
 * and kept in a static field.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using Microsoft.Extensions.Logging;
using TelriDex.MetaKit.AI.Llm;
using TelriDex.MetaKit.AI.Studio;
using TelriDex.MetaKit.Afl.Analysis;
using TelriDex.MetaKit.Afl.Catalog;
using TelriDex.MetaKit.AmiBroker;
using TelriDex.MetaKit.AmiBroker.Runs;
using TelriDex.MetaKit.App.Services;
using TelriDex.MetaKit.App.Shell;
using TelriDex.MetaKit.Contracts;
using TelriDex.MetaKit.Contracts.Storage;
using TelriDex.MetaKit.Core.Auth;
using TelriDex.MetaKit.Core.Common;
using TelriDex.MetaKit.Core.Integration;
using TelriDex.MetaKit.Core.Settings;
using TelriDex.MetaKit.Data.Explorer;
using TelriDex.MetaKit.Data.Indices;
using TelriDex.MetaKit.Data.Storage;

namespace TelriDex.MetaKit.App.Bridge;

/// <summary>Đăng ký các method bridge.v1 của MetaKit.</summary>
public static class BridgeMethods
{
    /// <summary>
    /// Filled by the first afl.catalog call and reused by every later call, so catalog changes made
    /// after that first build are not reflected in it.
    /// </summary>
    private static AflCatalogDto? _catalogDto;

    /// <summary>
    /// Every handler registered here keeps a reference to h, so h must be fully built before this
    /// runs.
    /// </summary>
    public static void Register(AppHost h)
    {
        RegisterApp(h);
        RegisterData(h);
        RegisterAi(h);
    }

    private static Task<object?> Done() => Task.FromResult<object?>(null);

    /// <summary>
    /// Any architecture other than X86 or Arm64 is reported as "x64". FirstRun is the inverse of
    /// OnboardingCompleted. app.getInfo, app.setMode and app.exportDiagnostics all build their
    /// result here.
    /// </summary>
    internal static AppInfoDto AppInfo(AppHost h) => new()
    {
        Version = h.Version,
        InformationalVersion = h.InformationalVersion,
        Arch = RuntimeInformation.ProcessArchitecture switch
        {
            Architecture.X86 => "x86",
            Architecture.Arm64 => "arm64",
            _ => "x64",
        },
        Mode = h.Settings.Current.Mode,
        FirstRun = !h.Settings.Current.OnboardingCompleted,
        DataDir = h.Settings.Current.DataDir,
        Offline = false,
        LogsDir = h.Paths.Logs,
        Legacy = h.LegacyImport.GetInfo(),
    };

    private static void RegisterApp(AppHost h)
    {
        BridgeHost b = h.Bridge;

        b.Map("app.getInfo", () => AppInfo(h));
        // Handlers for methods with no result return null, and the bridge sends that back as the
        // response value.
        b.Map<UrlParams>("app.openExternal", p => { MainWindow.OpenExternal(p.Url); return null; });
        b.Map<PathParams>("app.openPath", p => { OpenPath(p.Path); return null; });
        b.MapAsync<PickFolderParams>("app.pickFolder", async p => await h.Dialogs.PickFolderAsync(p.Initial, p.Title));
        b.MapAsync<PickFileParams>("app.pickFile", async p =>
        {
            string? path = await h.Dialogs.PickFileAsync(p.Title, p.Filters);
            // A cancelled dialog gives null. Otherwise the whole file is read at once, so the UI
            // gets the path, the bare file name and the content in one reply.
            return path is null ? null : new PickedFileDto { Path = path, Name = Path.GetFileName(path), Content = Dialogs.ReadText(path) };
        });
        b.MapAsync<SaveFileParams>("app.saveFile", async p =>
        {
            // A blank DefaultName falls back to "export.txt", and null Content is written as an
            // empty file. The chosen path is returned so the UI can show it; null means the user
            // cancelled.
            string? path = await h.Dialogs.SaveFileAsync(string.IsNullOrWhiteSpace(p.DefaultName) ? "export.txt" : p.DefaultName, p.Filters);
            if (path is null) return null;
            Dialogs.WriteText(path, p.Content ?? "");
            return path;
        });
        b.MapAsync<ModeParams>("app.setMode", async p =>
        {
            // This is checked before UpdateSettingsAsync runs, even though Validate repeats the
            // check. The new AppInfo is returned so the UI sees the mode that was actually stored.
            if (p.Mode is not ("full" or "aiOnly"))
                throw new BridgeException("settings.invalid", "Chế độ không hợp lệ.");
            await UpdateSettingsAsync(h, s => s.Mode = p.Mode);
            return AppInfo(h);
        });
        b.Map("app.hideToTray", () =>
        {
            // The hide is queued on the WPF dispatcher and the handler returns at once. When
            // h.Window is null, nothing happens.
            Application.Current.Dispatcher.BeginInvoke(new Action(() => h.Window?.HideToTray()));
            return null;
        });
        // The quit task is started but not awaited, so the reply is sent before shutdown finishes.
        b.Map("app.quit", () => { h.QuitAsync(); return null; });
        b.Map("app.openLogs", () => { OpenPath(h.Paths.Logs); return null; });
        b.Map("app.openHelp", () => { MainWindow.OpenExternal(h.Endpoints.HelpUrl); return null; });

        b.Map("app.getUpdateStatus", () => h.Updates.GetStatus());
        b.MapAsync("app.checkForUpdates", async () => await h.Updates.CheckNowAsync());
        b.Map("app.installUpdate", () => h.InstallUpdateNow());

        b.MapAsync("app.exportDiagnostics", async () =>
        {
            // The suggested name carries the local time, such as
            // MetaKit-chan-doan-yyyyMMdd-HHmm.zip. Nothing is gathered if the user cancels the
            // dialog.
            string? path = await h.Dialogs.SaveFileAsync(
                $"MetaKit-chan-doan-{DateTime.Now:yyyyMMdd-HHmm}.zip",
                new[] { new FileFilterDto { Name = "Gói chẩn đoán", Extensions = new List<string> { "zip" } } });
            if (path is null) return null;
            // The AmiBroker status is fetched before writing, so the archive holds app info,
            // engine status, AmiBroker status and the current settings taken at the same moment.
            AmiStatusView ami = await h.AmiStatus.GetAsync();
            DiagnosticsExporter.Write(path, h.Paths, AppInfo(h), h.Engine.GetStatus(), ami, h.Settings.Current);
            return path;
        });

        b.Map("legacy.getInfo", () => h.LegacyImport.GetInfo());
        b.MapAsync("legacy.import", async () =>
        {
            // A copy is taken before Import because the import can change stored settings. The
            // engine then gets both the old and the new settings, and data start-up is launched
            // without being awaited.
            AppSettings before = h.Settings.Current.Clone();
            LegacyImportResultDto result = h.LegacyImport.Import();
            await h.Engine.ApplySettingsAsync(before, h.Settings.Current);
            _ = Task.Run(h.StartDataAsync);
            return result;
        });
        b.MapAsync("legacy.closeMetaKit5", async () =>
        {
            // The close runs on the thread pool. Data start-up is scheduled 1.5 seconds later and
            // not awaited. Both outcomes report success; only the message differs depending on
            // whether any process was closed.
            int closed = await Task.Run(h.Legacy.CloseRunning);
            _ = Task.Run(async () => { await Task.Delay(1500); await h.StartDataAsync(); });
            return closed > 0
                ? new OperationResultDto(true, "Đã đóng MetaKit 5. MetaKit 6 sẽ đảm nhận việc cập nhật dữ liệu.")
                : new OperationResultDto(true, "MetaKit 5 không chạy.");
        });

        b.Map("auth.getState", () => h.Auth.GetState());
        b.MapAsync<BrowserLoginParams>("auth.loginWithBrowser", async p =>
        {
            // A login prompt is forced if the caller asks for one or the stored state flag is set.
            // The flag is cleared only after the login call returns without throwing.
            bool forceLogin = p.ForceLogin || h.Settings.State.ForceLoginPrompt;
            AuthStateView state = await h.Auth.LoginWithBrowserAsync(url => MainWindow.TryOpenExternal(url.AbsoluteUri), forceLogin);
            h.Settings.UpdateState(s => s.ForceLoginPrompt = false);
            h.ShowWindow();
            await h.OnLoggedInAsync();
            // Fresh state is read after OnLoggedInAsync, which may have changed it; the state
            // returned by the login call is used only when that read gives null.
            return h.Auth.GetState() ?? state;
        });
        b.Map("auth.reopenBrowserLogin", () => h.Auth.ReopenBrowserLogin(url => MainWindow.TryOpenExternal(url.AbsoluteUri)));
        b.Map("auth.cancelBrowserLogin", () => { h.Auth.CancelBrowserLogin(); return null; });
        b.MapAsync("auth.logout", async () => { await h.LogoutAsync(); return null; });
        b.Map("auth.openRegister", () => { MainWindow.OpenExternal(h.Endpoints.RegisterUrl); return null; });
        b.Map("account.openPurchase", () => { MainWindow.OpenExternal(h.Endpoints.PurchaseUrl); return null; });
        b.MapAsync("account.refresh", async () => { await h.Account.RefreshAsync(); return h.Auth.GetState(); });

        b.Map("settings.get", () => h.Settings.Current);
        // Takes the raw JSON so a partial patch can be applied. Anything other than a JSON object
        // is rejected before parsing.
        b.MapRaw("settings.update", async raw =>
        {
            if (raw.ValueKind != JsonValueKind.Object)
                throw new BridgeException("bridge.invalidParams", "Thiết lập không hợp lệ.");
            // The current settings are serialized and the patch is merged over them, so properties
            // missing from the patch keep their stored values.
            JsonObject patch = JsonNode.Parse(raw.GetRawText()) as JsonObject ?? new JsonObject();
            JsonObject merged = JsonSerializer.SerializeToNode(h.Settings.Current, JsonDefaults.Web) as JsonObject ?? new JsonObject();
            Merge(merged, patch);
            // The merged tree must deserialize back into AppSettings. A null result is reported as
            // invalid settings.
            var next = JsonSerializer.Deserialize<AppSettings>(merged, JsonDefaults.Web)
                       ?? throw new BridgeException("settings.invalid", "Thiết lập không hợp lệ.");
            Validate(next);
            EnsureSomeSymbolTypeEnabled(h, next);
            // The response carries the settings as stored, not the submitted ones, so values that
            // Validate reset (theme, reasoning effort) or normalized (DataDir) show up corrected.
            var (reloaded, message) = await ApplyAsync(h, next);
            return new SettingsUpdateResultDto { Settings = h.Settings.Current, ReloadTriggered = reloaded, Message = message };
        });
        b.Map<PathParams>("settings.checkDataDir", p => CheckDataDir(p.Path));
    }

    /// <summary>Gộp patch vào đối tượng đích. Riêng symbolTypes được thay thế nguyên khối thay vì gộp sâu.</summary>
    private static void Merge(JsonObject target, JsonObject patch)
    {
        // Nested objects merge key by key. For example, a stored ai {model:"a",
        // reasoningEffort:"low"} patched with ai {reasoningEffort:"high"} keeps model "a". A
        // symbolTypes patch {"fund":false} replaces the whole map, so types not listed in it are
        // dropped. A null value in the patch sets the key to null.
        foreach ((string key, JsonNode? node) in patch)
        {
            if (node is JsonObject child
                && target[key] is JsonObject existing
                && key != "symbolTypes")
            {
                Merge(existing, child);
            }
            else
            {
                // The node is cloned because a JsonNode can belong to only one parent, and it
                // still belongs to the patch.
                target[key] = node?.DeepClone();
            }
        }
    }

    /// <summary>
    /// When the catalog has no main types yet, nothing is checked. Once types are known, at least
    /// one of them must be enabled in the candidate settings.
    /// </summary>
    private static void EnsureSomeSymbolTypeEnabled(AppHost h, AppSettings s)
    {
        List<SymbolType> types = h.Catalog.MainTypes;
        if (types.Count > 0 && !types.Any(t => s.IsSymbolTypeEnabled(t.Type)))
            throw new BridgeException("settings.invalid", "Chọn ít nhất một loại mã để cập nhật.");
    }

    /// <summary>So bằng giá trị — dictionary hai chiều bằng nhau dù cùng thứ tự hay khác.</summary>
    private static bool SameSymbolTypes(AppSettings a, AppSettings b)
        => a.SymbolTypes.Count == b.SymbolTypes.Count && a.SymbolTypes.All(kv => b.SymbolTypes.TryGetValue(kv.Key, out bool v) && v == kv.Value);

    /// <summary>Bắt lỗi thiết lập sai rõ ràng ngay tại bridge — không để ghi ra file với giá trị vô nghĩa.</summary>
    private static void Validate(AppSettings s)
    {
        // Only an invalid Mode is an error. An unknown Theme or ReasoningEffort is quietly reset
        // to "system" or "medium".
        if (s.Mode is not ("full" or "aiOnly"))
            throw new BridgeException("settings.invalid", "Chế độ không hợp lệ.");
        if (s.Theme is not ("system" or "light" or "dark"))
            s.Theme = "system";
        if (s.Ai.ReasoningEffort is not ("low" or "medium" or "high"))
            s.Ai.ReasoningEffort = "medium";
        // A non-blank DataDir is trimmed and turned into a full path before it is checked, so
        // relative input is stored as an absolute path. A blank DataDir is left as it is.
        if (!string.IsNullOrWhiteSpace(s.DataDir))
        {
            s.DataDir = Path.GetFullPath(s.DataDir.Trim());
            if (!DataPaths.IsValidDataDir(s.DataDir, out string? why))
                throw new BridgeException("settings.invalidDataDir", why ?? "Thư mục dữ liệu không hợp lệ.");
        }
        // Allowed ranges: InitialEquity, RoundLot and MaxOpenPositions above 0; PositionSizePct
        // above 0 and at most 100; the commission, tax, hold-bar and average-value fields at least
        // 0.
        var bt = s.Backtest;
        if (bt.InitialEquity <= 0 || bt.CommissionPct < 0 || bt.SellTaxPct < 0 || bt.RoundLot <= 0
            || bt.MaxOpenPositions <= 0 || bt.PositionSizePct <= 0 || bt.PositionSizePct > 100
            || bt.MinHoldBars < 0 || bt.MinAvgValueBillion < 0)
            throw new BridgeException("settings.invalid", "Thiết lập backtest không hợp lệ (vốn, phí, lô, số vị thế, % vốn phải là số dương hợp lý).");
        // A preferred AmiBroker folder is accepted only if Broker.exe sits directly inside it. A
        // blank value skips the check.
        if (!string.IsNullOrWhiteSpace(s.Amibroker.PreferredPath)
            && !File.Exists(Path.Combine(s.Amibroker.PreferredPath, "Broker.exe")))
            throw new BridgeException("settings.invalid", "Thư mục AmiBroker không có Broker.exe.");
    }

    /// <summary>
    /// Changes a clone, so stored settings stay untouched if validation throws.
    /// </summary>
    private static async Task<(bool Reload, string? Message)> UpdateSettingsAsync(AppHost h, Action<AppSettings> mutate)
    {
        AppSettings next = h.Settings.Current.Clone();
        mutate(next);
        Validate(next);
        EnsureSomeSymbolTypeEnabled(h, next);
        return await ApplyAsync(h, next);
    }

    /// <summary>
    /// Returns whether a data reload was triggered and an optional user message. Both
    /// settings.update and UpdateSettingsAsync end here.
    /// </summary>
    private static async Task<(bool Reload, string? Message)> ApplyAsync(AppHost h, AppSettings next)
    {
        // The old values are copied before the update so that each change can be detected
        // afterwards.
        AppSettings before = h.Settings.Current.Clone();

        // Only these properties are copied from next. Any other AppSettings property keeps its
        // stored value, even if the patch contained it.
        h.Settings.Update(s =>
        {
            s.DataDir = next.DataDir;
            s.UpdateTick = next.UpdateTick;
            s.UpdateMinute = next.UpdateMinute;
            s.UpdateMetaStock = next.UpdateMetaStock;
            s.SymbolTypes = next.SymbolTypes;
            s.Theme = next.Theme;
            s.Language = next.Language;
            s.StartWithWindows = next.StartWithWindows;
            s.MinimizeToTray = next.MinimizeToTray;
            s.OnboardingCompleted = next.OnboardingCompleted;
            s.Mode = next.Mode;
            s.Ai = next.Ai;
            s.Backtest = next.Backtest;
            s.Amibroker = next.Amibroker;
        });
        // This is the live settings object after the update. It is compared against the earlier
        // copy below.
        AppSettings after = h.Settings.Current;

        // The Windows startup entry is touched only when the option actually changed, and only if
        // the process path is known. A failure is logged and the other settings still apply.
        if (before.StartWithWindows != after.StartWithWindows)
        {
            string? exe = Environment.ProcessPath;
            if (exe is not null)
            {
                try { StartupRegistration.Apply(after.StartWithWindows, exe); }
                catch (Exception ex) { h.Log.LogWarning(ex, "Không đặt được khởi động cùng Windows"); }
            }
        }

        bool reload = false;
        string? message = null;
        // Runs only when MetaStock updating goes from off to on. Any text it returns becomes the
        // message, and a reload notice will not overwrite it.
        if (!before.UpdateMetaStock && after.UpdateMetaStock)
            message = await EnsureMetaLibAsync(h);

        // Any of these changes requires the engine to be restarted or reconfigured.
        bool needRestart =
            before.DataDir != after.DataDir ||
            before.UpdateTick != after.UpdateTick ||
            before.UpdateMinute != after.UpdateMinute ||
            before.UpdateMetaStock != after.UpdateMetaStock ||
            before.Mode != after.Mode;
        // A change in symbol types matters only while the engine is running; when it is stopped,
        // the next start reads the new types anyway.
        bool typesChanged = !SameSymbolTypes(before, after) && h.Engine.IsRunning;

        if (needRestart || typesChanged)
        {
            // A mode change, or an engine that is not running, leads to a full stop and start, and
            // a reload is reported only in "full" mode. Otherwise the running engine applies the
            // difference and reports whether it reloads. For example, a new DataDir with the same
            // mode on a running engine takes the ApplySettingsAsync path.
            if (before.Mode != after.Mode || !h.Engine.IsRunning)
            {
                await h.Engine.StopAsync();
                await h.StartDataAsync();
                reload = after.Mode == "full";
            }
            else
            {
                reload = await h.Engine.ApplySettingsAsync(before, after);
            }
            if (reload && message is null)
                message = before.DataDir != after.DataDir
                    ? "Đã đổi thư mục dữ liệu — MetaKit đang tải lại dữ liệu vào thư mục mới."
                    : "Đã áp dụng — MetaKit đang tải bổ sung dữ liệu.";
        }

        return (reload, message);
    }

    private static async Task<string?> EnsureMetaLibAsync(AppHost h)
    {
        // Returns null when nothing more is needed and a user message otherwise.
        if (!MetaStockSink.IsInstalled) return "Bản cài này chưa có cầu nối MetaStock.";
        // If the MetaStock sink is in an error state that mentions MetaLib, registration is run
        // again even though MetaLib already looks registered.
        bool needsRights = h.MetaStock.State == "error"
                           && (h.MetaStock.Message?.Contains("MetaLib", StringComparison.OrdinalIgnoreCase) ?? false);
        if (!needsRights && MetaLibRegistration.IsRegistered) return null;
        // Registration goes through ElevatedTasks. A failed result passes its message back to
        // ApplyAsync.
        OperationResultDto result = await ElevatedTasks.RunAsync(new ElevatedTask { Kind = "registerMetaLib" });
        return result.Ok ? null : result.Message;
    }

    /// <summary>
    /// Checks a folder for the picker without throwing. Ok is false only for a blank path, a path
    /// that cannot be resolved, or a folder IsValidDataDir rejects; any other finding becomes an
    /// informational Message.
    /// </summary>
    private static DataDirCheckDto CheckDataDir(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return new DataDirCheckDto { Ok = false, Message = "Chưa chọn thư mục." };
        string full;
        try { full = Path.GetFullPath(path.Trim()); }
        catch { return new DataDirCheckDto { Ok = false, Message = "Đường dẫn không hợp lệ." }; }
        if (!DataPaths.IsValidDataDir(full, out string? why))
            return new DataDirCheckDto { Ok = false, Message = why ?? "Thư mục không hợp lệ." };

        double? freeGb = null;
        try
        {
            string? root = Path.GetPathRoot(full);
            if (root is not null)
                freeGb = Math.Round(new DriveInfo(root).AvailableFreeSpace / 1024.0 / 1024 / 1024, 1);
        }
        catch { }

        bool hasData = false;
        try
        {
            string dataDir = Path.Combine(full, "AmiBroker");
            // Existing data means at least one .dat file anywhere under the AmiBroker subfolder.
            // Errors while scanning count as no data.
            hasData = Directory.Exists(dataDir) && Directory.EnumerateFiles(dataDir, "*.dat", SearchOption.AllDirectories).Any();
        }
        catch { }

        string? message = null;
        // A missing folder and existing data rule each other out, because a missing folder cannot
        // contain files. The low-space warning is appended to whichever message was set.
        if (!Directory.Exists(full)) message = "Thư mục chưa tồn tại — sẽ được tạo mới.";
        else if (hasData) message = "Thư mục đã có dữ liệu AmiBroker — MetaKit chỉ tải phần còn thiếu.";
        if (freeGb is double free && free < 5)
            message = (message is null ? "" : message + " ") + $"Ổ đĩa chỉ còn {free:0.#} GB trống; dữ liệu đầy đủ có thể cần vài GB.";
        return new DataDirCheckDto { Ok = true, Message = message, HasExistingData = hasData, FreeSpaceGb = freeGb };
    }

    /// <summary>
    /// A folder opens in Explorer and a file opens its folder with the file selected. A blank path
    /// does nothing, and a path that does not exist throws notFound.
    /// </summary>
    internal static void OpenPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        if (Directory.Exists(path))
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{path}\"") { UseShellExecute = true });
        else if (File.Exists(path))
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true });
        else
            throw new BridgeException("notFound", "Không tìm thấy: " + path);
    }

    /// <summary>
    /// Used by the data handlers that need files on disk. Null and empty both throw data.noDataDir.
    /// </summary>
    private static string RequireDataDir(AppHost h) =>
        h.Settings.Current.DataDir is { Length: > 0 } d ? d
            : throw new BridgeException("data.noDataDir", "Chưa chọn thư mục dữ liệu.");

    /// <summary>
    /// Matching is exact and case-sensitive: only "Tick" and "Minute" are recognized. Anything
    /// else, including null or "tick", gives EOD.
    /// </summary>
    private static DataKind ParseKind(string? kind) => kind switch
    {
        nameof(DataKind.Tick) => DataKind.Tick,
        nameof(DataKind.Minute) => DataKind.Minute,
        _ => DataKind.EOD,
    };

    /// <summary>
    /// A null symbol list becomes an empty list, so the UI always gets an array.
    /// </summary>
    private static CustomIndexDto ToDto(CustomIndex i) => new()
    {
        Id = i.ID,
        Symbol = i.Symbol,
        Name = i.Name,
        Symbols = i.SymbolsInIndex?.ToList() ?? new List<string>(),
    };

    private static void RegisterData(AppHost h)
    {
        BridgeHost b = h.Bridge;

        b.Map("data.getStatus", () => h.Engine.GetStatus());
        b.Map("data.reloadAll", () =>
        {
            // A reload is refused unless the engine is running.
            if (!h.Engine.IsRunning) throw new BridgeException("data.notRunning", "Cập nhật dữ liệu chưa chạy (cần đăng nhập, chọn thư mục và không ở chế độ chỉ AI).");
            h.Engine.ReloadAll();
            return null;
        });
        b.MapAsync("data.getSymbolTypes", async () => await GetSymbolTypesAsync(h));
        // The limit defaults to 30 and is clamped to 1 to 200, so 0 becomes 1 and 1000 becomes
        // 200. A blank type searches every type.
        b.Map<SearchSymbolsParams>("data.searchSymbols",
            p => h.Catalog.Search(p.Query ?? "", string.IsNullOrWhiteSpace(p.Type) ? null : p.Type, Math.Clamp(p.Limit ?? 30, 1, 200)));
        b.Map<TypeParams>("data.listSymbols", p => h.Catalog.SymbolsOfType(p.Type));
        b.Map<GetBarsParams>("data.getBars", p =>
        {
            string dir = RequireDataDir(h);
            if (string.IsNullOrWhiteSpace(p.Symbol) || string.IsNullOrWhiteSpace(p.Type))
                throw new BridgeException("bridge.invalidParams", "Thiếu mã hoặc loại mã.");
            // The symbol is trimmed and upper-cased before lookup, and the bar limit defaults to
            // 65,000.
            return h.Explorer.GetBars(dir, p.Symbol.Trim().ToUpperInvariant(), p.Type, ParseKind(p.Kind), p.From, p.To, p.Limit ?? 65_000);
        });
        b.Map<WatchBarsParams>("data.watchBars", p =>
        {
            // The watched items are replaced as a whole set; they are not added to the current
            // list.
            h.BarsWatcher.SetWatched(p.Items);
            return null;
        });
        b.MapAsync("data.getHealth", async () =>
        {
            string dir = RequireDataDir(h);
            AppSettings settings = h.Settings.Current;
            // Settings are read once before the thread-pool work starts, so the health scan uses
            // the settings object that was current when the call arrived.
            return await Task.Run(() => h.Explorer.GetHealth(dir, settings.IsSymbolTypeEnabled));
        });
        b.Map<OpenFolderParams>("data.openFolder", p =>
        {
            string dir = RequireDataDir(h);
            string target = dir;
            // With a kind or a type, the target is DataDir\AmiBroker\<kind folder>[\<type>]. A
            // type with no kind uses the EOD folder, because ParseKind falls back to EOD.
            if (!string.IsNullOrWhiteSpace(p.Kind) || !string.IsNullOrWhiteSpace(p.Type))
            {
                DataKind kind = ParseKind(p.Kind);
                target = Path.Combine(dir, "AmiBroker", DataPaths.KindFolder(kind));
                if (!string.IsNullOrWhiteSpace(p.Type)) target = Path.Combine(target, p.Type!);
            }
            // If the computed subfolder does not exist, the data folder itself is opened instead.
            OpenPath(Directory.Exists(target) ? target : dir);
            return null;
        });

        // Listing needs no membership check; saving, deleting and calculating do.
        b.Map("indices.list", () => h.Indices.List().Select(ToDto).ToList());
        b.Map<IndexSaveParams>("indices.save", p =>
        {
            RequireCustomIndices(h);
            // Stock symbols are matched without regard to case and passed to Save, so the index
            // store can check members against them.
            HashSet<string> stockSymbols = new(
                h.Catalog.SymbolsOfType("stock").Select(s => s.Symbol),
                StringComparer.OrdinalIgnoreCase);
            return ToDto(h.Indices.Save(
                new CustomIndex { ID = p.Id ?? "", Symbol = p.Symbol, Name = p.Name, SymbolsInIndex = (p.Symbols ?? new List<string>()).ToArray() },
                stockSymbols));
        });
        b.Map<IdParams>("indices.delete", p =>
        {
            RequireCustomIndices(h);
            h.Indices.Delete(p.Id);
            return null;
        });
        b.Map<IndexCalcParams>("indices.calculate", p =>
        {
            RequireCustomIndices(h);
            // The stock type must already be in the catalog; without it the calculation cannot
            // start and the caller is asked to retry.
            SymbolType? stockType = h.Catalog.GetType("stock")
                ?? throw new BridgeException("data.notReady", "Danh mục mã chưa tải xong — thử lại sau ít phút.");
            if (h.Indices.List().Count == 0)
                throw new BridgeException("indices.invalid", "Bạn chưa tạo chỉ số nào.");
            // A BaseDate above 19,000,000 is used as given; anything else, such as 0, is replaced
            // by 20,000,101.
            int baseDate = p.BaseDate > 19_000_000 ? p.BaseDate : 20_000_101;
            // Progress<T> captures the synchronization context of this handler, so its reports are
            // posted through that context as indices.progress events.
            IProgress<IndexProgressView> progress = new Progress<IndexProgressView>(v => h.Bridge.Emit("indices.progress", v));
            // The calculation runs in the background and the call returns null at once. The final
            // Done event, whether success or failure, is how the UI learns the outcome.
            _ = Task.Run(async () =>
            {
                try
                {
                    await h.Indices.CalculateAsync((float)p.BaseValue, baseDate, stockType,
                        h.Settings.Current.UpdateMetaStock, progress);
                    // A round-trip timestamp is saved in state (read back by
                    // indices.getLastCalculated) and also sent in the final event.
                    string at = DateTime.Now.ToString("o", CultureInfo.InvariantCulture);
                    h.Settings.UpdateState(s => s.LastCalculatedIndicesAt = at);
                    // Marks the "custom" type so watched bars of that type pick up the new values.
                    h.BarsWatcher.MarkType("custom");
                    h.Bridge.Emit("indices.progress", new IndexProgressView
                    {
                        Message = "Đã tính xong các chỉ số.",
                        Percent = 100,
                        Done = true,
                        LastCalculatedAt = at,
                    });
                }
                catch (Exception ex)
                {
                    h.Log.LogWarning(ex, "Tính chỉ số tự tạo lỗi");
                    // Failures are logged and sent as a Done event that carries the error text.
                    // Nothing is rethrown from the background task.
                    h.Bridge.Emit("indices.progress", new IndexProgressView { Message = "Tính chỉ số thất bại.", Percent = 100, Done = true, Error = ex.Message });
                }
            });
            return null;
        });
        b.Map("indices.getLastCalculated", () => h.Settings.State.LastCalculatedIndicesAt);

        b.MapAsync("amibroker.getStatus", async () => await h.AmiStatus.GetAsync(forceRefresh: true));
        b.MapAsync<InstallPluginParams>("amibroker.installPlugin", async p => await InstallPluginAsync(h, p.Path, p.Close));
        b.MapAsync<PathParams>("amibroker.installScripts", async p => await InstallScriptsAsync(h, p.Path));
        b.MapAsync<PathParams>("amibroker.registerOle", async p =>
        {
            // The path must match a located AmiBroker install, and that is checked before the
            // already-registered shortcut.
            AmiInstallView install = FindInstall(h, p.Path);
            if (AmiBrokerSession.IsOleRegistered())
                return new OperationResultDto(true, "Máy chủ OLE của AmiBroker đã được đăng ký.");
            OperationResultDto result = await ElevatedTasks.RunAsync(new ElevatedTask
            {
                Kind = "registerAmiBrokerOle",
                AmiDir = install.Path,
                Bitness = install.Bitness,
            });
            // Status is refreshed and broadcast after the elevated attempt, so other views update
            // whether or not the attempt succeeded.
            AmiStatusView status = await h.AmiStatus.GetAsync(forceRefresh: true);
            h.Bridge.Emit("amibroker.status", status);
            return Op(result);
        });
        b.MapAsync<SymbolParams>("amibroker.openChart", async p =>
        {
            // Only a blank symbol throws. Failures while opening the chart are returned as Ok
            // false with a description.
            if (string.IsNullOrWhiteSpace(p.Symbol)) throw new BridgeException("bridge.invalidParams", "Thiếu mã.");
            try
            {
                await h.Session.OpenChartAsync(p.Symbol.Trim().ToUpperInvariant());
                return new OperationResultDto(true, "Đã mở biểu đồ " + p.Symbol.ToUpperInvariant() + " trong AmiBroker.");
            }
            catch (Exception ex)
            {
                return new OperationResultDto(false, "Không mở được biểu đồ: " + AmiBrokerSession.Describe(ex));
            }
        });
        b.MapAsync<FormulaParams>("amibroker.saveFormula", async p => Op(await h.AmiActions.SaveFormulaAsync(p.Name, p.Code)));
        // A blank name becomes "TelriDex AI". Symbols are trimmed, upper-cased, stripped of blanks
        // and deduplicated, so [" fpt", "FPT", ""] becomes ["FPT"].
        b.MapAsync<WatchlistParams>("amibroker.createWatchlist", async p => Op(await h.AmiActions.CreateWatchlistAsync(
            string.IsNullOrWhiteSpace(p.Name) ? "TelriDex AI" : p.Name,
            (p.Symbols ?? new List<string>()).Select(s => s.Trim().ToUpperInvariant()).Where(s => s.Length > 0).Distinct().ToList())));
        b.MapAsync<RunRequestModel>("amibroker.openAnalysis", async p => Op(await h.AmiActions.OpenAnalysisAsync(p)));

        b.Map("afl.catalog", () => _catalogDto ??= BuildCatalogDto(h));
        b.Map<LintParams>("afl.lint", p =>
        {
            // An unrecognized purpose is dropped, so the linter runs with no purpose rather than a
            // wrong one.
            string? purpose = PurposeClassifier.IsValid(p.Purpose) ? p.Purpose : null;
            // Each diagnostic becomes a DTO with its range, severity and message; the quick fix is
            // included only when the linter gave one.
            return h.Linter.Lint(p.Code ?? "", purpose).Diagnostics.Select(d => new DiagnosticDto
            {
                Line = d.Line, Column = d.Column, EndLine = d.EndLine, EndColumn = d.EndColumn,
                Severity = d.SeverityName, Code = d.Code, Message = d.Message,
                Fix = d.Fix is null ? null : new DiagnosticFixDto { Title = d.Fix.Title, Replacement = d.Fix.Replacement },
            }).ToList();
        });
    }

    private static void RegisterAi(AppHost h)
    {
        BridgeHost b = h.Bridge;
        StudioDatabase db = h.Studio;

        // The usage is returned to the caller and also broadcast as an ai.usage event.
        b.MapAsync("ai.getUsage", async () =>
        {
            UsageModel usage = await h.Usage.GetAsync(CancellationToken.None);
            h.Bridge.Emit("ai.usage", usage);
            return usage;
        });
        b.Map("ai.listConversations", () => db.ListConversations());
        b.Map<IdParams>("ai.getConversation", p => db.GetConversation(p.Id, true)
            ?? throw new BridgeException("ai.conversationNotFound", "Không tìm thấy hội thoại."));
        // When the strategy exists, the title defaults to its name and the editor starts with the
        // code of its first version. An unknown strategy id quietly falls through to an empty
        // conversation.
        b.Map<CreateConversationParams>("ai.createConversation", p =>
        {
            if (!string.IsNullOrWhiteSpace(p.StrategyId))
            {
                StrategyModel? strategy = db.GetStrategy(p.StrategyId);
                if (strategy is not null)
                    return db.CreateConversation(p.Title ?? strategy.Name, strategy.Id, strategy.Versions.FirstOrDefault()?.Code ?? "", strategy.Purpose);
            }
            return db.CreateConversation(p.Title, null, "", null);
        });
        b.Map<RenameParams>("ai.renameConversation", p =>
        {
            if (string.IsNullOrWhiteSpace(p.Title))
                throw new BridgeException("bridge.invalidParams", "Tên hội thoại không được để trống.");
            db.RenameConversation(p.Id, p.Title);
            return null;
        });
        b.Map<PinParams>("ai.pinConversation", p => { db.PinConversation(p.Id, p.Pinned); return null; });
        b.Map<IdParams>("ai.deleteConversation", p =>
        {
            // A conversation with an active turn cannot be deleted; the user must stop it first.
            if (h.Agent.IsBusy(p.Id))
                throw new BridgeException("ai.busy", "Hội thoại đang chạy — bấm Dừng trước khi xoá.");
            db.DeleteConversation(p.Id);
            return null;
        });
        b.Map<SaveEditorParams>("ai.saveEditor", p => { db.SaveEditor(p.ConversationId, p.Code ?? "", null); return null; });
        b.Map<SendParamsModel>("ai.send", p => h.Agent.Send(p));
        b.Map<TurnParams>("ai.stop", p => { h.Agent.Stop(p.TurnId); return null; });
        b.Map<ApproveParams>("ai.approveTool", p => { h.Agent.ApproveTool(p.CallId, p.Approve, p.Always ?? false); return null; });
        // The rating is clamped to -1 to 1, so 5 is stored as 1.
        b.Map<RateParams>("ai.rate", p => { db.Rate(p.MessageId, Math.Clamp(p.Rating, -1, 1), p.Comment); return null; });
        b.Map("ai.suggestions", () => h.Knowledge.Suggestions);

        // Each strategy is listed together with its latest run, looked up by strategy id.
        b.Map("strategies.list", () => db.ListStrategies(id => h.Runs.Latest(id, null)));
        b.Map<IdParams>("strategies.get", p => db.GetStrategy(p.Id)
            ?? throw new BridgeException("strategy.notFound", "Không tìm thấy chiến lược."));
        b.Map<SaveStrategyParamsModel>("strategies.save", p =>
        {
            if (string.IsNullOrWhiteSpace(p.Code))
                throw new BridgeException("strategy.empty", "Chưa có code để lưu.");
            // After saving, the strategy is linked to the conversation when an id is given.
            StrategyModel strategy = db.SaveStrategy(p);
            if (!string.IsNullOrWhiteSpace(p.ConversationId))
                db.SetConversationStrategy(p.ConversationId, strategy.Id);
            return strategy;
        });
        b.Map<StrategyRenameParams>("strategies.rename", p =>
        {
            if (string.IsNullOrWhiteSpace(p.Name))
                throw new BridgeException("bridge.invalidParams", "Tên chiến lược không được để trống.");
            db.RenameStrategy(p.Id, p.Name);
            return null;
        });
        b.Map<IdParams>("strategies.delete", p => { db.DeleteStrategy(p.Id); return null; });
        b.MapAsync<IdParams>("strategies.export", async p =>
        {
            // The existence check comes first, so an unknown id throws before any dialog opens.
            // The file name is the sanitized strategy name plus ".metakit.json".
            StrategyModel strategy = db.GetStrategy(p.Id)
                ?? throw new BridgeException("strategy.notFound", "Không tìm thấy chiến lược.");
            string json = db.ExportStrategy(p.Id);
            string? path = await h.Dialogs.SaveFileAsync(
                FormulaStore.Sanitize(strategy.Name) + ".metakit.json",
                new[] { new FileFilterDto { Name = "Chiến lược TelriDex MetaKit", Extensions = new List<string> { "json" } } });
            if (path is null) return null;
            Dialogs.WriteText(path, json);
            return path;
        });
        b.MapAsync("strategies.import", async () =>
        {
            string? file = await h.Dialogs.PickFileAsync("Nhập chiến lược",
                new[] { new FileFilterDto { Name = "Code AFL hoặc chiến lược MetaKit", Extensions = new List<string> { "afl", "json" } } });
            if (file is null) return null;
            // The imported strategy is returned; a cancelled dialog gives null.
            return db.ImportStrategy(Path.GetFileName(file), Dialogs.ReadText(file));
        });
        b.Map<IdParams>("strategies.openInStudio", p =>
        {
            StrategyModel strategy = db.GetStrategy(p.Id)
                ?? throw new BridgeException("strategy.notFound", "Không tìm thấy chiến lược.");
            // The first version's code seeds the editor; with no versions the code is empty.
            string code = strategy.Versions.FirstOrDefault()?.Code ?? "";
            string? conversationId = db.LatestConversationOfStrategy(strategy.Id);
            // The strategy's latest conversation is reused when it can be loaded; otherwise a new
            // conversation is created.
            if (conversationId is not null)
            {
                ConversationModel? conversation = db.GetConversation(conversationId, true);
                if (conversation is not null)
                {
                    // Code is written into the reused conversation only when its editor is empty
                    // and the strategy has code, so edits already in the editor are never
                    // overwritten.
                    if (string.IsNullOrWhiteSpace(conversation.EditorCode) && code.Length > 0)
                    {
                        db.SaveEditor(conversation.Id, code, strategy.Purpose);
                        conversation.EditorCode = code;
                    }
                    return conversation;
                }
            }
            return db.CreateConversation(strategy.Name, strategy.Id, code, strategy.Purpose);
        });

        b.Map<RunRequestModel>("runs.start", p =>
        {
            if (string.IsNullOrWhiteSpace(p.Code))
                throw new BridgeException("runs.noCode", "Chưa có code để chạy.");
            return h.Runs.Start(p);
        });
        b.Map<IdParams>("runs.cancel", p => { h.Runs.Cancel(p.Id); return null; });
        b.Map<IdParams>("runs.get", p => h.Runs.Get(p.Id)
            ?? throw new BridgeException("runs.notFound", "Không tìm thấy kết quả lượt chạy."));
        // The limit defaults to 50 and is clamped to 1 to 500.
        b.Map<RunsListParams>("runs.list", p => h.Runs.List(p.StrategyId, p.ConversationId, Math.Clamp(p.Limit ?? 50, 1, 500)));
        b.Map<IdParams>("runs.robustness", p => h.Runs.Robustness(p.Id)
            ?? throw new BridgeException("runs.notFound", "Lượt chạy không có kết quả backtest."));
        b.Map<SymbolChartParams>("runs.symbolChart", p => h.Runs.SymbolChart(p.RunId, p.Symbol));
        b.MapAsync<IdParams>("runs.exportCsv", async p =>
        {
            // The CSV is built before the dialog opens, so a cancelled save throws the content
            // away and returns null.
            string csv = h.Runs.ExportCsv(p.Id);
            string? path = await h.Dialogs.SaveFileAsync("MetaKit-" + p.Id + ".csv",
                new[] { new FileFilterDto { Name = "CSV (Excel)", Extensions = new List<string> { "csv" } } });
            if (path is null) return null;
            Dialogs.WriteText(path, csv);
            return path;
        });
    }

    private static OperationResultDto Op(OperationResultView r) => new(r.Ok, r.Message, r.Path);

    private static void RequireCustomIndices(AppHost h)
    {
        // Membership is converted to its view, and only CustomIndicesAllowed decides access.
        if (!AuthService.ToView(h.Auth.Membership).CustomIndicesAllowed)
            throw new BridgeException("indices.forbidden", "Chỉ số tự tạo dành cho gói PROFESSIONAL trở lên.");
    }

    private static async Task<List<SymbolTypeView>> GetSymbolTypesAsync(AppHost h)
    {
        // The cached catalog is used first. It is fetched from the API only when the catalog is
        // empty and the user is logged in, and a fetch error is logged while the result stays
        // empty.
        var types = h.Catalog.Types;
        if (types.Count == 0 && h.Auth.IsLoggedIn)
        {
            try { types = await h.Api.GetSymbolTypesAsync() ?? new List<SymbolType>(); }
            catch (Exception ex) { h.Log.LogInformation("Chưa lấy được danh sách loại mã: {Message}", ex.Message); }
        }
        AppSettings settings = h.Settings.Current;
        var counts = h.Catalog.CountByType();
        // Types are sorted by Priority. A type missing from the counts shows 0 symbols, a null
        // Name falls back to the type key, and "custom" is always marked enabled by default.
        return types.OrderBy(t => t.Priority).Select(t => new SymbolTypeView
        {
            Type = t.Type,
            Name = t.Name ?? t.Type,
            Priority = t.Priority,
            HasEOD = t.HasEOD,
            HasIntraday = t.HasIntraday,
            SymbolCount = counts.GetValueOrDefault(t.Type),
            Enabled = settings.IsSymbolTypeEnabled(t.Type),
            DefaultEnabled = t.Type == "custom" || SymbolTypeDefaults.DefaultEnabled(t.Type),
        }).ToList();
    }

    private static AmiInstallView FindInstall(AppHost h, string path)
    {
        // Paths are compared as full paths, without trailing backslashes and ignoring case, so
        // "C:\AmiBroker\" matches "c:\amibroker".
        string full = Path.GetFullPath(path).TrimEnd('\\');
        return h.Locator.FindInstalls().FirstOrDefault(i =>
                   string.Equals(Path.GetFullPath(i.Path).TrimEnd('\\'), full, StringComparison.OrdinalIgnoreCase))
               ?? throw new BridgeException("amibroker.notInstalled", "Không tìm thấy AmiBroker tại " + path);
    }

    private static async Task<OperationResultDto> InstallPluginAsync(AppHost h, string path, string? close)
    {
        // A missing install throws, while a missing plugin package for the install's bitness is
        // returned as a failure result.
        AmiInstallView install = FindInstall(h, path);
        if (!PluginInstaller.IsPackageAvailable(install.Bitness))
            return new OperationResultDto(false, $"Bản cài MetaKit thiếu gói plugin AmiBroker {install.Bitness}-bit.");

        using IDisposable reservation = h.Runs.TryReserveAmiBroker()
                                        ?? throw new BridgeException("amibroker.busy", "MetaKit đang chạy phân tích trong AmiBroker. Chờ lượt chạy xong (hoặc dừng nó) rồi cài plugin.");
        using IDisposable suspended = await h.Session.SuspendAsync();

        // The reservation blocks analysis runs and the session is suspended until the method
        // returns, so nothing can reload the plugin while it is being replaced.
        if (AmiBrokerProcesses.IsRunning(install.Path))
        {
            if (close is not ("graceful" or "force"))
            {
                // With no close mode given, it waits up to 3 seconds for a background Broker.exe
                // to exit, then reports either an open window or a hidden process still running.
                if (!await AmiBrokerProcesses.WaitForBackgroundExitAsync(install.Path, TimeSpan.FromSeconds(3)))
                {
                    throw AmiBrokerProcesses.HasOpenWindow(install.Path)
                        ? new BridgeException("amibroker.running", "AmiBroker đang chạy nên chưa thay được plugin.")
                        : new BridgeException("amibroker.hung", "Cửa sổ AmiBroker đã đóng nhưng tiến trình Broker.exe vẫn chạy ngầm.");
                }
            }
            else
            {
                // A forced close waits up to 10 seconds and a graceful close up to 20. Outcomes
                // not listed below go on to the install after a 500 ms pause.
                bool force = close == "force";
                AmiCloseOutcome outcome = await AmiBrokerProcesses.CloseAsync(install.Path, force,
                    force ? TimeSpan.FromSeconds(10) : TimeSpan.FromSeconds(20));
                h.Log.LogInformation("Đóng AmiBroker {Path} để cài plugin ({Mode}): {Outcome}", install.Path, close, outcome);
                switch (outcome)
                {
                    case AmiCloseOutcome.WindowOpen:
                        throw new BridgeException("amibroker.windowOpen", "AmiBroker chưa đóng — có thể đang chờ bạn trả lời \"Lưu thay đổi?\".");
                    case AmiCloseOutcome.ProcessHung:
                        throw new BridgeException("amibroker.hung", "Cửa sổ AmiBroker đã đóng nhưng tiến trình Broker.exe chưa thoát.");
                    case AmiCloseOutcome.AccessDenied:
                        throw new BridgeException("amibroker.closeDenied", "Không đóng được AmiBroker (có thể AmiBroker đang chạy bằng quyền quản trị). Hãy tự đóng AmiBroker rồi bấm cài lại.");
                }
                await Task.Delay(500);
            }
        }

        string? aflDll = null;
        string? aflNote = null;
        try
        {
            // The AFL function plugin is optional. If the download fails, the reason becomes a
            // note and the data plugin is still installed.
            aflDll = await h.Installer.DownloadAflPluginAsync(install.Bitness);
        }
        catch (Exception ex)
        {
            h.Log.LogWarning(ex, "Không tải được TelriDex.dll");
            aflNote = "Chưa tải được thư viện hàm TelriDex (FA_*): " + ex.Message;
        }
        try
        {
            // A folder that needs elevation gets the downloaded DLL inside the elevated task.
            // Otherwise the data plugin is copied here, and the AFL plugin is copied only if that
            // copy succeeded.
            OperationResultView result = PluginInstaller.NeedsElevation(install.Path)
                ? await ElevatedTasks.RunAsync(new ElevatedTask { Kind = "installPlugin", AmiDir = install.Path, Bitness = install.Bitness, SourceFile = aflDll })
                : PluginInstaller.CopyDataPlugin(install.Path, install.Bitness);
            if (result.Ok && aflDll is not null && !PluginInstaller.NeedsElevation(install.Path))
            {
                OperationResultView aflResult = PluginInstaller.CopyAflPlugin(install.Path, aflDll);
                // A failed AFL copy does not fail the whole install; its message is only added in
                // parentheses.
                result = OperationResultView.Success(result.Message + (aflResult.Ok ? " " + aflResult.Message : " (" + aflResult.Message + ")"), result.Path);
            }
            h.AmiStatus.GetAsync(forceRefresh: true); // cài xong phải thấy cảnh báo/khuyến nghị đổi liền, đừng đợi F5
            // The setup tip is added only on success, and any AFL download note is appended last.
            string tip = result.Ok
                ? " Mở AmiBroker → File → Database Settings → Configure → \"Cập nhật danh sách mã\" một lần để cập nhật đúng dữ liệu cơ bản."
                : "";
            return new OperationResultDto(result.Ok, result.Message + tip + (aflNote is null ? "" : " " + aflNote), result.Path);
        }
        finally
        {
            // The downloaded DLL is a temporary file and is deleted on every path, with delete
            // errors ignored.
            if (aflDll is not null)
                try { File.Delete(aflDll); } catch { }
        }
    }

    private static async Task<OperationResultDto> InstallScriptsAsync(AppHost h, string path)
    {
        AmiInstallView install = FindInstall(h, path);
        string zip;
        // A download failure is returned as a failure result, not thrown. After extraction, the
        // zip file is deleted.
        try { zip = await h.Installer.DownloadScriptsAsync(install.Bitness); }
        catch (Exception ex) { return new OperationResultDto(false, "Không tải được bộ công thức TelriDex: " + ex.Message); }
        try
        {
            return Op(PluginInstaller.NeedsElevation(install.Path)
                ? await ElevatedTasks.RunAsync(new ElevatedTask { Kind = "extractScripts", AmiDir = install.Path, Bitness = install.Bitness, SourceFile = zip })
                : PluginInstaller.ExtractScripts(install.Path, zip));
        }
        finally { try { File.Delete(zip); } catch { } }
    }

    /// <summary>
    /// Flattens the loaded catalog file into DTOs for the editor. Plugin is true or null, never
    /// false, and an empty keyword list falls back to the built-in keywords.
    /// </summary>
    private static AflCatalogDto BuildCatalogDto(AppHost h)
    {
        AflCatalogFile file = h.AflCatalog.File;
        return new AflCatalogDto
        {
            Functions = file.Functions.Select(f => new AflFunctionDto
            {
                Name = f.Name, Signature = f.Signature, Returns = f.Returns, Category = f.Category, Summary = f.Summary, Example = f.Example,
                Plugin = f.Plugin ? true : null,
                Params = f.Params.Select(p => new AflParamDto { Name = p.Name, Type = p.Type, Optional = p.Optional, Default = p.Default, Description = p.Description }).ToList(),
            }).ToList(),
            Variables = file.Variables.Select(v => new AflVariableDto { Name = v.Name, Aliases = v.Aliases, Type = v.Type, Summary = v.Summary }).ToList(),
            Constants = file.Constants.Select(c => c.Name).ToList(),
            Keywords = file.Keywords.Count > 0 ? file.Keywords : AflCatalog.BuiltinKeywords.ToList(),
        };
    }
}
