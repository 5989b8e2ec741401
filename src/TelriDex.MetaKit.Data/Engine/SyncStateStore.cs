/*
 * Keeps, per sync key, the last downloaded quote and, per type, a last-adjusted tick value in two
 * concurrent dictionaries, persisted as a JSON snapshot. Load must run first: it sets the data
 * directory, without which Save does nothing, and fills the dictionaries from the primary file,
 * else the backup file, else a legacy status file. Every mutator sets the dirty flag. The resets
 * and SetLastAdjustedDate save at once, while SetLastUpdated and RebuildFromFiles leave saving to
 * a later Save call. Save writes the primary file and then copies it over the backup.
 */
using System.Collections.Concurrent;
using TelriDex.MetaKit.Contracts;
using TelriDex.MetaKit.Contracts.Storage;
using TelriDex.MetaKit.Core.Common;
using TelriDex.MetaKit.Core.Legacy;
using Microsoft.Extensions.Logging;

namespace TelriDex.MetaKit.Data.Engine;

/// <summary>
/// Ledger các mốc đã tải xuống: mỗi (type, kind, symbol) → bản ghi cuối cùng đã có.
/// Lưu cả bản ghi cuối (date+time), không chỉ ngày. File lưu dạng JSON, kèm một bản sao dự phòng.
/// </summary>
public sealed class SyncStateStore
{
    private readonly ILogger<SyncStateStore> _log;
    private readonly object _fileGate = new();

    /// <summary>
    /// Keys come from DataPaths.SyncKey, so GetLastUpdated finds one (type, kind) by key prefix;
    /// ordinal comparison keeps matching case-sensitive.
    /// </summary>
    private ConcurrentDictionary<string, Quote> _lastUpdated = new(StringComparer.Ordinal);
    private ConcurrentDictionary<string, long> _lastAdjusted = new(StringComparer.Ordinal);
    private string? _dataDir;
    /// <summary>
    /// Volatile because mutators on any thread set it while Save reads and clears it.
    /// </summary>
    private volatile bool _dirty;

    public SyncStateStore(ILogger<SyncStateStore> log) { _log = log; }

    public int Count => _lastUpdated.Count;

    public void Load(string dataDir)
    {
        _dataDir = dataDir;
        var path = DataPaths.Extra(dataDir, DataPaths.SyncStateJson);
        var bak = DataPaths.Extra(dataDir, DataPaths.SyncStateBackupJson);
        // The backup is read only when reading the primary yields null.
        var snap = TryRead(path) ?? TryRead(bak);

        if (snap is null)
        {
            snap = TryMigrateLegacy(dataDir);
            if (snap is not null)
                _log.LogInformation("Đã chuyển trạng thái đồng bộ từ MetaKit 5 ({Count} mục)", snap.LastUpdated.Count);
        }

        // Fresh dictionaries replace the current ones, so in-memory entries from before this Load
        // are dropped; with no snapshot both start empty.
        _lastUpdated = new ConcurrentDictionary<string, Quote>(snap?.LastUpdated ?? new(),
            StringComparer.Ordinal);
        _lastAdjusted = new ConcurrentDictionary<string, long>(snap?.LastAdjustedDate ?? new(),
            StringComparer.Ordinal);
        // Only a snapshot migrated from a legacy file counts as dirty, so it is written once in
        // the new format right away.
        _dirty = snap?.MigratedFrom is not null;
        if (_dirty) Save();
    }

    public sealed class Snapshot
    {
        public int Schema { get; set; } = 1;
        public DateTime SavedAtUtc { get; set; }
        public string? MigratedFrom { get; set; }
        public Dictionary<string, Quote> LastUpdated { get; set; } = new();
        public Dictionary<string, long> LastAdjustedDate { get; set; } = new();
    }

    private Snapshot? TryRead(string path)
    {
        // Any read or parse error is logged and turned into null so Load can fall back to the next
        // source.
        try { return AtomicFile.ReadJson<Snapshot>(path, JsonDefaults.Web); }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "File trạng thái {Path} hỏng", path);
            return null;
        }
    }

    private Snapshot? TryMigrateLegacy(string dataDir)
    {
        // The legacy file is tried before its backup; the first one that exists and parses wins,
        // and a failed parse moves on to the next name.
        foreach (var name in new[] { DataPaths.DataStatusLegacy, DataPaths.DataStatusLegacyBackup })
        {
            var path = DataPaths.Extra(dataDir, name);
            if (!File.Exists(path)) continue;
            try
            {
                var legacy = LegacyFormats.ReadDataStatus(path);
                return new Snapshot
                {
                    LastUpdated = legacy.LastUpdated,
                    LastAdjustedDate = legacy.LastAdjustedDate,
                    MigratedFrom = name, SavedAtUtc = DateTime.UtcNow,
                };
            }
            catch (Exception ex) { _log.LogWarning(ex, "Không đọc được {Path} của MetaKit 5", path); }
        }
        return null;
    }

    /// <summary>Dựng lại ledger từ bản ghi cuối trong các file local đã có.</summary>
    public int RebuildFromFiles(string dataDir, IEnumerable<SymbolType> types)
    {
        // Only quotes found in files are added or replaced; entries for symbols with no file stay
        // as they were.
        int rebuilt = 0;
        foreach (var type in types)
        foreach (var kind in DataPaths.AllKinds())
        {
            var dir = DataPaths.KindDir(dataDir, kind, type.Type);
            if (!Directory.Exists(dir)) continue;
            foreach (var file in Directory.EnumerateFiles(dir, "*.dat"))
            {
                try
                {
                    using var reader = new AmiDatReader(file);
                    var last = reader.ReadLast();
                    // Files without a last record add nothing and are not counted.
                    if (last is null) continue;
                    var symbol = Path.GetFileNameWithoutExtension(file);
                    // The stored symbol comes from the file name, e.g. "ABC.dat" yields "ABC".
                    last.Symbol = symbol;
                    _lastUpdated[DataPaths.SyncKey(kind, type.Type, symbol)] = last;
                    rebuilt++;
                }
                catch (IOException) { }
            }
        }
        // Marks dirty without saving; the caller must call Save to persist the rebuilt ledger.
        _dirty = true;
        return rebuilt;
    }

    public void SetLastUpdated(DataKind kind, string type, string symbol, Quote quote)
    {
        _lastUpdated[DataPaths.SyncKey(kind, type, symbol)] = quote;
        // Only marks dirty; nothing reaches disk until Save is called.
        _dirty = true;
    }

    /// <summary>Tất cả mã có mốc cập nhật của một (type, kind).</summary>
    public Dictionary<string, Quote> GetLastUpdated(string type, DataKind kind)
    {
        var prefix = DataPaths.SyncKeyPrefix(kind, type);
        var result = new Dictionary<string, Quote>(StringComparer.Ordinal);
        foreach (var kv in _lastUpdated)
            if (kv.Key.StartsWith(prefix, StringComparison.Ordinal))
                result[kv.Key[prefix.Length..]] = kv.Value;
        return result;
    }

    public Quote? GetLast(DataKind kind, string type, string symbol) =>
        _lastUpdated.GetValueOrDefault(DataPaths.SyncKey(kind, type, symbol));

    public void ResetSymbols(IEnumerable<string> symbols, string type, DataKind kind)
    {
        foreach (var symbol in symbols)
            _lastUpdated.TryRemove(DataPaths.SyncKey(kind, type, symbol), out _);
        _dirty = true;
        Save();
    }

    public void ResetAll()
    {
        // Clears only last-updated quotes; last-adjusted dates are kept.
        _lastUpdated.Clear();
        _dirty = true;
        Save();
    }

    public long? GetLastAdjustedDate(string type) =>
        _lastAdjusted.TryGetValue(type, out var v) ? v : null;

    public void SetLastAdjustedDate(string type, long ticks)
    {
        _lastAdjusted[type] = ticks;
        _dirty = true;
        Save();
    }

    /// <summary>Ghi xuống đĩa nếu có thay đổi; <paramref name="force"/> ghi dù không đổi.</summary>
    public void Save(bool force = false)
    {
        var dir = _dataDir;
        // Before Load there is no directory and nothing is written; otherwise an unchanged store
        // writes only when forced.
        if (dir is null || (!_dirty && !force)) return;

        lock (_fileGate)
        {
            try
            {
                // Cleared before the dictionaries are copied, so a change made during the write
                // sets the flag again and is saved next time.
                _dirty = false;
                var snap = new Snapshot
                {
                    SavedAtUtc = DateTime.UtcNow,
                    LastUpdated = new(_lastUpdated, StringComparer.Ordinal),
                    LastAdjustedDate = new(_lastAdjusted, StringComparer.Ordinal),
                };
                var path = DataPaths.Extra(dir, DataPaths.SyncStateJson);
                AtomicFile.WriteJson(path, snap, JsonDefaults.Web);
                // The copy runs only after the primary write succeeds, so the backup holds the
                // last snapshot that was fully written.
                File.Copy(path, DataPaths.Extra(dir, DataPaths.SyncStateBackupJson), overwrite: true);
            }
            catch (Exception ex)
            {
                // Restoring the flag makes the next Save retry.
                _dirty = true;
                _log.LogWarning(ex, "Không lưu được trạng thái đồng bộ");
            }
        }
    }
}
