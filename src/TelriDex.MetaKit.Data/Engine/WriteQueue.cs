/*
 * Collects quote batches into one pending item per (type, kind, symbol) and hands them to workers
 * by priority. Enqueue either merges a batch into an existing item or creates one and appends it
 * to the bucket for its symbol type's priority and kind. Dequeue walks the buckets in ascending
 * (Priority, Kind) order, each from oldest to newest, and returns the first item whose download
 * key is not blocked. The item map and the buckets are changed together under one lock, so they
 * hold the same items.
 */
using TelriDex.MetaKit.Contracts;
using TelriDex.MetaKit.Contracts.Storage;

namespace TelriDex.MetaKit.Data.Engine;

public sealed class QueuedItem
{
    public required DataKind Kind { get; init; }
    public required SymbolType SymbolType { get; init; }
    public required SymbolItem Symbol { get; init; }

    public bool Append { get; set; }

    public required List<Quote> Quotes { get; set; }
}

/// <summary>Yêu cầu đưa dữ liệu vào hàng đợi: item ở cùng (type, kind, symbol) gộp vào nhau.</summary>
public sealed class QuoteBatch
{
    public required SymbolType SymbolType { get; init; }
    public required DataKind Kind { get; init; }
    public required Dictionary<string, List<Quote>> Quotes { get; init; }
    public required bool Overwrite { get; init; }
}

/// <summary>
/// Hàng đợi ghi dữ liệu, chia nhóm theo <c>(Priority, Kind)</c>; item trùng (type, kind, symbol) được gộp.
/// </summary>
public sealed class WriteQueue
{
    /// <summary>
    /// Maps a symbol name and type to a symbol; names it cannot resolve are dropped from the batch.
    /// </summary>
    private readonly Func<string, string, SymbolItem?> _resolveSymbol;
    private readonly object _gate = new();
    /// <summary>
    /// An entry stays here only until its item is dequeued, so later quotes for that key start a
    /// new item instead of merging.
    /// </summary>
    private readonly Dictionary<(string Type, DataKind Kind, string Symbol), QueuedItem> _items = new();
    /// <summary>
    /// Sorted by Priority then Kind, so lower Priority values are dequeued first; each linked list
    /// keeps insertion order.
    /// </summary>
    private readonly SortedDictionary<(int Priority, DataKind Kind), LinkedList<QueuedItem>> _buckets = new();

    public WriteQueue(Func<string, string, SymbolItem?> resolveSymbol)
    {
        _resolveSymbol = resolveSymbol;
    }

    public int Count
    {
        get { lock (_gate) return _items.Count; }
    }

    public void Clear()
    {
        lock (_gate)
        {
            _items.Clear();
            _buckets.Clear();
        }
    }

    public void Enqueue(QuoteBatch request)
    {
        lock (_gate)
        {
            foreach (var (symbolName, value) in request.Quotes)
            {
                // A null list counts as no quotes.
                var incoming = value ?? new List<Quote>();
                var symbol = _resolveSymbol(symbolName, request.SymbolType.Type);
                if (symbol is null) continue;

                var key = (request.SymbolType.Type, request.Kind, symbolName);
                if (!_items.TryGetValue(key, out var queued))
                {
                    // A new item takes the batch's own list in the order given; only the merge
                    // paths below re-sort.
                    queued = new QueuedItem
                    {
                        Append = request.Overwrite,
                        Kind = request.Kind,
                        Symbol = symbol,
                        SymbolType = request.SymbolType,
                        Quotes = incoming,
                    };
                    _items[key] = queued;
                    BucketFor(request.SymbolType.Priority, request.Kind).AddLast(queued);
                    continue;
                }

                // Quotes match by date and time: with 09:00 and 09:01 queued and 09:01 and 09:02
                // incoming, the result is 09:00, the new 09:01, then 09:02.
                if (request.Overwrite)
                {
                    // Bản ghi mới thay cho bản ghi cùng ngày giờ đã xếp.
                    var incomingDates = incoming.Select(q => (q.Date, q.Time)).ToHashSet();
                    queued.Quotes.RemoveAll(q => incomingDates.Contains((q.Date, q.Time)));
                    queued.Quotes.AddRange(incoming);
                }
                else
                {
                    // Giữ bản đã xếp; chỉ thêm các bản ghi chưa có.
                    var existing = queued.Quotes.Select(q => (q.Date, q.Time)).ToHashSet();
                    // With the same inputs this keeps the queued 09:01 and adds only 09:02;
                    // RemoveAll edits the batch's own list.
                    incoming.RemoveAll(q => existing.Contains((q.Date, q.Time)));
                    queued.Quotes.AddRange(incoming);
                    queued.Append = false;
                }
                // Both merge paths end with the list re-sorted by date, then time.
                queued.Quotes = queued.Quotes.OrderBy(q => q.Date).ThenBy(q => q.Time).ToList();
            }
        }
    }

    /// <summary>Lấy việc kế tiếp của worker, bỏ qua những item đang bị chặn.</summary>
    public QueuedItem? Dequeue(Func<string, bool> isBlocked)
    {
        lock (_gate)
        {
            foreach (var bucket in _buckets.Values)
            {
                for (var node = bucket.First; node != null; node = node.Next)
                {
                    var item = node.Value;
                    // Blocked items keep their place for a later call.
                    if (isBlocked(DataPaths.DownloadKey(item.SymbolType.Type, item.Kind))) continue;

                    bucket.Remove(node);
                    // Removing the map entry lets a later Enqueue for the same key create a fresh
                    // item rather than merging into one already handed out.
                    _items.Remove((item.SymbolType.Type, item.Kind, item.Symbol.Symbol));
                    return item;
                }
            }
            // Null when the queue is empty or every item is blocked.
            return null;
        }
    }

    public Dictionary<(string Type, DataKind Kind), int> CountsByTypeKind()
    {
        lock (_gate)
        {
            var result = new Dictionary<(string, DataKind), int>();
            // Counts pending symbols per (type, kind), not quotes.
            foreach (var (type, kind, _) in _items.Keys)
            {
                var k = (type, kind);
                result[k] = result.GetValueOrDefault(k) + 1;
            }
            return result;
        }
    }

    private LinkedList<QueuedItem> BucketFor(int priority, DataKind kind)
    {
        // Buckets are created on first use and only removed by Clear, so empty ones stay in the
        // dictionary.
        if (!_buckets.TryGetValue((priority, kind), out var bucket))
        {
            bucket = [];
            _buckets[(priority, kind)] = bucket;
        }
        return bucket;
    }
}
