/*
 * Keeps the user's custom index definitions in memory, persists them as JSON in the data directory
 * and writes their computed values into the EOD store. Load must run first: it sets the directory
 * and reads the JSON, or migrates the legacy file when that read yields null. Until a directory is
 * set, Save and CalculateAsync throw and Delete writes nothing. One lock guards the list and the
 * directory, callers receive only clones, and Changed is raised after the lock is released.
 * CalculateAsync snapshots the definitions, then on a background task gathers each index's
 * component quotes, passes them to CustomIndexCalculator and rewrites that index's series.
 */
using TelriDex.MetaKit.Contracts;
using TelriDex.MetaKit.Contracts.Storage;
using TelriDex.MetaKit.Core.Common;
using TelriDex.MetaKit.Core.Legacy;
using TelriDex.MetaKit.Data.Storage;
using Microsoft.Extensions.Logging;

namespace TelriDex.MetaKit.Data.Indices;

/// <summary>Tạo/sửa/xóa CustomIndex + tính giá trị (đa luồng: chạy trên luồng nền).</summary>
public sealed class CustomIndexService
{
    private readonly AmiDataStore _ami;
    private readonly MetaStockSink _metaStock;
    private readonly ILogger<CustomIndexService> _log;
    private string? _dataDir;
    /// <summary>
    /// _gate guards _indices and _dataDir; events are raised only after it is released.
    /// </summary>
    private readonly object _gate = new();
    private List<CustomIndex> _indices = new();

    public CustomIndexService(AmiDataStore ami, MetaStockSink metaStock, ILogger<CustomIndexService> log)
    {
        _ami = ami; _metaStock = metaStock; _log = log;
    }

    public event Action? Changed;

    /// <summary>
    /// Returns copies, including the symbol arrays, so callers cannot change stored entries.
    /// </summary>
    public List<CustomIndex> List() { lock (_gate) return _indices.Select(Clone).ToList(); }

    public void Load(string dataDir)
    {
        string file = DataPaths.Extra(dataDir, DataPaths.UserIndicesJson);
        // Whether the JSON existed beforehand is recorded so that a migration which creates it can
        // be detected after the lock is released.
        bool fresh = !File.Exists(file);
        lock (_gate)
        {
            // The directory is set before reading because FallbackDat saves through SaveLocked,
            // which writes nothing without a directory.
            _dataDir = dataDir;
            try
            {
                _indices = AtomicFile.ReadJson<List<CustomIndex>>(file, JsonDefaults.Pascal) ?? FallbackDat(dataDir);
            }
            catch (Exception ex)
            {
                // Any read failure leaves the service with an empty list instead of propagating
                // the error.
                _log.LogError(ex, "Không đọc được danh sách chỉ số tự tạo");
                _indices = new List<CustomIndex>();
            }
        }
        if (fresh && File.Exists(file)) Changed?.Invoke(); // chỉ số MetaKit 5 vừa chuyển sang, như sau Save
    }

    /// <summary>
    /// Runs with _gate held and assigns _indices itself. With no legacy file it yields an empty
    /// list without writing; otherwise it writes the converted entries to JSON straight away.
    /// </summary>
    private List<CustomIndex> FallbackDat(string dataDir)
    {
        string dat = DataPaths.Extra(dataDir, DataPaths.UserIndicesLegacy);
        if (!File.Exists(dat))
        {
            _indices = new List<CustomIndex>();
            return _indices;
        }
        _indices = LegacyFormats.ReadUserIndices(dat);
        SaveLocked();
        _log.LogInformation("Đã chuyển {Count} chỉ số tự tạo từ MetaKit 5", _indices.Count);
        return _indices;
    }

    public CustomIndex Save(CustomIndex input, IReadOnlySet<string> validStocks)
    {
        // Normalises to an uppercase symbol with a single leading caret, so " ^abc " becomes
        // "^ABC"; a length of 1 means nothing but the caret remained.
        string symbol = "^" + (input.Symbol ?? "").Trim().TrimStart('^').ToUpperInvariant();
        if (symbol.Length == 1)
            throw new CustomIndexValidationException("Nhập mã chỉ số.");
        if (symbol.Substring(1).Any(c => !char.IsLetterOrDigit(c) && c != '_' && c != '-'))
            throw new CustomIndexValidationException("Mã chỉ số chỉ gồm chữ, số, '_' hoặc '-'.");
        // Component symbols are trimmed and uppercased, with blanks dropped and duplicates
        // removed.
        var items = (input.SymbolsInIndex ?? Array.Empty<string>())
            .Select(s => s.Trim().ToUpperInvariant()).Where(s => s.Length > 0).Distinct().ToArray();
        if (items.Length == 0)
            throw new CustomIndexValidationException("Chọn ít nhất một mã thành phần.");
        // An empty validStocks set disables this check; otherwise at most ten unknown symbols are
        // named in the message.
        var invalid = items.Where(s => validStocks.Count > 0 && !validStocks.Contains(s)).ToList();
        if (invalid.Count > 0)
            throw new CustomIndexValidationException("Mã không có trong danh sách cổ phiếu: " + string.Join(", ", invalid.Take(10)));

        CustomIndex entry;
        lock (_gate)
        {
            if (_dataDir == null) throw new CustomIndexValidationException("Chưa thiết lập thư mục dữ liệu.");
            // An entry is new when the input has no ID or an ID not in the list; its symbol must
            // be unique, except against the entry being edited.
            bool isNew = string.IsNullOrEmpty(input.ID) || _indices.All(i => i.ID != input.ID);
            if (_indices.Any(i => i.Symbol == symbol && (isNew || i.ID != input.ID)))
                throw new CustomIndexValidationException($"Chỉ số '{symbol.TrimStart('^')}' đã tồn tại. Chọn mã khác.");
            string name = string.IsNullOrWhiteSpace(input.Name) ? symbol : input.Name.Trim();
            if (isNew)
            {
                entry = new CustomIndex { ID = Guid.NewGuid().ToString(), Symbol = symbol, Name = name, SymbolsInIndex = items };
                _indices.Add(entry);
            }
            else
            {
                // Editing changes the stored entry in place before it is saved.
                entry = _indices.First(i => i.ID == input.ID);
                entry.Symbol = symbol; entry.Name = name; entry.SymbolsInIndex = items;
            }
            SaveLocked();
            // A clone is returned so the caller cannot alter the stored entry once the lock is
            // released.
            entry = Clone(entry);
        }
        Changed?.Invoke();
        return entry;
    }

    public void Delete(string id)
    {
        lock (_gate)
        {
            // Saves and raises Changed even when no entry matched the ID.
            _indices.RemoveAll(i => i.ID == id);
            SaveLocked();
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Must be called with _gate held; without a data directory nothing is written.
    /// </summary>
    private void SaveLocked()
    {
        if (_dataDir == null) return;
        AtomicFile.WriteJson(DataPaths.Extra(_dataDir, DataPaths.UserIndicesJson), _indices, JsonDefaults.Pascal);
    }

    /// <summary>Tính giá trị các chỉ số — chạy trên luồng nền qua Task.Run.</summary>
    public async Task CalculateAsync(float baseValue, int baseDate, SymbolType stockType,
        bool metaStock, IProgress<IndexProgressView> progress, CancellationToken ct = default)
    {
        List<CustomIndex> indices;
        string? dataDir;
        lock (_gate)
        {
            // Directory and definitions are copied under the lock, so the background work sees a
            // stable snapshot even if Save or Delete run meanwhile.
            dataDir = _dataDir ?? throw new CustomIndexValidationException("Chưa thiết lập thư mục dữ liệu.");
            indices = _indices.Select(Clone).ToList();
        }
        // These checks run on the calling thread, so their errors surface before any background
        // work starts.
        if (indices.Count == 0) throw new CustomIndexValidationException("Bạn chưa tạo chỉ số nào.");
        if (baseValue <= 0) throw new CustomIndexValidationException("Giá trị gốc phải lớn hơn 0.");

        await Task.Run(async () =>
        {
            // Bản MetaStock
            if (metaStock && _metaStock.IsReady)
            {
                progress.Report(new IndexProgressView { Message = "Đang tính cho MetaStock…", Percent = 2 });
                await _metaStock.CalculateIndexesAsync(baseValue, baseDate, indices, stockType, ct);
            }
            // AMI / DAT
            for (int ind = 0; ind < indices.Count; ind++)
            {
                ct.ThrowIfCancellationRequested();
                var idx = indices[ind];
                // Progress is 2 for MetaStock, then 5 + 90·ind/count per index; two indices report
                // 5 and 50.
                progress.Report(new IndexProgressView
                {
                    Message = $"Đang tính {idx.Symbol} ({ind + 1}/{indices.Count})…",
                    Percent = 5 + 90.0 * ind / indices.Count
                });
                var quotes = CalculateIndex(dataDir, baseValue, baseDate, idx, stockType).Values.ToList();
                var item = new SymbolItem { Exchange = "", Name = idx.Name, Symbol = idx.Symbol, Type = "custom" };
                // Deleting first and then writing with append leaves only the newly computed
                // series for this index.
                _ami.DeleteAll(dataDir, item, DataKind.EOD);
                _ami.Write(dataDir, item, DataKind.EOD, quotes, append: true);
            }
        }, ct);
    }

    /// <summary>
    /// Builds the date ⇒ quotes map the calculator expects from each component's EOD history.
    /// </summary>
    internal Dictionary<int, Quote> CalculateIndex(string dataDir, float baseValue, int baseDate,
        CustomIndex index, SymbolType stockType)
    {
        var all = new Dictionary<int, List<Quote>>();
        foreach (string sym in index.SymbolsInIndex)
        {
            var quotes = _ami.Read(dataDir, sym, stockType.Type, DataKind.EOD, 10000);
            // Each quote is stamped with its component symbol because the calculator matches
            // components across days by Symbol.
            foreach (var q in quotes) q.Symbol = sym;
            foreach (var q in quotes.Where(q => q.Date >= baseDate))
            {
                // Rows with any zero price are skipped, so the component counts as absent on that
                // date.
                if (q.Open == 0 || q.High == 0 || q.Low == 0 || q.Close == 0) continue;
                if (!all.TryGetValue(q.Date, out var list)) { list = new List<Quote>(); all.Add(q.Date, list); }
                list.Add(q);
            }
        }
        return CustomIndexCalculator.CalculateIndex(all, baseValue, baseDate, index);
    }

    /// <summary>
    /// The symbol array is copied so that clones share no mutable state with stored entries.
    /// </summary>
    private static CustomIndex Clone(CustomIndex i) =>
        new() { ID = i.ID, Symbol = i.Symbol, Name = i.Name, SymbolsInIndex = i.SymbolsInIndex.ToArray() };
}

/// <summary>
/// Carries a user-facing message for invalid input or missing setup, separate from storage errors.
/// </summary>
public sealed class CustomIndexValidationException : Exception
{
    public CustomIndexValidationException(string message) : base(message) { }
}

/// <summary>
/// Progress snapshot reported during CalculateAsync, which fills only Message and Percent.
/// </summary>
public sealed class IndexProgressView
{
    public string Message { get; set; } = "";
    public double Percent { get; set; }
    public bool Done { get; set; }
    public string? Error { get; set; }
    public string? LastCalculatedAt { get; set; }
}
