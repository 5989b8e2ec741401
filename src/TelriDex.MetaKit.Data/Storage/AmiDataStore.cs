/*
 * Reads and writes per-symbol .dat quote files through AmiDatWriter and AmiDatReader, placing each
 * file where DataPaths.DatFile puts it. Writes, last-bar updates and deletes lock a per-path
 * object held in a static dictionary, so they are serialised across every instance. Reads take no
 * lock. Write and UpdateLast turn failures into a log entry, a WriteFailed event and a false
 * result.
 */
using System.Collections.Concurrent;
using TelriDex.MetaKit.Contracts;
using TelriDex.MetaKit.Contracts.Storage;
using Microsoft.Extensions.Logging;

namespace TelriDex.MetaKit.Data.Storage;

/// <summary>
/// Đọc/ghi dữ liệu theo định dạng .dat gốc, có khoá per-symbol để ghi/đọc không xung đột nhau.
/// </summary>
public sealed class AmiDataStore
{
    /// <summary>
    /// Static so every AmiDataStore instance shares one lock per file. Keys ignore case, so paths
    /// that differ only in case share a lock, and entries are never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> FileLocks = new(StringComparer.OrdinalIgnoreCase);

    private readonly ILogger<AmiDataStore> _log;

    public AmiDataStore(ILogger<AmiDataStore> log) => _log = log;

    /// <summary>Sự kiện ghi dữ liệu lỗi (để cảnh báo trên giao diện).</summary>
    public event Action<string, Exception>? WriteFailed;

    public static string FilePath(string dataDir, DataKind kind, string type, string symbol)
        => DataPaths.DatFile(dataDir, kind, type, symbol);

    private static object LockFor(string path) => FileLocks.GetOrAdd(path, _ => new object());

    public bool Write(string dataDir, SymbolItem symbol, DataKind kind, IList<Quote> quotes, bool overwrite = false, bool append = false)
    {
        // An empty batch counts as success and creates neither the folder nor the file.
        if (quotes.Count == 0) return true;
        var path = FilePath(dataDir, kind, symbol.Type, symbol.Symbol);
        try
        {
            // Created outside the lock; this is a no-op when the folder already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            lock (LockFor(path))
            using (var writer = new AmiDatWriter(path))
                writer.WriteQuotes(quotes, overwrite && !append);
            return true;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Ghi {Path} thất bại", path);
            WriteFailed?.Invoke(path, ex);
            return false;
        }
    }

    /// <summary>
    /// Same locking and failure reporting as Write, but it passes a single quote to
    /// UpdateLastQuote.
    /// </summary>
    public bool UpdateLast(string dataDir, SymbolItem symbol, DataKind kind, Quote quote)
    {
        var path = FilePath(dataDir, kind, symbol.Type, symbol.Symbol);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            lock (LockFor(path))
            using (var writer = new AmiDatWriter(path))
                writer.UpdateLastQuote(quote);
            return true;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Cập nhật bar cuối {Path} thất bại", path);
            WriteFailed?.Invoke(path, ex);
            return false;
        }
    }

    public void DeleteAll(string dataDir, SymbolItem symbol, DataKind kind)
    {
        var path = FilePath(dataDir, kind, symbol.Type, symbol.Symbol);
        // A missing file is a no-op. Exceptions are not caught here, so they reach the caller
        // without raising WriteFailed.
        if (!File.Exists(path)) return;
        lock (LockFor(path))
        using (var writer = new AmiDatWriter(path))
            writer.DeleteAllQuotes();
    }

    /// <summary>
    /// Takes no file lock, so it can run while a writer holds the same path.
    /// </summary>
    public List<Quote> Read(string dataDir, string symbol, string type, DataKind kind, int count)
        => AmiDatReader.TryReadQuotes(FilePath(dataDir, kind, type, symbol), count);

    public Quote? ReadLast(string dataDir, string symbol, string type, DataKind kind)
    {
        var path = FilePath(dataDir, kind, type, symbol);
        try
        {
            // Only IOException is mapped to null; any other exception from AmiDatReader
            // propagates.
            if (!File.Exists(path)) return null;
            using var reader = new AmiDatReader(path);
            return reader.ReadLast();
        }
        catch (IOException) { return null; }
    }
}
