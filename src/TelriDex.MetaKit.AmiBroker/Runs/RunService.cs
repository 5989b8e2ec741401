/*
 * Runs requests for AmiBroker one at a time, stores each outcome on disk and keeps an index of run
 * summaries. Start adds a queued summary to the in-memory index (saved as index.json) and begins
 * ExecuteAsync on a background task. That task waits on a one-slot semaphore, which
 * TryReserveAmiBroker can also take without waiting, then calls the runner. Success, cancellation
 * and failure are all written to result.json in the run's directory and cached, and then reported
 * through the Progress and Completed events and the task that WaitAsync awaits. Summaries given to
 * callers are Clone copies, so callers cannot change index entries.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.Json;
using TelriDex.MetaKit.Contracts;
using TelriDex.MetaKit.Contracts.Storage;
using TelriDex.MetaKit.Core;
using TelriDex.MetaKit.Core.Common;
using TelriDex.MetaKit.Core.Settings;
using TelriDex.MetaKit.Data.Explorer;
using Microsoft.Extensions.Logging;

namespace TelriDex.MetaKit.AmiBroker.Runs;

// ---- models ----------------------------------------------------------------

public sealed class TradeModel
{
    public string Symbol { get; set; } = "";
    public bool Long { get; set; } = true;
    public int EntryDate { get; set; }
    public int EntryTime { get; set; }
    public double EntryPrice { get; set; }
    /// <summary>
    /// A null ExitDate means SymbolChart adds no exit signal for the trade and ExportCsv leaves the
    /// exit date and price cells empty.
    /// </summary>
    public int? ExitDate { get; set; }
    public int? ExitTime { get; set; }
    public double? ExitPrice { get; set; }
    public double Shares { get; set; }
    public double Profit { get; set; }
    /// <summary>
    /// ExportCsv writes Profit rounded to whole units and ProfitPct with at most four decimals.
    /// </summary>
    public double ProfitPct { get; set; }
    public int Bars { get; set; }
    public bool Open { get; set; }
}

public sealed class MonthlyReturnModel
{
    public int Year { get; set; }
    public int Month { get; set; }
    public double Ret { get; set; }
}

public sealed class DistributionBucket
{
    public double From { get; set; }
    public double To { get; set; }
    public int Count { get; set; }
}

public sealed class ContributorModel
{
    public string Symbol { get; set; } = "";
    public double Profit { get; set; }
    public int Trades { get; set; }
}

public sealed class RobustnessCheckModel
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Status { get; set; } = "pass";
    public string Detail { get; set; } = "";
}

public sealed class MonteCarloModel
{
    public int Runs { get; set; }
    public double P5Cagr { get; set; }
    public double P50Cagr { get; set; }
    public double P95Cagr { get; set; }
    public double P95MaxDrawdownPct { get; set; }
}

public sealed class RobustnessModel
{
    public string Grade { get; set; } = "C";
    public double Score { get; set; }
    public List<RobustnessCheckModel> Checks { get; set; } = [];
    public MonteCarloModel? MonteCarlo { get; set; }
}

public sealed class BacktestResultModel
{
    public BacktestMetricsModel Metrics { get; set; } = new();
    public List<SeriesPoint> Equity { get; set; } = [];
    public List<SeriesPoint> Benchmark { get; set; } = [];
    public List<SeriesPoint> Drawdown { get; set; } = [];
    public List<MonthlyReturnModel> Monthly { get; set; } = [];
    public List<TradeModel> Trades { get; set; } = [];
    public List<DistributionBucket> Distribution { get; set; } = [];
    public List<ContributorModel> Contributors { get; set; } = [];
    public RobustnessModel? Robustness { get; set; }
    public List<string> Assumptions { get; set; } = [];
}

public sealed class OptimizationRowModel
{
    public List<double> Values { get; set; } = [];
    public Dictionary<string, double> Metrics { get; set; } = new();
}

public sealed class OptimizationResultModel
{
    public List<string> Params { get; set; } = [];
    public string Objective { get; set; } = "";
    public List<OptimizationRowModel> Rows { get; set; } = [];
}

public sealed class RunResultModel
{
    public RunSummaryModel Summary { get; set; } = new();
    public RunRequestModel Request { get; set; } = new();
    /// <summary>
    /// SymbolChart checks Backtest before Exploration, while ExportCsv checks Exploration before
    /// Backtest.
    /// </summary>
    public ExplorationResultModel? Exploration { get; set; }
    public BacktestResultModel? Backtest { get; set; }
    public OptimizationResultModel? Optimization { get; set; }
    public List<RunLogLineModel> Log { get; set; } = [];
    public List<RunErrorModel> Errors { get; set; } = [];
}

public sealed class RunProgressModel
{
    public string Id { get; set; } = "";
    /// <summary>
    /// ExecuteAsync sends "queued" before it waits on the gate, and at the end sends the summary's
    /// final status with Percent 100.
    /// </summary>
    public string Status { get; set; } = "running";
    public double? Percent { get; set; }
    public string Message { get; set; } = "";
}

public sealed class SignalModel
{
    /// <summary>
    /// For trades, D and T come from the entry or exit date and time; for exploration rows T stays
    /// 0.
    /// </summary>
    public int D { get; set; }
    public int T { get; set; }
    public string Kind { get; set; } = "buy"; // buy | sell | short | cover
    public double Price { get; set; }
}

public sealed class SymbolChartModel
{
    public BarsView Bars { get; set; } = new();
    public List<SignalModel> Signals { get; set; } = [];
    public List<TradeModel> Trades { get; set; } = [];
}

// ---- service ---------------------------------------------------------------

/// <summary>
/// Orchestrates runs: a single global AmiBroker gate, cancellation, result persistence
/// in a result.json per run and an index of run summaries.
/// </summary>
public sealed class RunService
{
    private readonly AnalysisRunner _runner;
    private readonly DataExplorer _explorer;
    private readonly SettingsStore _settings;
    private readonly AppPaths _paths;
    private readonly ILogger<RunService> _log;
    /// <summary>
    /// One-slot gate shared by ExecuteAsync and TryReserveAmiBroker, so at most one holder talks to
    /// AmiBroker at a time.
    /// </summary>
    private readonly SemaphoreSlim _amiGate = new(1, 1);
    /// <summary>
    /// Guards _index, which is a plain List that request threads and background run tasks both
    /// touch.
    /// </summary>
    private readonly object _indexGate = new();
    /// <summary>
    /// Holds the completion source of each run still in flight, so WaitAsync can await it; the
    /// entry is removed after the result is cached.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<RunResultModel>> _pending = new();
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _cancels = new();
    /// <summary>
    /// Results from this session or read back from disk; this class only ever adds to it.
    /// </summary>
    private readonly ConcurrentDictionary<string, RunResultModel> _cache = new();
    /// <summary>
    /// Kept in insertion order; SaveIndex cuts it to the 500 most recent entries.
    /// </summary>
    private readonly List<RunSummaryModel> _index;

    public RunService(AnalysisRunner runner, DataExplorer explorer, SettingsStore settings, AppPaths paths, ILogger<RunService> log)
    {
        _runner = runner;
        _explorer = explorer;
        _settings = settings;
        _paths = paths;
        _log = log;
        _index = LoadIndex();
    }

    /// <summary>
    /// Progress is raised from background run tasks, so subscribers are called off the caller's
    /// thread.
    /// </summary>
    public event Action<RunProgressModel>? Progress;
    public event Action<RunSummaryModel>? Completed;

    /// <summary>Giữ khoá AmiBroker cho công việc nền nếu đang rảnh; trả về null nếu không.</summary>
    public IDisposable? TryReserveAmiBroker() => _amiGate.Wait(0) ? new GateLease(_amiGate) : null;

    /// <summary>
    /// Release happens only on Dispose. The Interlocked flag makes a second Dispose do nothing, so
    /// the one-slot semaphore is never released twice, which would throw.
    /// </summary>
    private sealed class GateLease(SemaphoreSlim gate) : IDisposable
    {
        private readonly SemaphoreSlim _gate = gate;
        private int _done;
        public void Dispose() { if (Interlocked.Exchange(ref _done, 1) == 0) _gate.Release(); }
    }

    private string IndexFile => Path.Combine(_paths.Runs, "index.json");

    private List<RunSummaryModel> LoadIndex()
    {
        try
        {
            var idx = AtomicFile.ReadJson<List<RunSummaryModel>>(IndexFile, JsonDefaults.Web) ?? [];
            // No run from an earlier process can still be executing, so queued or running entries
            // are marked cancelled, keeping any headline they already have.
            foreach (var s in idx.Where(s => s.Status is "queued" or "running"))
            {
                s.Status = "cancelled";
                s.Headline ??= "Bị gián đoạn khi đóng ứng dụng";
            }
            return idx;
        }
        catch (Exception e)
        {
            // An unreadable index gives an empty list, and the next SaveIndex overwrites the file
            // with it.
            _log.LogWarning(e, "Chỉ mục lượt chạy hỏng");
            return [];
        }
    }

    private void SaveIndex()
    {
        lock (_indexGate)
        {
            // Drops from the front, so the newest are kept: with 503 entries, the first 3 are
            // removed.
            if (_index.Count > 500) _index.RemoveRange(0, _index.Count - 500);
            AtomicFile.WriteJson(IndexFile, _index, JsonDefaults.Web);
        }
    }

    public RunSummaryModel Start(RunRequestModel request)
    {
        // A timestamp to the second plus the first six hex digits of a new GUID, so two runs
        // started in the same second still get different ids.
        var id = DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..6];
        var summary = new RunSummaryModel
        {
            Id = id,
            Mode = request.Mode,
            Status = "queued",
            StartedAt = DateTime.Now.ToString("o"),
            StrategyId = request.StrategyId,
            ConversationId = request.ConversationId,
            Label = request.Label,
        };
        // Added before the task starts, so List and Get see the queued run at once.
        lock (_indexGate) _index.Add(summary);
        SaveIndex();

        // Continuations run asynchronously, so TrySetResult at the end of ExecuteAsync does not
        // run WaitAsync callers inline on the run's thread.
        var tcs = new TaskCompletionSource<RunResultModel>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Both maps are filled before Task.Run, so WaitAsync and Cancel can find the run as soon
        // as Start returns.
        _pending[id] = tcs;
        var cts = new CancellationTokenSource();
        _cancels[id] = cts;

        // The task is discarded; callers get the outcome through tcs, the events and Get.
        _ = Task.Run(() => ExecuteAsync(request, summary, tcs, cts.Token));
        return Clone(summary);
    }

    public async Task<RunResultModel> WaitAsync(string id, CancellationToken ct)
    {
        // ct only cancels this wait, not the run. A finished or unknown id goes through Get, and a
        // miss there throws KeyNotFoundException.
        if (_pending.TryGetValue(id, out var tcs)) return await tcs.Task.WaitAsync(ct);
        return Get(id) ?? throw new KeyNotFoundException("Không tìm thấy lượt chạy " + id);
    }

    public void Cancel(string id)
    {
        // Does nothing for unknown or finished ids. The token is checked both while the run waits
        // on the gate and by the runner.
        if (_cancels.TryGetValue(id, out var cts)) cts.Cancel();
    }

    private async Task ExecuteAsync(RunRequestModel request, RunSummaryModel summary, TaskCompletionSource<RunResultModel> tcs, CancellationToken ct)
    {
        RunResultModel result;
        try
        {
            Report(new RunProgressModel { Id = summary.Id, Status = "queued", Message = "Đang chờ AmiBroker…" });
            // If cancelled here, the OperationCanceledException skips the inner try, so Release
            // runs only when the gate was actually taken.
            await _amiGate.WaitAsync(ct);
            try
            {
                summary.Status = "running";
                SaveIndex();
                // The runner gets Report as its progress callback and the same token, and fills in
                // the summary itself.
                result = await _runner.ExecuteAsync(request, summary, Report, ct);
            }
            finally
            {
                _amiGate.Release();
            }
        }
        catch (OperationCanceledException)
        {
            // A cancelled run keeps only its summary and request, whether it was stopped while
            // queued or inside the runner.
            summary.Status = "cancelled";
            summary.FinishedAt = DateTime.Now.ToString("o");
            summary.Headline = "Đã huỷ";
            result = new RunResultModel { Summary = summary, Request = request };
        }
        catch (Exception e)
        {
            _log.LogError(e, "Lượt chạy {Id} lỗi", summary.Id);
            // Any other failure becomes the headline and the single error entry.
            summary.Status = "failed";
            summary.FinishedAt = DateTime.Now.ToString("o");
            summary.Headline = e.Message;
            result = new RunResultModel { Summary = summary, Request = request };
            result.Errors.Add(new RunErrorModel { Message = e.Message });
        }

        // Persist.
        try
        {
            // Cancelled and failed results are saved too; a write failure is only logged, and the
            // result is still cached and returned.
            var dir = _paths.RunDir(summary.Id);
            Directory.CreateDirectory(dir);
            AtomicFile.WriteJson(Path.Combine(dir, "result.json"), result, JsonDefaults.Web);
        }
        catch (Exception e) { _log.LogWarning(e, "Không lưu được kết quả lượt chạy"); }

        // Cached before leaving _pending, so a WaitAsync that misses _pending still finds the
        // result through Get's cache lookup.
        _cache[summary.Id] = result;
        SaveIndex();
        _cancels.TryRemove(summary.Id, out _);
        _pending.TryRemove(summary.Id, out _);
        Report(new RunProgressModel { Id = summary.Id, Status = summary.Status, Message = summary.Headline ?? "", Percent = 100 });
        Completed?.Invoke(Clone(summary));
        // Set last, so waiters resume only after the index is saved and both events have fired.
        tcs.TrySetResult(result);
    }

    private void Report(RunProgressModel p)
    {
        // A throwing subscriber is logged, not passed on, so it cannot fail the run or skip the
        // final steps.
        try { Progress?.Invoke(p); }
        catch (Exception e) { _log.LogDebug(e, "Lỗi phát tiến độ"); }
    }

    public RunResultModel? Get(string id)
    {
        if (_cache.TryGetValue(id, out var c)) return c;
        try
        {
            var file = Path.Combine(_paths.RunDir(id), "result.json");
            var r = AtomicFile.ReadJson<RunResultModel>(file, JsonDefaults.Web);
            // Only non-null results are cached. When the read gives null, the index entry is
            // returned as a summary-only result, for example for a run still queued.
            if (r is not null) _cache[id] = r;
            else lock (_indexGate)
            {
                var s = _index.FirstOrDefault(x => x.Id == id);
                if (s is not null) return new RunResultModel { Summary = Clone(s) };
            }
            return r;
        }
        catch (Exception e)
        {
            // Read errors give null without looking in the index.
            _log.LogWarning(e, "Không đọc được kết quả {Id}", id);
            return null;
        }
    }

    public List<RunSummaryModel> List(string? strategyId, string? conversationId, int limit)
    {
        // A null filter matches everything. StartedAt is a round-trip ("o") string, so ordinal
        // order is newest-first. A limit of 0 becomes 1, and 900 becomes 500.
        lock (_indexGate)
            return _index
                .Where(s => (strategyId is null || s.StrategyId == strategyId)
                         && (conversationId is null || s.ConversationId == conversationId))
                .OrderByDescending(s => s.StartedAt, StringComparer.Ordinal)
                .Take(Math.Clamp(limit, 1, 500))
                .Select(Clone)
                .ToList();
    }

    public RunSummaryModel? Latest(string? strategyId, string? conversationId) =>
        List(strategyId, conversationId, 1).FirstOrDefault();

    public RobustnessModel? Robustness(string id) => Get(id)?.Backtest?.Robustness;

    // ---- per-symbol chart ----

    public SymbolChartModel SymbolChart(string runId, string symbol)
    {
        var r = Get(runId) ?? throw new KeyNotFoundException("Không tìm thấy lượt chạy");
        var dir = _settings.Current.DataDir ?? throw new InvalidOperationException("Chưa thiết lập thư mục dữ liệu");

        var m = new SymbolChartModel();
        var kind = "stock";
        // Tries "stock" first, then the other kinds in turn, keeping the first that has bars; if
        // none do, Bars stays the last empty result.
        m.Bars = _explorer.GetBars(dir, symbol, kind, DataKind.EOD, null, null, 2000);
        if (m.Bars.Date.Count == 0)
        {
            foreach (var k in new[] { "index", "futures", "warrant", "custom" })
            {
                m.Bars = _explorer.GetBars(dir, symbol, k, DataKind.EOD, null, null, 2000);
                if (m.Bars.Date.Count > 0) break;
            }
        }

        // A backtest's trades take precedence over exploration rows for the same run.
        if (r.Backtest is not null)
        {
            m.Trades = r.Backtest.Trades.Where(t => t.Symbol == symbol).ToList();
            foreach (var t in m.Trades)
            {
                // Each trade gives an entry signal, plus an exit signal when ExitDate is set; a
                // missing exit time or price becomes 0.
                m.Signals.Add(new SignalModel { D = t.EntryDate, T = t.EntryTime, Kind = t.Long ? "buy" : "short", Price = t.EntryPrice });
                if (t.ExitDate is not null) m.Signals.Add(new SignalModel { D = t.ExitDate.Value, T = t.ExitTime ?? 0, Kind = t.Long ? "sell" : "cover", Price = t.ExitPrice ?? 0 });
            }
        }
        else if (r.Exploration is not null)
        {
            var e = r.Exploration;
            // FindIndex gives -1 when the column is absent, and the later checks treat -1 as "no
            // such column".
            var buyIdx = e.Columns.FindIndex(c => c.Key == "buy");
            var sellIdx = e.Columns.FindIndex(c => c.Key == "sell");
            foreach (var row in e.Rows.Where(rw => CellText(rw[e.SymbolColumn]) == symbol))
            {
                // With no date column, every row is skipped, so no signals come from the
                // exploration.
                if (e.DateColumn is not { } dc) continue;
                if (CellInt(row[dc]) is not int d) continue;
                var bi = m.Bars.Date.IndexOf(d);
                // Price is the close of the loaded bar with the same date, or 0 when that date is
                // not among the loaded bars.
                var price = bi >= 0 ? m.Bars.Close[bi] : 0f;
                var isSell = sellIdx >= 0 && CellNumber(row[sellIdx]) is double sv && sv > 0;
                // Without a buy column, any non-sell row counts as buy. The kind is "sell" only
                // when sell > 0 and buy is not: buy=1 with sell=1 gives "buy", and buy=0 with
                // sell=1 gives "sell".
                var isBuy = buyIdx < 0 ? !isSell : CellNumber(row[buyIdx]) is double bv && bv > 0;
                m.Signals.Add(new SignalModel { D = d, Kind = isSell && !isBuy ? "sell" : "buy", Price = price });
            }
        }
        return m;
    }

    // Ô của lượt chạy đọc lại từ result.json là JsonElement; lượt vừa chạy giữ string/int/double.
    private static string? CellText(object? v) => v is JsonElement { ValueKind: JsonValueKind.String } j ? j.GetString() : v as string;
    /// <summary>
    /// A JSON number that does not fit an Int32 gives null, because a JsonElement is never an int?.
    /// </summary>
    private static int? CellInt(object? v) => v is JsonElement { ValueKind: JsonValueKind.Number } j && j.TryGetInt32(out var i) ? i : v as int?;
    /// <summary>
    /// Non-JSON values count only when they are boxed doubles.
    /// </summary>
    private static double? CellNumber(object? v) => v is JsonElement { ValueKind: JsonValueKind.Number } j ? j.GetDouble() : v as double?;

    // ---- exports ----

    public string ExportCsv(string id)
    {
        // Exploration rows win over backtest trades; a run with neither gives an empty string.
        var r = Get(id) ?? throw new KeyNotFoundException("Không tìm thấy lượt chạy");
        var sb = new StringBuilder();
        // Invariant culture keeps '.' as the decimal separator, so numbers never add extra commas
        // to the CSV.
        var inv = CultureInfo.InvariantCulture;
        if (r.Exploration is not null)
        {
            sb.AppendLine(string.Join(',', r.Exploration.Columns.Select(c => Csv(c.Title))));
            foreach (var row in r.Exploration.Rows)
                sb.AppendLine(string.Join(',', row.Select(v => Csv(v switch
                {
                    null => "",
                    double d => d.ToString(inv),
                    int i => i.ToString(inv),
                    _ => v.ToString() ?? "",
                }))));
        }
        else if (r.Backtest is not null)
        {
            // Fixed header for the eleven trade columns; entry and exit times are not exported.
            sb.AppendLine("Ma,Long,NgayVao,GiaVao,NgayRa,GiaRa,KhoiLuong,LaiLoVND,LaiLoPct,SoPhien,DangMo");
            foreach (var t in r.Backtest.Trades)
                sb.AppendLine(string.Join(',',
                    Csv(t.Symbol), t.Long ? "1" : "0", t.EntryDate.ToString(inv),
                    t.EntryPrice.ToString(inv), t.ExitDate?.ToString(inv) ?? "", t.ExitPrice?.ToString(inv) ?? "",
                    t.Shares.ToString(inv), t.Profit.ToString("0", inv), t.ProfitPct.ToString("0.####", inv),
                    t.Bars.ToString(inv), t.Open ? "1" : "0"));
        }
        return sb.ToString();
    }

    /// <summary>
    /// A field with a comma, quote or newline is wrapped in quotes with inner quotes doubled: a"b,c
    /// becomes "a""b,c".
    /// </summary>
    private static string Csv(string value) =>
        value.Contains(',') || value.Contains('"') || value.Contains('\n') ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;

    /// <summary>
    /// A field-by-field copy, so callers never hold the objects that ExecuteAsync changes.
    /// </summary>
    private static RunSummaryModel Clone(RunSummaryModel s) => new()
    {
        Id = s.Id, Mode = s.Mode, Status = s.Status, StartedAt = s.StartedAt, FinishedAt = s.FinishedAt,
        DurationMs = s.DurationMs, Headline = s.Headline, StrategyId = s.StrategyId, ConversationId = s.ConversationId, Label = s.Label,
    };
}
