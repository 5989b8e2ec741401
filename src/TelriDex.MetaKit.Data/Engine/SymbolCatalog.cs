/*
 * Keeps the symbol list, symbol types, per-symbol info and custom indices in memory behind one
 * lock, with a (type, symbol) dictionary for direct lookup. Data arrives from the server through
 * ApplyServer and ApplyServerInfo, from disk through LoadCache, and from configuration through
 * SetCustomIndices. Every change to symbols or types re-merges the custom entries into the symbol
 * list, rebuilds the lookup dictionary, and then raises Changed outside the lock. Readers receive
 * copies or new lists, never the live fields. Persist writes the current lists back out as JSON
 * envelopes for other programs.
 */
using TelriDex.MetaKit.Contracts;
using TelriDex.MetaKit.Contracts.Storage;
using TelriDex.MetaKit.Contracts.Text;
using TelriDex.MetaKit.Core.Common;
using TelriDex.MetaKit.Core.Legacy;
using Microsoft.Extensions.Logging;

namespace TelriDex.MetaKit.Data.Engine;

/// <summary>Danh mục mã trong bộ nhớ + tra cứu nhanh + ghi siêu dữ liệu plugin.</summary>
public sealed class SymbolCatalog
{
    /// <summary>
    /// Display name of the synthetic "custom" type that ApplyServer appends to every server type
    /// list.
    /// </summary>
    public const string CustomTypeName = "Index tự tạo";

    private readonly ILogger<SymbolCatalog> _log;
    /// <summary>
    /// Guards every list field, _byKey and _fromServer; Changed is always invoked after the lock is
    /// released.
    /// </summary>
    private readonly object _gate = new();
    private List<SymbolItem> _symbols = [];                 // thuần + custom (để hiển thị/tìm kiếm)
    private List<SymbolType> _types = [];
    private List<SymbolInfo> _info = [];
    private List<CustomIndex> _customIndices = [];
    /// <summary>
    /// Replaced wholesale by RebuildIndexLocked; when two symbols share a type and code, the later
    /// one in _symbols wins.
    /// </summary>
    private Dictionary<(string type, string symbol), SymbolItem> _byKey = [];
    /// <summary>
    /// Set only when ApplyServer receives both non-empty lists, and never cleared, so cached data
    /// alone cannot make IsReady true.
    /// </summary>
    private bool _fromServer;

    public SymbolCatalog(ILogger<SymbolCatalog> log)
    {
        _log = log;
    }

    /// <summary>
    /// Raised by ApplyServer, SetCustomIndices and a successful LoadCache, but not by
    /// ApplyServerInfo.
    /// </summary>
    public event Action? Changed;

    /// <summary>Đã có được danh mục đầy đủ từ server (không tính cache cũ).</summary>
    public bool IsReady { get { lock (_gate) return _fromServer && _symbols.Count > 0 && _types.Count > 0; } }

    /// <summary>Đã có danh mục (kể cả từ bộ nhớ đệm).</summary>
    public bool HasAny { get { lock (_gate) return _symbols.Count > 0 && _types.Count > 0; } }
    public List<SymbolType> Types { get { lock (_gate) return [.. _types]; } }
    /// <summary>
    /// Same as Types but without the synthetic custom type.
    /// </summary>
    public List<SymbolType> MainTypes { get { lock (_gate) return _types.Where(t => t.Type != "custom").ToList(); } }

    public SymbolType? GetType(string type)
    {
        lock (_gate) return _types.FirstOrDefault(t => t.Type == type);
    }

    public SymbolItem? GetSymbol(string symbol, string type)
    {
        lock (_gate) return _byKey.GetValueOrDefault((type, symbol));
    }

    public List<SymbolItem> SymbolsOfType(string type)
    {
        lock (_gate) return _symbols.Where(s => s.Type == type).ToList();
    }

    /// <summary>Số mã theo nhóm (gồm cả 'custom' từ cấu hình).</summary>
    public Dictionary<string, int> CountByType()
    {
        lock (_gate)
        {
            var result = _symbols.GroupBy(s => s.Type).ToDictionary(g => g.Key, g => g.Count());
            // The custom count comes from _customIndices rather than the grouping, and the key is
            // present even when there are zero custom indices.
            result["custom"] = _customIndices.Count;
            return result;
        }
    }

    /// <summary>Toàn bộ mã cho màn "tự tạo custom index" (gồm 1 dòng custom); name đã bỏ dấu.</summary>
    public List<SymbolItem> AllSymbolsWithCustom()
    {
        lock (_gate)
        {
            // Custom rows are rebuilt from _customIndices so their names can be stripped of
            // diacritics and their Exchange set to an empty string instead of null.
            var result = _symbols.Where(s => s.Type != "custom").ToList();
            foreach (var index in _customIndices)
                result.Add(new SymbolItem
                {
                    Symbol = index.Symbol,
                    Name = VietnameseText.RemoveDiacritics(index.Name),
                    Exchange = "", ICBIndustry = "", Type = "custom"
                });
            return result;
        }
    }

    public List<SymbolInfo> Info { get { lock (_gate) return [.. _info]; } }

    public SymbolInfo? GetInfo(string symbol, string type)
    {
        lock (_gate) return _info.FirstOrDefault(i => i.Symbol == symbol && i.Type == type);
    }

    /// <summary>Tìm kiếm đơn giản (cho API), có bỏ dấu tiếng Việt thật.</summary>
    public List<SymbolItem> Search(string query, string? type, int limit)
    {
        // Ranks matches as 0 for an exact symbol, 1 for a symbol prefix, 3 when the folded name
        // contains the query, and 2 when only the symbol contains it; for example, query "vn"
        // against symbol "VNM" gives rank 1.
        var q = VietnameseText.Fold(query).Trim();
        lock (_gate)
        {
            IEnumerable<SymbolItem> source = type is null ? _symbols : _symbols.Where(s => s.Type == type);
            // An empty query skips ranking and returns the first limit items in stored order.
            if (q.Length == 0)
                return source.Take(limit).ToList();

            return source
                .Select(s =>
                {
                    var symLower = s.Symbol.ToLowerInvariant();
                    var rank = symLower == q ? 0 : symLower.StartsWith(q, StringComparison.Ordinal) ? 1
                        : VietnameseText.Fold(s.Name).Contains(q, StringComparison.Ordinal) ? 3
                        : symLower.Contains(q, StringComparison.Ordinal) ? 2 : -1;
                    return (item: s, rank: rank);
                })
                .Where(x => x.rank >= 0)
                .OrderBy(x => x.rank).ThenBy(x => TypeRank(x.item.Type)).ThenBy(x => x.item.Symbol.Length).ThenBy(x => x.item.Symbol, StringComparer.Ordinal)
                .Take(limit)
                .Select(x => x.item)
                .ToList();
        }
    }

    /// <summary>
    /// Any type not listed ranks 5, after all listed types.
    /// </summary>
    private static int TypeRank(string type) => type switch
    {
        "stock" => 0, "index" => 1, "futures" => 2, "warrant" => 3, _ => 5
    };

    /// <summary>Áp danh mục mới từ server.</summary>
    public void ApplyServer(List<SymbolItem>? symbols, List<SymbolType>? types)
    {
        lock (_gate)
        {
            // A null or empty list leaves the current data untouched; entries with an empty symbol
            // code are dropped.
            if (symbols is { Count: > 0 })
                _symbols = symbols.Where(s => !string.IsNullOrEmpty(s.Symbol)).ToList();
            if (types is { Count: > 0 })
            {
                // Any custom type sent by the server is replaced by the local one, which always
                // has HasEOD set.
                var mapped = types.Where(t => t.Type != "custom").ToList();
                mapped.Add(new SymbolType { Type = "custom", Name = CustomTypeName, HasEOD = true });
                _types = mapped;
            }
            // Chỉ coi là “từ server” khi đủ cả symbols và types. Gọi chỉ một hàm apply
            // không được tạo ra trạng thái “sẵn sàng” giả.
            if (symbols is { Count: > 0 } && types is { Count: > 0 })
                _fromServer = true;
            // Merging must precede the rebuild so custom entries end up in _byKey.
            MergeCustomLocked();
            RebuildIndexLocked();
        }
        Changed?.Invoke();
    }

    public void ApplyServerInfo(List<SymbolInfo>? info)
    {
        if (info is null) { return; }
        // A null list is ignored but an empty list does replace the info; no index rebuild and no
        // Changed event follow.
        lock (_gate) { _info = info; }
    }

    public void SetCustomIndices(IEnumerable<CustomIndex> indices)
    {
        lock (_gate)
        {
            _customIndices = indices.ToList();
            MergeCustomLocked();
            RebuildIndexLocked();
        }
        Changed?.Invoke();
    }

    private void MergeCustomLocked()
    {
        // Removing before adding keeps repeated merges from duplicating custom entries.
        _symbols.RemoveAll(s => s.Type == "custom");
        _symbols.AddRange(_customIndices.Select(i =>
            new SymbolItem { Symbol = i.Symbol, Name = i.Name, Exchange = null, Type = "custom" }));
    }

    private void RebuildIndexLocked()
    {
        var index = new Dictionary<(string, string), SymbolItem>(_symbols.Count);
        foreach (var s in _symbols)
            index[(s.Type, s.Symbol)] = s;
        _byKey = index;
    }

    // ---- bộ nhớ đệm (tốc độ khởi động) ----

    public void LoadCache(string dataDir)
    {
        try
        {
            var extra = DataPaths.ExtraDir(dataDir);
            var envelope = AtomicFile.ReadJson<MetadataEnvelope<SymbolItem>>(Path.Combine(extra, DataPaths.SymbolsJson), JsonDefaults.Pascal);
            var types = AtomicFile.ReadJson<MetadataEnvelope<SymbolType>>(Path.Combine(extra, DataPaths.TypesJson), JsonDefaults.Pascal);
            var info = AtomicFile.ReadJson<MetadataEnvelope<SymbolInfo>>(Path.Combine(extra, DataPaths.SymbolInfoJson), JsonDefaults.Pascal);
            var cachedSymbols = envelope?.Items;
            var cachedTypes = types?.Items;
            var cachedInfo = info?.Items;
            // The legacy symbol and type files are read only when the JSON envelope yields no
            // items; symbol info has no legacy fallback.
            if (cachedSymbols == null && File.Exists(Path.Combine(extra, DataPaths.SymbolsLegacy)))
                cachedSymbols = LegacyFormats.ReadSymbols(Path.Combine(extra, DataPaths.SymbolsLegacy));
            if (cachedTypes == null && File.Exists(Path.Combine(extra, DataPaths.TypesLegacy)))
                cachedTypes = LegacyFormats.ReadSymbolTypes(Path.Combine(extra, DataPaths.TypesLegacy));

            lock (_gate)
            {
                // The cache fills only lists that are still empty, so it never overwrites data the
                // server has already applied; cached custom rows are discarded because
                // MergeCustomLocked rebuilds them.
                if (_symbols.Count == 0 && cachedSymbols is not null)
                    _symbols = cachedSymbols.Where(s => s.Type != "custom").ToList();
                if (_types.Count == 0 && cachedTypes is not null)
                    _types = cachedTypes;
                if (_info.Count == 0 && cachedInfo is not null)
                    _info = cachedInfo;
                MergeCustomLocked();
                RebuildIndexLocked();
            }
            Changed?.Invoke();
        }
        catch (Exception ex)
        {
            // Any read failure ends up here, so Changed is not raised and nothing from the cache
            // is applied.
            _log.LogWarning(ex, "Không nạp được bộ nhớ đệm danh mục mã");
        }
    }

    /// <summary>Ghi siêu dữ liệu plugin (JSON) để chương trình khác đọc.</summary>
    public void Persist(string dataDir, bool symbolInfoUpdated = false)
    {
        try
        {
            var extra = DataPaths.ExtraDir(dataDir);
            Directory.CreateDirectory(extra);

            List<SymbolItem> symbols;
            List<SymbolType> types;
            List<SymbolInfo> info;
            lock (_gate)
            {
                // Writing is skipped while either list is empty, so an empty catalog never
                // overwrites existing files.
                if (_symbols.Count == 0 || _types.Count == 0)
                    return;
                types = [.. _types];
                info = [.. _info];
            }
            // Called after releasing the lock because AllSymbolsWithCustom takes the same lock
            // itself.
            symbols = AllSymbolsWithCustom();

            AtomicFile.WriteJson(Path.Combine(extra, DataPaths.SymbolsJson), Envelope(symbols), JsonDefaults.Pascal);
            AtomicFile.WriteJson(Path.Combine(extra, DataPaths.TypesJson), Envelope(types), JsonDefaults.Pascal);
            // Info is written only when the caller flags it as updated and it holds at least one
            // entry.
            if (symbolInfoUpdated && info.Count > 0)
                AtomicFile.WriteJson(Path.Combine(extra, DataPaths.SymbolInfoJson), Envelope(info), JsonDefaults.Pascal);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Không ghi được metadata cho plugin");
        }
    }

    /// <summary>
    /// Each envelope records the assembly version and the UTC time at which it was built.
    /// </summary>
    private static MetadataEnvelope<T> Envelope<T>(List<T> items) =>
        new()
        {
            Producer = "TelriDex MetaKit " + typeof(SymbolCatalog).Assembly.GetName().Version,
            GeneratedAtUtc = DateTime.UtcNow,
            Items = items
        };
}
