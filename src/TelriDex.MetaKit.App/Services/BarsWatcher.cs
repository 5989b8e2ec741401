using TelriDex.MetaKit.Contracts.Storage;
using TelriDex.MetaKit.Data.Explorer;

namespace TelriDex.MetaKit.App.Services;

/// <summary>Một chuỗi giá UI đang xem: có dữ liệu mới thì host đẩy sự kiện <c>data.bars</c>.</summary>
public sealed class WatchedBars
{
    public string Symbol { get; set; } = "";
    public string Type { get; set; } = "";
    public string? Kind { get; set; }
    public int? Limit { get; set; }
}

/// <summary>
/// Chuỗi giá UI đang xem (<c>data.watchBars</c>): khi engine ghi một mã đang xem (hoặc cả loại mã qua <see cref="MarkType"/>),
/// đọc lại chuỗi và đẩy sự kiện <c>data.bars</c> (<see cref="BarsView"/>). Nhiều lần ghi liền nhau gộp thành một lần đọc.
/// </summary>
public sealed class BarsWatcher : IDisposable
{
    private static readonly TimeSpan Coalesce = TimeSpan.FromMilliseconds(500);

    private readonly DataExplorer _explorer;
    private readonly Func<string?> _dataDir;
    private readonly Action<string, object?> _emit;
    private readonly object _gate = new();
    private readonly Timer _timer;
    private List<(WatchedBars Item, DataKind Kind)> _watched = [];
    private readonly HashSet<int> _pending = [];

    public BarsWatcher(DataExplorer explorer, Func<string?> dataDir, Action<string, object?> emit)
    {
        _explorer = explorer;
        _dataDir = dataDir;
        _emit = emit;
        _timer = new Timer(_ => Flush(), null, Timeout.Infinite, Timeout.Infinite);
    }

    /// <summary>Thay danh sách đang xem (rỗng = thôi xem).</summary>
    public void SetWatched(IEnumerable<WatchedBars>? items)
    {
        lock (_gate)
        {
            _watched = (items ?? []).Where(i => !string.IsNullOrWhiteSpace(i.Symbol) && !string.IsNullOrWhiteSpace(i.Type))
                .Select(i => (i, Enum.TryParse<DataKind>(i.Kind, true, out var k) ? k : DataKind.EOD)).ToList();
            _pending.Clear();
        }
    }

    /// <summary>Nối vào DataEngine.SymbolWritten.</summary>
    public void OnSymbolWritten(string type, DataKind kind, string symbol) =>
        Mark(w => w.Kind == kind && Same(w.Item.Type, type) && Same(w.Item.Symbol, symbol));

    /// <summary>Cả loại mã vừa được ghi lại (vd "custom" sau khi tính chỉ số tự tạo).</summary>
    public void MarkType(string type) => Mark(w => Same(w.Item.Type, type));

    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private void Mark(Func<(WatchedBars Item, DataKind Kind), bool> match)
    {
        lock (_gate)
        {
            bool any = false;
            for (int i = 0; i < _watched.Count; i++)
                if (match(_watched[i]) && _pending.Add(i)) any = true;
            if (any) _timer.Change(Coalesce, Timeout.InfiniteTimeSpan);
        }
    }

    private void Flush()
    {
        List<(WatchedBars Item, DataKind Kind)> due;
        lock (_gate)
        {
            due = _pending.Select(i => _watched[i]).ToList();
            _pending.Clear();
        }

        var dir = _dataDir();
        if (string.IsNullOrWhiteSpace(dir)) return;
        foreach (var (item, kind) in due)
        {
            try
            {
                _emit("data.bars", _explorer.GetBars(dir, item.Symbol.Trim().ToUpperInvariant(), item.Type, kind, null, null, item.Limit ?? 65_000));
            }
            catch (IOException) { /* file đang ghi dở — lần ghi sau sẽ báo lại */ }
        }
    }

    public void Dispose() => _timer.Dispose();
}
