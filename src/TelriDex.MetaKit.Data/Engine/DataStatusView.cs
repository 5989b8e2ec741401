/*
 * Plain mutable view classes that together describe one snapshot of the data engine's status:
 * engine and connection state, the current and waiting downloads, queue rows, recent errors, and
 * the MetaStock and adjusted-data sub-statuses. Every list and nested view starts non-null, so a
 * freshly built snapshot never has null collections or sub-objects.
 */
using TelriDex.MetaKit.Contracts;
using TelriDex.MetaKit.Contracts.Storage;

namespace TelriDex.MetaKit.Data.Engine;

public sealed class DataStatusView
{
    /// <summary>
    /// State strings default to idle values ("stopped" here, "disconnected" for the connection,
    /// "off" for MetaStock) until something assigns them.
    /// </summary>
    public string Engine { get; set; } = "stopped";
    public string? Message { get; set; }
    public DownloadItemView? Downloading { get; set; }
    public bool InitialSyncInProgress { get; set; }
    public ConnectionView Connection { get; set; } = new();
    public List<DownloadItemView> Waiting { get; set; } = [];
    public List<QueueRowView> Queue { get; set; } = [];
    public List<DataErrorView> Errors { get; set; } = [];
    public MetaStockStatusView MetaStock { get; set; } = new();
    public AdjustedStatusView Adjusted { get; set; } = new();

    public string? WritingSymbol { get; set; }
    /// <summary>
    /// Timestamps here and in the other views are plain strings rather than date types, so their
    /// format is whatever the producer writes.
    /// </summary>
    public string? LastRealtimeAt { get; set; }
    public string? LastWriteAt { get; set; }
    public int WritesLastMinute { get; set; }
}

public sealed class ConnectionView
{
    public string State { get; set; } = "disconnected";
    public string? Since { get; set; }
}

public sealed class DownloadItemView
{
    public DataKind Kind { get; set; }
    public string Key { get; set; } = "";
    public string Type { get; set; } = "";
    public string TypeName { get; set; } = "";
}

public sealed class QueueRowView
{
    public string Type { get; set; } = "";
    public string Name { get; set; } = "";
    public int Priority { get; set; }
    public bool Enabled { get; set; } = true;
    public bool HasEOD { get; set; }
    public bool HasIntraday { get; set; }
    public int Eod { get; set; }
    public int Tick { get; set; }
    public int Minute { get; set; }
}

public sealed class DataErrorView
{
    public string At { get; set; } = "";
    public string Scope { get; set; } = "";
    public string Message { get; set; } = "";
}

public sealed class MetaStockStatusView
{
    public string State { get; set; } = "off";
    public bool Enabled { get; set; }
    public string? Message { get; set; }
}

public sealed class AdjustedStatusView
{
    public List<string> Processing { get; set; } = [];
    public string? LastCheckAt { get; set; }
}
