using System.Text.Json;
using TelriDex.MetaKit.Contracts.Licensing;
using TelriDex.MetaKit.Core.Common;

namespace TelriDex.MetaKit.Core.Settings;

/// <summary>settings.json — SettingsStore chuẩn hoá khi đọc và khi cập nhật.</summary>
public sealed class AppSettings
{
    public string? DataDir { get; set; }
    public bool UpdateTick { get; set; }
    /// <summary>
    /// Initializer defaults also apply to properties missing from settings.json, because the
    /// deserializer keeps them.
    /// </summary>
    public bool UpdateMinute { get; set; } = true;
    public bool UpdateMetaStock { get; set; }
    /// <summary>Bật/tắt cập nhật theo loại mã; loại chưa có ở đây theo <see cref="SymbolTypeDefaults"/>.</summary>
    public Dictionary<string, bool> SymbolTypes { get; set; } = new();
    /// <summary>system | light | dark</summary>
    public string Theme { get; set; } = "system";
    /// <summary>vi | en</summary>
    public string Language { get; set; } = "vi";
    /// <summary>full | aiOnly</summary>
    public string Mode { get; set; } = "full";
    public bool StartWithWindows { get; set; }
    public bool MinimizeToTray { get; set; } = true;
    public bool OnboardingCompleted { get; set; }
    public AiSettings Ai { get; set; } = new();
    public BacktestDefaults Backtest { get; set; } = new();
    public AmiBrokerSettings Amibroker { get; set; } = new();

    /// <summary>
    /// An explicit choice wins. Otherwise "custom" is on, and other types follow license level 1.
    /// </summary>
    public bool IsSymbolTypeEnabled(string type) =>
        SymbolTypes.TryGetValue(type, out var enabled) ? enabled : type == "custom" || SymbolTypeDefaults.DefaultEnabled(type);

    /// <summary>
    /// A deep copy via a JSON round trip: edits to the clone never reach the original. Only
    /// serialized properties are carried over.
    /// </summary>
    public AppSettings Clone() =>
        JsonSerializer.Deserialize<AppSettings>(JsonSerializer.SerializeToUtf8Bytes(this, JsonDefaults.Web), JsonDefaults.Web)!;
}

public sealed class AiSettings
{
    public string Model { get; set; } = "gpt-5.6-luna";
    /// <summary>low | medium | high</summary>
    public string ReasoningEffort { get; set; } = "medium";
}

/// <summary>Thiết lập backtest mặc định (thị trường Việt Nam: lô 100, T+2,5, thuế bán 0,1%).</summary>
public sealed class BacktestDefaults
{
    /// <summary>Vốn ban đầu (đồng).</summary>
    public double InitialEquity { get; set; } = 1e9;
    /// <summary>
    /// Percent units, like SellTaxPct. A 100,000,000 đồng trade pays 150,000 commission, plus
    /// 100,000 tax when selling.
    /// </summary>
    public double CommissionPct { get; set; } = 0.15;
    public double SellTaxPct { get; set; } = 0.1;
    public int RoundLot { get; set; } = 100;
    public int MinHoldBars { get; set; } = 3;
    public bool TradeNextBarOpen { get; set; } = true;
    public int MaxOpenPositions { get; set; } = 10;
    /// <summary>
    /// A percent of equity. With 1e9 đồng, each position is 1e8, and 10 positions use the whole
    /// equity.
    /// </summary>
    public double PositionSizePct { get; set; } = 10;
    /// <summary>Giá trị giao dịch bình quân 20 phiên tối thiểu (tỷ đồng); 0 = không lọc.</summary>
    public double MinAvgValueBillion { get; set; }
}

public sealed class AmiBrokerSettings
{
    /// <summary>Thư mục AmiBroker (chứa Broker.exe) người dùng chọn khi máy có nhiều bản.</summary>
    public string? PreferredPath { get; set; }
}

/// <summary>Loại mã bật sẵn khi người dùng chưa chọn: các loại của gói BASIC.</summary>
public static class SymbolTypeDefaults
{
    public static bool DefaultEnabled(string type) => LicensePolicy.IsTypeAllowed(1, type);
}

/// <summary>state.json — trạng thái app, không phải lựa chọn của người dùng.</summary>
public sealed class AppState
{
    public bool ForceLoginPrompt { get; set; }
    /// <summary>ISO 8601.</summary>
    public string? LastCalculatedIndicesAt { get; set; }
    /// <summary>Left, Top, Width, Height.</summary>
    public double[]? WindowBounds { get; set; }
    public bool WindowMaximized { get; set; }
}
