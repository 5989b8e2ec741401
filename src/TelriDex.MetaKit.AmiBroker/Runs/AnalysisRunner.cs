/*
 * Runs a user's AFL strategy through a connected AmiBroker instance and turns the files the engine
 * writes into a run result. ExecuteAsync drives the main path: it merges settings, resolves the
 * symbol universe, picks an artifact directory, writes a generated runner and the strategy source
 * there, connects, and starts a legacy Analysis run whose dialogs are routed to HandleDialog. It
 * then reads the export, backtest or optimizer files for the chosen mode. Every exit from that
 * path goes through Finish, which stamps status, end time, duration and headline onto the shared
 * summary. The same building blocks also create an AmiBroker watchlist from a generated AFL
 * script, and open a strategy in an Analysis document with a legacy-run fallback.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using TelriDex.MetaKit.AmiBroker.Com;
using TelriDex.MetaKit.AmiBroker.Models;
using TelriDex.MetaKit.Contracts;
using TelriDex.MetaKit.Contracts.Storage;
using TelriDex.MetaKit.Core;
using TelriDex.MetaKit.Core.Common;
using TelriDex.MetaKit.Core.Settings;
using TelriDex.MetaKit.Data.Engine;
using TelriDex.MetaKit.Data.Storage;
using Microsoft.Extensions.Logging;

namespace TelriDex.MetaKit.AmiBroker.Runs;

/// <summary>
/// Orchestrates a run: artifacts → runner AFL → connect → legacy Analysis run with
/// dialog handling → read export/backtest/equity → result model.
/// </summary>
public sealed class AnalysisRunner
{
    /// <summary>
    /// All AmiBroker calls in this class go through _session. _catalog maps symbol types to
    /// symbols, and _ami and _settings supply the benchmark series and the saved defaults.
    /// </summary>
    private readonly AmiBrokerSession _session;
    private readonly SymbolCatalog _catalog;
    private readonly AmiDataStore _ami;
    private readonly SettingsStore _settings;
    private readonly AppPaths _paths;
    private readonly ILogger<AnalysisRunner> _log;

    public AnalysisRunner(
        AmiBrokerSession session,
        SymbolCatalog catalog,
        AmiDataStore ami,
        SettingsStore settings,
        AppPaths paths,
        ILogger<AnalysisRunner> log)
    {
        _session = session;
        _catalog = catalog;
        _ami = ami;
        _settings = settings;
        _paths = paths;
        _log = log;
    }

    /// <summary>Artifact directory of a run; when that path contains non-ASCII characters
    /// (e.g. a Vietnamese user profile), falls back to a per-user, per-run dir under
    /// ProgramData. Always backslash-terminated.</summary>
    public string ExchangeDir(string runId)
    {
        var dir = _paths.RunDir(runId);
        // Any character above 127 marks the path as non-ASCII. The fallback folder is keyed by the
        // first 12 hex digits of a SHA-256 of the user name, so the same user always maps to the
        // same folder and different users get separate ones.
        if (dir.Any(c => c > 127))
        {
            var tag = Convert.ToHexString(System.Security.Cryptography.SHA256
                .HashData(Encoding.UTF8.GetBytes(Environment.UserName))).Substring(0, 12);
            dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "TelriDex", "MetaKit6", "exchange", tag, runId);
        }
        // Creating a directory that already exists does nothing, so calling this twice for one run
        // id is harmless.
        Directory.CreateDirectory(dir);
        // The backslash is added only when it is missing, so repeated calls return the same
        // string.
        return dir.EndsWith('\\') ? dir : dir + "\\";
    }

    /// <summary>Merges per-run overrides onto the saved backtest defaults. A set override
    /// applies; equity, round lot, open positions and position size must also be positive.</summary>
    public BacktestDefaults EffectiveSettings(BacktestOverrides? o)
    {
        // With no overrides, the saved defaults object itself is returned, not a copy.
        var d = _settings.Current.Backtest;
        if (o is null) return d;
        // Only the four sized fields reject zero and negatives. An InitialEquity override of 0
        // keeps the saved value, while a CommissionPct override of 0 really sets zero commission.
        return new BacktestDefaults
        {
            InitialEquity = o.InitialEquity is > 0 ? o.InitialEquity.Value : d.InitialEquity,
            CommissionPct = o.CommissionPct ?? d.CommissionPct,
            SellTaxPct = o.SellTaxPct ?? d.SellTaxPct,
            RoundLot = o.RoundLot is > 0 ? o.RoundLot.Value : d.RoundLot,
            MinHoldBars = o.MinHoldBars ?? d.MinHoldBars,
            TradeNextBarOpen = o.TradeNextBarOpen ?? d.TradeNextBarOpen,
            MaxOpenPositions = o.MaxOpenPositions is > 0 ? o.MaxOpenPositions.Value : d.MaxOpenPositions,
            PositionSizePct = o.PositionSizePct is > 0 ? o.PositionSizePct.Value : d.PositionSizePct,
            MinAvgValueBillion = o.MinAvgValueBillion ?? d.MinAvgValueBillion,
        };
    }

    /// <summary>Resolves the run universe into a symbol list. <c>null</c> = all.</summary>
    public IReadOnlyCollection<string>? ResolveUniverse(UniverseModel? u)
    {
        // A missing universe means stocks only, not every symbol.
        u ??= new UniverseModel { Kind = "types", Types = new() { "stock" } };
        switch (u.Kind)
        {
            case "all":
                // Null is the "whole database" signal; ExecuteAsync logs it that way and passes it
                // on to the runner builder.
                return null;
            case "symbols":
                // For example, [" fpt", "FPT", ""] becomes ["FPT"]: each entry is trimmed,
                // upper-cased and deduplicated, and blanks are dropped.
                return (u.Symbols ?? new()).Select(s => s.Trim().ToUpperInvariant()).Where(s => s.Length > 0).Distinct().ToList();
            case "exchanges":
            {
                // "HOSE" is treated as an alias of "HSX". Both the requested exchanges and the
                // catalog's exchange are upper-cased, so the match ignores case.
                var ex = new HashSet<string>((u.Exchanges ?? new()).Select(e =>
                    e.Equals("HOSE", StringComparison.OrdinalIgnoreCase) ? "HSX" : e.ToUpperInvariant()));
                // With no types given, the exchange filter applies to stocks.
                var types = u.Types is { Count: > 0 } t ? t : ["stock"];
                return types.SelectMany(_catalog.SymbolsOfType)
                    .Where(s => s.Exchange != null && ex.Contains(s.Exchange.ToUpperInvariant()))
                    .Select(s => s.Symbol).Distinct().ToList();
            }
        }

        // Kind "types" and any unrecognised Kind end up here, filtering by type alone.
        var kinds = u.Types is { Count: > 0 } ? u.Types : ["stock"];
        var all = kinds.SelectMany(_catalog.SymbolsOfType).Select(s => s.Symbol).Distinct().ToList();
        // If no symbol matches the types, null is returned, which widens the run to the whole
        // database instead of running on nothing.
        return all.Count > 0 ? all : null;
    }

    /// <summary>Run lifecycle — the mode comes from the request, not from the formula text.</summary>
    public async Task<RunResultModel> ExecuteAsync(
        RunRequestModel request, RunSummaryModel summary, Action<RunProgressModel> progress, CancellationToken ct)
    {
        // The result gathers errors and log lines, and its Summary is the object Finish later
        // updates.
        var result = new RunResultModel { Summary = summary, Request = request };
        var sw = Stopwatch.StartNew();
        // Appends are made under a lock on the list, guarding against concurrent calls from the
        // dialog callback.
        void log(string level, string message)
        { lock (result.Log) result.Log.Add(new RunLogLineModel { At = DateTime.Now.ToString("o"), Level = level, Message = message }); }

        // Each label is logged and also pushed as a "running" progress event. A null percent is
        // used for dialog notices that have no position in the run.
        void label(string message, double? percent)
        {
            log("info", message);
            progress(new RunProgressModel { Id = summary.Id, Status = "running", Message = message, Percent = percent });
        }

        // Empty code fails before any file is written or any connection is made.
        if (string.IsNullOrWhiteSpace(request.Code))
        {
            result.Errors.Add(new RunErrorModel { Message = "Chưa có mã AFL để chạy." });
            return Finish(result, "failed", sw);
        }

        // The mode comes only from the request; an unknown value falls back to explore.
        var mode = request.Mode is "explore" or "backtest" or "optimize" or "scan" ? request.Mode : "explore";
        var settings = EffectiveSettings(request.Settings);
        var universe = ResolveUniverse(request.Universe);
        // The summary id doubles as the run id, so each run writes into its own directory.
        var dir = ExchangeDir(summary.Id);

        // 1) Build the runner and keep the strategy beside it.
        var built = AflRunnerBuilder.Build(new RunnerSpec
        {
            ExchangeDir = dir, Mode = mode, UserCode = request.Code,
            Universe = universe, Settings = settings,
        });
        var runnerPath = Path.Combine(dir, "runner.afl");
        var exportPath = Path.Combine(dir, "export.csv");
        // The runner is written without a BOM. strategy.afl is a copy of the user's code kept
        // beside the runner that AmiBroker actually executes.
        await File.WriteAllTextAsync(runnerPath, built.Code, new UTF8Encoding(false), ct);
        await File.WriteAllTextAsync(Path.Combine(dir, "strategy.afl"), request.Code, new UTF8Encoding(false), ct);

        // The range is mapped here, before connecting, and passed to the legacy run below.
        var (rangeMode, rangeN, from, to) = MapRange(request.Range, mode);

        // Other periodicities only produce a warning; this code does not change AmiBroker's
        // setting.
        if (!string.IsNullOrEmpty(request.Periodicity) && request.Periodicity != "daily")
            log("warn", "Chu kỳ khác 'ngày' dùng thiết lập Periodicity hiện tại của AmiBroker.");

        log("info", universe == null ? "Phạm vi: mọi mã trong database AmiBroker." : $"Phạm vi: {universe.Count:N0} mã.");

        label("Đang kết nối AmiBroker…", 5);
        // A probe with launch set to true is expected to start AmiBroker when it is not running. A
        // failed probe ends the run with the probe's own error text when it has one.
        var probe = await _session.ProbeAsync(launch: true);
        if (!probe.Connected)
        {
            result.Errors.Add(new RunErrorModel { Message = probe.Error ?? "Không kết nối được AmiBroker." });
            return Finish(result, "failed", sw);
        }

        // Being connected is not enough: without an open database there is nothing to analyse.
        if (string.IsNullOrEmpty(probe.DatabasePath))
        {
            result.Errors.Add(new RunErrorModel { Message = "AmiBroker chưa mở database. Mở database dùng dữ liệu MetaKit rồi chạy lại." });
            return Finish(result, "failed", sw);
        }

        log("info", "Database AmiBroker: " + probe.DatabasePath);

        // 2) Analysis.Run + dialog handling.
        var action = mode switch
        {
            "backtest" => AnalysisAction.Backtest,
            "optimize" => AnalysisAction.Optimize,
            "scan" => AnalysisAction.Scan,
            _ => AnalysisAction.Explore,
        };
        label(mode switch
        {
            "backtest" => "Đang backtest trên AmiBroker…",
            "optimize" => "Đang tối ưu tham số trên AmiBroker…",
            "scan" => "Đang quét tín hiệu trên AmiBroker…",
            _ => "Đang chạy Explore trên AmiBroker…",
        }, 20);

        try
        {
            // Cancellation is checked once, right before control is handed to AmiBroker.
            ct.ThrowIfCancellationRequested();
            // The export path is where explore, scan and optimize results are read from later.
            // Each dialog raised during the run is passed to HandleDialog together with this run's
            // log and label callbacks.
            await _session.RunLegacyAsync(new LegacyRunSpec
            {
                FormulaPath = runnerPath,
                Action = action,
                ExportPath = exportPath,
                ApplyTo = 0,
                RangeMode = rangeMode, RangeN = rangeN, From = from, To = to,
                OnDialog = d => HandleDialog(d, log, label),
            });
        }
        catch (OperationCanceledException)
        {
            return Finish(result, "cancelled", sw);
        }
        catch (AmiFormulaException fe)
        {
            // Only the first dialog goes to the service log. Every dialog becomes a run error, and
            // the mapper receives the built runner and the user's code to relate the message to
            // it.
            _log.LogInformation("AmiBroker báo lỗi công thức: {Text}", OneLine(fe.Dialogs[0].Text));
            foreach (var dlg in fe.Dialogs)
                result.Errors.Add(AflErrorMapper.ToRunError(dlg.Text, built, request.Code));
            return Finish(result, "failed", sw);
        }
        catch (Exception ex)
        {
            // Any other failure is shown to the user through AmiBrokerSession.Describe.
            _log.LogWarning(ex, "Chạy AmiBroker thất bại");
            result.Errors.Add(new RunErrorModel { Message = "AmiBroker báo lỗi: " + AmiBrokerSession.Describe(ex) });
            return Finish(result, "failed", sw);
        }

        // 3) Read outputs.
        label("Đang đọc kết quả…", 85);
        try
        {
            switch (mode)
            {
                case "explore":
                case "scan":
                {
                    // A missing export means AmiBroker produced no output, which is reported as a
                    // failure rather than an empty result.
                    if (!File.Exists(exportPath)) { result.Errors.Add(NoOutputError()); return Finish(result, "failed", sw); }
                    var tbl = CsvUtil.Read(exportPath, "FA_Ticker", "Ticker", "Symbol");
                    result.Exploration = ExplorationBuilder.Build(tbl, _catalog);
                    // This counts distinct first-column values, so a symbol with several rows
                    // counts once. For example, 3 rows over 2 tickers gives a headline of 2
                    // symbols and 3 rows.
                    var n = result.Exploration.Rows.Select(r => r[0] as string).Distinct().Count();
                    return Finish(result, "completed", sw, n == 0 ? "Không có mã nào thoả điều kiện"
                        : $"{n:N0} mã thoả điều kiện · {result.Exploration.Total:N0} dòng");
                }
                case "backtest":
                {
                    // A null return means neither the runner's equity files nor an export file
                    // exist.
                    result.Backtest = ReadBacktest(dir, exportPath, built, settings, result);
                    if (result.Backtest == null) { result.Errors.Add(NoOutputError()); return Finish(result, "failed", sw); }
                    // The runner's assumptions are copied onto the result so they are shown with
                    // the metrics.
                    result.Backtest.Assumptions = built.Assumptions;
                    var m = result.Backtest.Metrics;
                    return Finish(result, "completed", sw,
                        $"CAGR {SignedPct(m.Cagr)} · MaxDD {SignedPct(m.MaxDrawdownPct)} · {m.Trades:N0} lệnh");
                }
                case "optimize":
                {
                    if (!File.Exists(exportPath)) { result.Errors.Add(NoOutputError()); return Finish(result, "failed", sw); }
                    // The optimizer export is parsed into one row per parameter combination; see
                    // ReadOptimization.
                    var tbl = CsvUtil.Read(exportPath, "No.", "Net Profit", "Net % Profit");
                    result.Optimization = ReadOptimization(tbl, request.Code);
                    return Finish(result, "completed", sw, $"{result.Optimization.Rows.Count:N0} tổ hợp tham số");
                }
                default:
                    return Finish(result, "completed", sw);
            }
        }
        catch (Exception ex)
        {
            // A parsing failure after a successful engine run still fails the run, with the
            // exception message in the error.
            _log.LogError(ex, "Đọc kết quả chạy thất bại");
            result.Errors.Add(new RunErrorModel { Message = "Không đọc được kết quả: " + ex.Message });
            return Finish(result, "failed", sw);
        }
    }

    /// <summary>
    /// Shared by every mode whose expected output file is missing.
    /// </summary>
    private static RunErrorModel NoOutputError() => new()
    {
        Message = "AmiBroker không xuất kết quả. Công thức có thể có lỗi — mở cửa sổ Analysis trong AmiBroker để xem chi tiết.",
    };

    /// <summary>
    /// Takes one of two sources: the runner's own equity.csv and trades.csv, or AmiBroker's
    /// trade-list export with a curve rebuilt from the trades. Either way the data goes to
    /// BacktestAnalytics.
    /// </summary>
    private BacktestResultModel? ReadBacktest(
        string dir, string exportPath, BuiltRunner built, BacktestDefaults settings, RunResultModel result)
    {
        var equity = BacktestFiles.ReadEquity(Path.Combine(dir, "equity.csv"));
        List<TradeModel> trades;
        // Equity from settings is in VND; dividing by PriceUnitVnd gives the price units used by
        // the engine's curves.
        var initial = settings.InitialEquity / AflRunnerBuilder.PriceUnitVnd;

        // The runner's files are used only when the builder reports its own backtester and
        // equity.csv has at least one point.
        if (built.UsesTelriDexBacktester && equity.Count > 0)
        {
            trades = BacktestFiles.ReadTrades(Path.Combine(dir, "trades.csv"));
            var meta = Path.Combine(dir, "backtest.json");
            if (File.Exists(meta))
            {
                try
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(meta));
                    // A positive initialEquity in backtest.json replaces the settings value. A
                    // missing, non-numeric or non-positive value, or an unreadable file, keeps it.
                    if (doc.RootElement.TryGetProperty("initialEquity", out var ie) && ie.TryGetDouble(out var v) && v > 0)
                        initial = v;
                }
                catch { /* keep default */ }
            }
        }
        else
        {
            // No equity artifacts from the runner: read AmiBroker's trade list from the
            // export instead of reporting "no output".
            if (!File.Exists(exportPath)) return null;
            // The warning goes into the run log so the user knows the figures come from the
            // export.
            result.Log.Add(new RunLogLineModel
            {
                At = DateTime.Now.ToString("o"),
                Level = "warn",
                Message = "Chiến lược dùng custom backtester riêng — đọc danh sách lệnh từ file Export của AmiBroker.",
            });
            var exported = CsvUtil.Read(exportPath, "Symbol", "Ticker", "Trade");
            trades = BacktestFiles.ReadTradesFromExport(exported);
            // The export carries no equity series, so one is rebuilt from trade profits.
            equity = EquityFromTrades(trades, initial);
        }

        // VNINDEX benchmark: read directly from AmiDataStore; empty without a data dir.
        var dataDir = _settings.Current.DataDir;
        // The benchmark stays empty when no data directory is configured; it is passed to
        // analytics as is.
        var bench = new List<(int, double)>();
        if (!string.IsNullOrEmpty(dataDir))
            bench = _ami.Read(dataDir, "VNINDEX", "index", DataKind.EOD, 20000)
                .Select(q => (q.Date, (double)q.Close)).ToList();

        // PositionSizePct 20 becomes a PositionFraction of 0.2. The seed is derived from the run
        // id.
        return BacktestAnalytics.Compute(new BacktestAnalytics.Input
        {
            Equity = equity,
            Trades = trades,
            InitialEquityUnits = initial,
            Benchmark = bench,
            PositionFraction = settings.PositionSizePct / 100.0,
            Seed = result.Summary.Id.GetHashCode(),
        });
    }

    /// <summary>Derives a unit-based equity curve from exported trades, one point per exit
    /// date, starting at the initial equity on the first entry date.</summary>
    private static List<(int, int, double)> EquityFromTrades(List<TradeModel> trades, double initial)
    {
        // TimeNum is always 0 here; points are per date only.
        var curve = new List<(int Date, int TimeNum, double Equity)>();
        var eq = initial;
        // Trades without an exit date add no profit, but they still count when picking the
        // earliest entry date below.
        foreach (var g in trades.Where(t => t.ExitDate.HasValue).GroupBy(t => t.ExitDate!.Value).OrderBy(g => g.Key))
        {
            eq += g.Sum(t => t.Profit);
            curve.Add((g.Key, 0, eq));
        }
        // For example, initial 100 with exits on d1 (+5, −2) and d2 (+10) gives (firstEntry, 100),
        // (d1, 103), (d2, 113). With no closed trades the curve stays empty.
        if (curve.Count > 0)
        {
            var first = trades.Select(t => t.EntryDate).Min();
            curve.Insert(0, (first, 0, initial));
        }
        return curve;
    }

    /// <summary>Fills canonical metric keys from AmiBroker's optimizer export column names,
    /// which differ across engine builds/locales.</summary>
    internal static void NormalizeOptimizationMetrics(Dictionary<string, double> metrics)
    {
        // Canonical keys are tried in map order. A key already present is never overwritten, and
        // the original export columns stay in the dictionary next to the canonical keys.
        foreach (var (canonical, aliases) in OptimizationMetricMap)
        {
            if (metrics.ContainsKey(canonical)) continue;
            foreach (var column in aliases)
            {
                // Matching trims the column name and ignores case, so " car " is matched by the
                // alias "CAR".
                var found = metrics.FirstOrDefault(m => m.Key.Trim().Equals(column, StringComparison.OrdinalIgnoreCase));
                if (found.Key == null) continue;
                metrics[canonical] = canonical switch
                {
                    "maxDrawdownPct" => -Math.Abs(found.Value),  // AmiBroker reports drawdown unsigned
                    "netProfit" => found.Value * AflRunnerBuilder.PriceUnitVnd,  // AmiBroker Net Profit is in price units (×1,000)
                    _ => found.Value,
                };
                // The first alias that matches wins, which is why aliases are listed by
                // preference.
                break;
            }
        }
    }

    private static OptimizationResultModel ReadOptimization(CsvTable table, string code)
    {
        var result = new OptimizationResultModel();
        // Parameter names come from the user's code. Only those that also appear as a column
        // header are kept, in the order the code names them.
        var optimizeParams = AflRunnerBuilder.OptimizeParams(code);
        var paramIdx = optimizeParams.Select(n => (Name: n, Idx: table.IndexOf(n))).Where(x => x.Idx >= 0).ToList();
        result.Params = paramIdx.Select(p => p.Name).ToList();

        // Every other column is a metric; "No." and "Symbol" are skipped.
        var metricIdx = Enumerable.Range(0, table.Header.Count)
            .Where(i => paramIdx.All(p => p.Idx != i) && !table.Header[i].Equals("No.", StringComparison.OrdinalIgnoreCase)
                        && !table.Header[i].Equals("Symbol", StringComparison.OrdinalIgnoreCase))
            .ToList();

        foreach (var row in table.Rows)
        {
            // Values line up with Params by index, so a missing or unparseable parameter cell
            // becomes 0 instead of being skipped.
            var o = new OptimizationRowModel();
            foreach (var p in paramIdx)
                o.Values.Add(CsvUtil.ParseDoubleLoose(p.Idx < row.Length ? row[p.Idx] : null) ?? 0);
            foreach (var i in metricIdx)
            {
                // Short rows and unparseable metric cells simply leave that metric out of the row.
                if (i >= row.Length) continue;
                if (CsvUtil.ParseDoubleLoose(row[i]) is { } v)
                    o.Metrics[table.Header[i]] = v;
            }
            // Done per row after the raw columns are in, so canonical keys sit next to the export
            // names.
            NormalizeOptimizationMetrics(o.Metrics);
            result.Rows.Add(o);
        }

        // Objective = the preferred metric when present, else the first metric column.
        result.Objective = new[] { "calmar", "cagr", "netProfitPct", "netProfit" }
            .FirstOrDefault(o => result.Rows.Any(r => r.Metrics.ContainsKey(o)))
            ?? (metricIdx.Count > 0 ? table.Header[metricIdx[0]] : "");
        // The objective is the first of calmar, cagr, netProfitPct and netProfit present in any
        // row, or else the raw name of the first metric column. Rows are sorted best-first on it,
        // and a row missing the key sorts as 0.
        if (result.Objective.Length > 0)
            result.Rows = result.Rows.OrderByDescending(r => r.Metrics.GetValueOrDefault(result.Objective)).ToList();
        return result;
    }

    private static (int Mode, int N, DateTime? From, DateTime? To) MapRange(RunRangeModel? range, string mode)
    {
        // Without a range, explore looks at the last bar only and every other mode uses all data.
        range ??= new RunRangeModel { Kind = mode == "explore" ? "lastBars" : "all", Bars = 1 };
        switch (range.Kind)
        {
            case "lastBars":
                // The codes returned are 0 for all data, 1 for the last N bars, 2 for the last N
                // days and 3 for a from/to span. N is never below 1, and "lastDays" defaults to
                // 30.
                return (1, Math.Max(1, range.Bars ?? 1), null, null);
            case "lastDays":
                return (2, Math.Max(1, range.Days ?? 30), null, null);
            case "fromTo":
            {
                // A "to" date is stretched to 23:59 of that day; without one, the span ends at the
                // start of tomorrow, so today's bars are included.
                DateTime? from = range.From is { } f && MarketDate.TryFromYmd(f, out var fd) ? fd : null;
                DateTime? to = range.To is { } t && MarketDate.TryFromYmd(t, out var td)
                    ? td.AddHours(23).AddMinutes(59) : DateTime.Today.AddDays(1);
                // Without a valid "from" date the range becomes all data, even if a "to" date was
                // given.
                return from.HasValue ? (3, 1, from, to) : (0, 1, null, null); // Custom | all
            }
            default:
                return (0, 1, null, null);
        }
    }

    /// <summary>
    /// An explicit headline wins. Otherwise a failed run shows its first error, a cancelled run
    /// shows a fixed notice, and a completed run has no headline.
    /// </summary>
    private static RunResultModel Finish(RunResultModel result, string status, Stopwatch sw, string? headline = null)
    {
        result.Summary.Status = status;
        result.Summary.FinishedAt = DateTime.Now.ToString("o");
        result.Summary.DurationMs = sw.ElapsedMilliseconds;
        result.Summary.Headline = headline ?? (status == "failed" ? result.Errors.FirstOrDefault()?.Message
            : status == "cancelled" ? "Đã huỷ" : null);
        return result;
    }

    /// <summary>Converts AmiBroker's raw formula dialog text into product-facing error text,
    /// preferring the mapped AFL line.</summary>
    private static string FormulaErrorMessage(AmiFormulaException fe, BuiltRunner built, string code)
    {
        // Only the first dialog is used. When the mapper finds a line, the message is prefixed
        // with it, for example "Dòng 12: …".
        var mapped = AflErrorMapper.ToRunError(fe.Dialogs[0].Text, built, code);
        return mapped.Line is int line ? $"Dòng {line}: {mapped.Message}" : mapped.Message;
    }

    private static string OneLine(string text)
    {
        // Line breaks are normalised and blank lines dropped, so "a\r\n\r\n  b " becomes "a | b".
        // The result is capped at 600 characters plus an ellipsis.
        var lines = text.Replace("\r\n", "\n").Split('\n')
            .Select(l => l.Trim()).Where(l => l.Length > 0);
        var flat = string.Join(" | ", lines);
        return flat.Length <= 600 ? flat : flat[..600] + "…";
    }

    /// <summary>
    /// Formatted with the vi-VN culture, so 12.34 gives "+12,3%" and −5 gives "−5,0%" with a true
    /// minus sign. Zero counts as positive.
    /// </summary>
    private static string SignedPct(double v) =>
        (v >= 0 ? "+" : "−") + Math.Abs(v).ToString("0.0", Vi) + "%";

    /// <summary>Reacts to an AmiBroker dialog raised while the engine runs: reports it in
    /// the run log and tells the user when a dialog could not be closed or needs an answer.</summary>
    private void HandleDialog(AmiDialog d, Action<string, string> log, Action<string, double?> label)
    {
        // FormulaError and Message dialogs that could not be closed ask the user to close them,
        // and a Question always waits for the user. A stale formula error is left over from an
        // earlier run and only logged. Any other kind is ignored.
        switch (d.Kind)
        {
            case AmiDialogKind.FormulaError:
                if (d.Stale)
                {
                    log("warn", "Đã đóng hộp thoại lỗi cũ còn mở trong AmiBroker: " + OneLine(d.Text));
                }
                else if (d.CloseFailed)
                {
                    label("Không tự đóng được hộp thoại \"" + d.Title + "\" của AmiBroker (AmiBroker đang chạy với quyền quản trị?) — hãy bấm Close trong AmiBroker.", null);
                }
                else
                {
                    log("error", "AmiBroker báo lỗi công thức: " + OneLine(d.Text));
                    label("AmiBroker báo lỗi công thức — đã tự đóng hộp thoại lỗi, đang dừng lượt chạy…", null);
                }
                break;

            case AmiDialogKind.Question:
                log("warn", "AmiBroker hỏi (" + d.Title + "): " + OneLine(d.Text));
                label("AmiBroker đang chờ bạn trả lời hộp thoại \"" + d.Title + "\" — hãy trả lời trong AmiBroker để tiếp tục.", null);
                break;

            case AmiDialogKind.Message:
                if (d.CloseFailed)
                    label("Không tự đóng được hộp thoại \"" + d.Title + "\" của AmiBroker (AmiBroker đang chạy với quyền quản trị?) — hãy bấm Close trong AmiBroker.", null);
                else
                    log("warn", "AmiBroker thông báo (" + d.Title + "): " + OneLine(d.Text));
                break;

            default:
                break;
        }
    }

    // ----------------------------------------------------------------- watchlist / app

    public async Task<OperationResultView> CreateWatchlistAsync(string name, IReadOnlyCollection<string> symbols)
    {
        // An empty symbol list fails before any file is written.
        if (symbols.Count == 0) return OperationResultView.Fail("Không có mã nào để đưa vào watchlist.");
        // Only printable ASCII other than quote and backslash is kept, so "My \"List\"" becomes
        // "My List". A name left empty falls back to a fixed one.
        var safe = new string(name.Where(c => c > 31 && c < 127 && c != '"' && c != '\\').ToArray()).Trim();
        if (safe.Length == 0) safe = "TelriDex AI";
        // The run id has one-second resolution; its directory comes from ExchangeDir like a normal
        // run.
        var runId = "wl-" + DateTime.Now.ToString("yyyyMMddHHmmss");
        var dir = ExchangeDir(runId);

        var sb = new StringBuilder();
        sb.AppendLine("// TelriDex MetaKit: tạo watchlist");
        // Status("stocknum") is 0 only for the first symbol processed, so the watchlist is rebuilt
        // once per analysis pass instead of once per symbol.
        sb.AppendLine("if (Status(\"stocknum\") == 0) {");
        sb.AppendLine("  _faName = \"" + AflRunnerBuilder.EscapeAflString(safe) + "\";");
        // The watchlist is found by name or created, so repeated calls with one name reuse the
        // same list.
        sb.AppendLine("  _faIdx = CategoryFind(_faName, categoryWatchlist);");
        sb.AppendLine("  if (_faIdx == -1) { _faIdx = CategoryCreate(_faName, categoryWatchlist); }");
        // Existing members are removed one by one by walking the comma-separated list until
        // StrExtract returns an empty string, so the list ends up holding exactly the new symbols.
        sb.AppendLine("  _faOld = CategoryGetSymbols(categoryWatchlist, _faIdx);");
        sb.AppendLine("  _faS = StrExtract(_faOld, 0);");
        sb.AppendLine("  for (_faI = 1; _faS != \"\"; _faI++) { CategoryRemoveSymbol(_faS, categoryWatchlist, _faIdx); _faS = StrExtract(_faOld, _faI); }");
        // Duplicate symbols are written only once.
        foreach (var s in symbols.Distinct())
            sb.AppendLine("  CategoryAddSymbol(\"" + AflRunnerBuilder.EscapeAflString(s) + "\", categoryWatchlist, _faIdx);");
        sb.AppendLine("}");
        // Filter = 0 makes the exploration output no rows; only the side effects matter.
        sb.AppendLine("Filter = 0;");

        var path = Path.Combine(dir, "watchlist.afl");
        await File.WriteAllTextAsync(path, sb.ToString(), new UTF8Encoding(false));
        try
        {
            // RangeMode 1 with RangeN 1 is the same code MapRange uses for the last bar.
            await _session.RunLegacyAsync(new LegacyRunSpec
            {
                FormulaPath = path, Action = AnalysisAction.Explore,
                ExportPath = Path.Combine(dir, "export.csv"),
                ApplyTo = 1, RangeMode = 1, RangeN = 1,
            });
            // The refresh runs only after the script has run without an exception.
            await _session.RefreshAllAsync();
            return OperationResultView.Success($"Đã tạo watchlist \"{safe}\" với {symbols.Count:N0} mã trong AmiBroker.");
        }
        catch (Exception ex)
        {
            return OperationResultView.Fail("Không tạo được watchlist: " + AmiBrokerSession.Describe(ex));
        }
    }

    /// <summary>Opens the strategy in an AmiBroker Analysis window and runs it there, so the
    /// user can inspect it; falls back to the legacy Analysis interface.</summary>
    public async Task<OperationResultView> OpenInAmiBrokerAsync(RunRequestModel request)
    {
        // Follows the same build steps as ExecuteAsync, without the request checks, the connection
        // probe or reading results.
        var runId = "open-" + DateTime.Now.ToString("yyyyMMddHHmmss");
        var dir = ExchangeDir(runId);
        var mode = request.Mode is "explore" or "backtest" or "optimize" or "scan" ? request.Mode : "explore";
        var built = AflRunnerBuilder.Build(new RunnerSpec
        {
            ExchangeDir = dir, Mode = mode, UserCode = request.Code,
            Universe = ResolveUniverse(request.Universe), Settings = EffectiveSettings(request.Settings),
        });
        var runner = Path.Combine(dir, "runner.afl");
        await File.WriteAllTextAsync(runner, built.Code, new UTF8Encoding(false));

        var (rangeMode, rangeN, from, to) = MapRange(request.Range, mode);
        // The Analysis document points at the runner file and also receives the built code and the
        // mapped range.
        var apx = Path.Combine(dir, "TelriDex AI.apx");
        ApxBuilder.Write(apx, ApxBuilder.Build(runner, built.Code, applyTo: 0,
            rangeMode, rangeN, from, to));

        var action = mode switch
        {
            "backtest" => AnalysisAction.Backtest,
            "optimize" => AnalysisAction.Optimize,
            "scan" => AnalysisAction.Scan,
            _ => AnalysisAction.Explore,
        };

        try
        {
            // On success the document path is returned to the caller.
            await _session.RunAnalysisDocAsync(apx, action);
            return OperationResultView.Success("Đã mở và chạy chiến lược trong cửa sổ Analysis của AmiBroker.", apx);
        }
        catch (AmiFormulaException fe)
        {
            // Formula errors are reported directly; only other failures try the legacy interface.
            return OperationResultView.Fail(FormulaErrorMessage(fe, built, request.Code));
        }
        catch (Exception ex)
        {
            // AnalysisDocs failed to run — retry via the legacy interface so the open/run
            // intent still reaches AmiBroker.
            _log.LogWarning(ex, "AnalysisDocs không dùng được, chuyển sang Analysis cũ");
            try
            {
                // The retry uses the same runner, action and range but has no dialog handler, and
                // returns the runner path instead of the document.
                await _session.RunLegacyAsync(new LegacyRunSpec
                {
                    FormulaPath = runner, Action = action,
                    ExportPath = Path.Combine(dir, "export.csv"),
                    ApplyTo = 0, RangeMode = rangeMode, RangeN = rangeN, From = from, To = to,
                });
                return OperationResultView.Success("Đã chạy chiến lược trong AmiBroker (cửa sổ Automatic Analysis).", runner);
            }
            catch (AmiFormulaException fe)
            {
                return OperationResultView.Fail(FormulaErrorMessage(fe, built, request.Code));
            }
            catch (Exception retry)
            {
                return OperationResultView.Fail("Không mở được trong AmiBroker: " + AmiBrokerSession.Describe(retry));
            }
        }
    }

    /// <summary>
    /// Used by SignedPct so percentages carry a decimal comma.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Vi = System.Globalization.CultureInfo.GetCultureInfo("vi-VN");

    /// <summary>AmiBroker's optimizer export column names per metric, ordered by preference.</summary>
    private static readonly (string Canonical, string[] Aliases)[] OptimizationMetricMap =
    [
        ("cagr", ["CAR"]),
        ("calmar", ["CAR/MDD"]),
        // "Max. system % drawdown" is unsigned — the signed negative is re-applied in
        // NormalizeOptimizationMetrics so downstream percent conventions hold.
        ("maxDrawdownPct", ["Max. system % drawdown", "Max. sys % drawdown", "Max. System % Drawdown", "Max. % drawdown"]),
        ("sharpe", ["Sharpe Ratio of trades", "Sharpe Ratio", "Sharpe"]),
        ("profitFactor", ["Profit Factor"]),
        ("winRate", ["% of Winners", "Winners %", "% Winners", "Percent Profitable"]),
        ("trades", ["# Trades", "All trades", "Trades", "Number of trades"]),
        ("exposurePct", ["Exposure %", "Exposure"]),
        ("netProfitPct", ["Net % Profit", "Net Profit %"]),
        ("netProfit", ["Net Profit"]),
        ("avgBarsHeld", ["Avg. Bars Held", "Avg. bars held"]),
    ];
}
