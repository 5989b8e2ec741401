/*
 * Keeps app settings and a separate state object in memory, loads both from JSON at construction
 * and writes them back through AtomicFile on each update. One lock guards both. Readers get a
 * Clone of the settings or a JSON round-trip of the state rather than the stored field. Update
 * works on a clone, normalizes and saves it before swapping it in, then raises Changed outside the
 * lock with old and new copies. An unreadable file is copied aside with a timestamp suffix and
 * replaced by defaults.
 */
using System.Text.Json;
using TelriDex.MetaKit.Core.Common;
using Microsoft.Extensions.Logging;

namespace TelriDex.MetaKit.Core.Settings;

public sealed class SettingsStore
{
    readonly AppPaths _paths;
    readonly ILogger<SettingsStore> _log;
    readonly object _gate = new();
    AppSettings _settings;
    AppState _state;

    public SettingsStore(AppPaths paths, ILogger<SettingsStore> log)
    {
        _paths = paths;
        _log = log;
        _settings = Load<AppSettings>(paths.SettingsFile) ?? new AppSettings();
        // Only settings go through Normalize; the state is kept as loaded.
        _state = Load<AppState>(StateFile) ?? new AppState();
        Normalize(_settings);
    }

    string StateFile => Path.Combine(_paths.Root, "state.json");

    public event Action<AppSettings, AppSettings>? Changed;

    public AppSettings Current { get { lock (_gate) return _settings.Clone(); } }

    public AppState State { get { lock (_gate) return JsonSerializer.Deserialize<AppState>(JsonSerializer.Serialize(_state, JsonDefaults.Web), JsonDefaults.Web)!; } }

    public AppSettings Update(Action<AppSettings> mutate)
    {
        AppSettings old, saved;
        lock (_gate)
        {
            old = _settings.Clone();
            var next = _settings.Clone();
            mutate(next);
            Normalize(next);
            // Saving comes before the swap, so if writing throws, _settings and subscribers are
            // left untouched.
            Save(_paths.SettingsFile, next);
            _settings = next;
            saved = next.Clone();
        }
        Changed?.Invoke(old, saved);
        return saved;
    }

    public void UpdateState(Action<AppState> mutate)
    {
        lock (_gate)
        {
            // State is mutated in place before saving, so if Save throws, memory keeps the change
            // while the file does not.
            mutate(_state);
            Save(StateFile, _state);
        }
    }

    /// <summary>
    /// Out-of-range values are replaced or clamped rather than rejected. For example, CommissionPct
    /// 7 becomes 5, RoundLot 0 becomes 1, and InitialEquity -1 becomes 1e9. The "custom" key is
    /// always removed from SymbolTypes.
    /// </summary>
    static void Normalize(AppSettings s)
    {
        s.Theme = s.Theme is "light" or "dark" or "system" ? s.Theme : "system";
        s.Language = s.Language is "vi" or "en" ? s.Language : "vi";
        s.Mode = s.Mode is "full" or "aiOnly" ? s.Mode : "full";
        s.Ai ??= new AiSettings();
        s.Backtest ??= new BacktestDefaults();
        s.Amibroker ??= new AmiBrokerSettings();
        s.SymbolTypes ??= new Dictionary<string, bool>();
        s.SymbolTypes.Remove("custom");
        s.Ai.ReasoningEffort = s.Ai.ReasoningEffort is "low" or "medium" or "high" ? s.Ai.ReasoningEffort : "medium";
        if (string.IsNullOrWhiteSpace(s.Ai.Model)) s.Ai.Model = "gpt-5.6-luna";

        var b = s.Backtest;
        b.InitialEquity = b.InitialEquity > 0 ? b.InitialEquity : 1e9;
        b.CommissionPct = Math.Clamp(b.CommissionPct, 0, 5);
        b.SellTaxPct = Math.Clamp(b.SellTaxPct, 0, 5);
        b.RoundLot = Math.Clamp(b.RoundLot, 1, 100_000);
        b.MinHoldBars = Math.Clamp(b.MinHoldBars, 0, 100);
        b.MaxOpenPositions = Math.Clamp(b.MaxOpenPositions, 1, 1000);
        b.PositionSizePct = Math.Clamp(b.PositionSizePct, 0.1, 100);
        b.MinAvgValueBillion = Math.Clamp(b.MinAvgValueBillion, 0, 100_000);

        if (!string.IsNullOrWhiteSpace(s.DataDir)) s.DataDir = s.DataDir.Trim().TrimEnd('\\', '/');
    }

    T? Load<T>(string path) where T : class
    {
        try { return AtomicFile.ReadJson<T>(path, JsonDefaults.Web); }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Không đọc được {Path}, dùng giá trị mặc định", path);
            // The backup name uses local time, and an existing copy is overwritten. A failure to
            // copy is ignored, so loading still falls back to defaults.
            try { File.Copy(path, path + ".corrupt-" + DateTime.Now.ToString("yyyyMMddHHmmss"), true); } catch { }
            return null;
        }
    }

    void Save<T>(string path, T value)
    {
        try { AtomicFile.WriteJson(path, value, JsonDefaults.WebIndented); }
        catch (Exception ex) { _log.LogError(ex, "Không lưu được {Path}", path); throw; }
    }
}
