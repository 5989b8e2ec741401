using TelriDex.MetaKit.Contracts;
using TelriDex.MetaKit.Contracts.Storage;
using TelriDex.MetaKit.Data.Engine;
using TelriDex.MetaKit.Data.Storage;

namespace TelriDex.MetaKit.Data.Explorer;

/// <summary>Xem dữ liệu thô trong ổ + kiểm tra độ trễ.</summary>
public sealed class DataExplorer
{
    private readonly SymbolCatalog _catalog;
    private readonly AmiDataStore _ami;

    // GetHealth quét hàng trăm file .dat (đọc header) — cache kết quả 60 giây
    private (DateTime At, string Dir, List<DataHealthRowView> Rows)? _healthCache;
    private readonly object _healthGate = new();

    public DataExplorer(SymbolCatalog catalog, AmiDataStore ami)
    {
        _catalog = catalog; _ami = ami;
    }

    /// <summary>
    /// The limit defaults to 65000 and is clamped to 1..2,000,000. It is passed to Read before the
    /// from/to filter, so filtering can return fewer bars than the limit.
    /// </summary>
    public BarsView GetBars(string dataDir, string symbol, string type, DataKind kind,
                            int? from, int? to, int? limit)
    {
        IEnumerable<Quote> q = _ami.Read(dataDir, symbol, type, kind, Math.Clamp(limit ?? 65000, 1, 2_000_000));
        if (from.HasValue) q = q.Where(x => x.Date >= from.Value);
        if (to.HasValue) q = q.Where(x => x.Date <= to.Value);
        return BarsView.From(symbol, type, kind, q);
    }

    /// <param name="isEnabled">Cờ bật/tắt theo loại mã; null: mọi loại đều được bật.</param>
    public List<DataHealthRowView> GetHealth(string dataDir, Func<string, bool>? isEnabled = null, bool force = false)
        => ScanHealth(dataDir, force).Select(r => r.With(isEnabled?.Invoke(r.Type) ?? true)).ToList();

    /// <summary>
    /// The cache holds one result for one data directory. It is reused for up to 60 seconds; a
    /// different dataDir or force=true rescans.
    /// </summary>
    private List<DataHealthRowView> ScanHealth(string dataDir, bool force)
    {
        lock (_healthGate)
            if (!force && _healthCache is { } c && c.Dir == dataDir
                && DateTime.Now - c.At < TimeSpan.FromSeconds(60)) return c.Rows;

        var rows = new List<DataHealthRowView>();
        foreach (var type in _catalog.Types.OrderBy(t => t.Priority))
            foreach (DataKind kind in DataPaths.AllKinds())
            {
                // Skips kinds the type does not carry: EOD needs HasEOD, and every other kind
                // needs HasIntraday.
                if ((kind == DataKind.EOD && !type.HasEOD) || (kind != DataKind.EOD && !type.HasIntraday))
                    continue;
                string dir = DataPaths.KindDir(dataDir, kind, type.Type);
                var row = new DataHealthRowView { Type = type.Type, Name = type.Name ?? type.Type, Kind = kind };
                if (Directory.Exists(dir))
                {
                    var latest = new List<int>();
                    foreach (var fi in new DirectoryInfo(dir).EnumerateFiles("*.dat"))
                    {
                        row.Files++;
                        row.SizeBytes += fi.Length;
                        try
                        {
                            using var r = new AmiDatReader(fi.FullName);
                            var last = r.ReadLast();
                            if (last != null) latest.Add(last.Date);
                        }
                        catch (IOException) { }
                    }
                    if (latest.Count > 0)
                    {
                        row.LatestDate = latest.Max();
                        // Counts files whose last bar is older than the newest one. For example,
                        // last dates 10, 10, 9 give LatestDate 10 and Behind 1.
                        row.Behind = latest.Count(d => d < row.LatestDate);
                    }
                }
                rows.Add(row);
            }
        lock (_healthGate) _healthCache = (DateTime.Now, dataDir, rows);
        return rows;
    }
}

public sealed class BarsView
{
    public string Symbol { get; set; } = "";
    public string Type { get; set; } = "";
    public DataKind Kind { get; set; }
    public List<int> Date { get; set; } = new();
    public List<int> Time { get; set; } = new();
    public List<float> Open { get; set; } = new();
    public List<float> High { get; set; } = new();
    public List<float> Low { get; set; } = new();
    public List<float> Close { get; set; } = new();
    public List<float> Volume { get; set; } = new();
    public List<float> OpenInt { get; set; } = new();

    public static BarsView From(string symbol, string type, DataKind kind, IEnumerable<Quote> quotes)
    {
        var v = new BarsView { Symbol = symbol, Type = type, Kind = kind };
        foreach (var q in quotes)
        {
            v.Date.Add(q.Date); v.Time.Add(q.Time);
            v.Open.Add(q.Open); v.High.Add(q.High); v.Low.Add(q.Low);
            v.Close.Add(q.Close); v.Volume.Add(q.Volume); v.OpenInt.Add(q.OpenInt);
        }
        return v;
    }
}

public sealed class DataHealthRowView
{
    public string Type { get; set; } = "";
    public string Name { get; set; } = "";
    public DataKind Kind { get; set; }
    public bool Enabled { get; set; } = true;
    public int Files { get; set; }
    public long SizeBytes { get; set; }
    public int? LatestDate { get; set; }
    public int Behind { get; set; }

    /// <summary>Bản sao kèm cờ enabled cho phía gọi gắn vào.</summary>
    internal DataHealthRowView With(bool enabled) => new()
    {
        Type = Type,
        Name = Name,
        Kind = Kind,
        Files = Files,
        SizeBytes = SizeBytes,
        LatestDate = LatestDate,
        Behind = Behind,
        Enabled = enabled
    };
}
