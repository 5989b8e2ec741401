using TelriDex.MetaKit.AmiBroker.Runs;
using TelriDex.MetaKit.Contracts;
using TelriDex.MetaKit.Contracts.Storage;
using TelriDex.MetaKit.Core.Common;

namespace TelriDex.MetaKit.Tests.AmiBroker;

/// <summary>Runs as RunService keeps them: queue on the AmiBroker gate, cancel, result.json and the index across restarts.</summary>
public class RunServiceTests
{
    [Fact]
    public async Task Runs_are_cancelled_failed_and_listed_again_after_restart()
    {
        var host = new AmiHost();
        var runs = host.NewRunService();

        RunSummaryModel cancelled;
        // While the gate is held, the started run queues, and a second reservation gets null.
        using (runs.TryReserveAmiBroker())           // AmiBroker busy: the run waits on the gate
        {
            cancelled = runs.Start(new RunRequestModel { Code = "Filter = 1;", ConversationId = "c1" });
            Assert.Null(runs.TryReserveAmiBroker());
            // A run cancelled while still queued ends as "cancelled".
            runs.Cancel(cancelled.Id);
            Assert.Equal("cancelled", (await runs.WaitAsync(cancelled.Id, CancellationToken.None)).Summary.Status);
        }
        await Task.Delay(20);                        // keeps the ids' start times apart
        // Blank code fails at once with a headline, without reaching AmiBroker.
        var empty = runs.Start(new RunRequestModel { Code = " ", ConversationId = "c1" });
        var failed = await runs.WaitAsync(empty.Id, CancellationToken.None);
        Assert.Equal("failed", failed.Summary.Status);
        Assert.Equal("Chưa có mã AFL để chạy.", failed.Summary.Headline);

        // A new service reads the run index from disk. Runs are filtered by conversation and
        // listed newest first.
        var restarted = host.NewRunService();
        Assert.Equal([empty.Id, cancelled.Id], restarted.List(null, "c1", 10).Select(s => s.Id));
        Assert.Empty(restarted.List(null, "other", 10));
        Assert.Equal(empty.Id, restarted.Latest(null, "c1")!.Id);
        Assert.Equal("Chưa có mã AFL để chạy.", restarted.Get(empty.Id)!.Errors.Single().Message);
    }

    [Fact]
    public void Backtest_run_gives_robustness_csv_and_an_eod_symbol_chart()
    {
        var host = new AmiHost();
        var backtest = RunResultsTests.WriteAndReadBacktest(host.Root);
        var summary = new RunSummaryModel { Id = "20250102-090000-abcdef", Mode = "backtest", Status = "completed", StartedAt = "2025-01-02T09:00:00" };
        // Written as a finished run leaves it, so the service reads the results back from disk
        // only.
        AtomicFile.WriteJson(Path.Combine(host.Paths.RunDir(summary.Id), "result.json"),
            new RunResultModel { Summary = summary, Backtest = backtest }, JsonDefaults.Web);
        // 30 EOD bars of FPT from 2022-01-10, covering its first trades.
        host.Ami.Write(host.DataDir, new SymbolItem { Symbol = "FPT", Type = "stock" }, DataKind.EOD,
            Enumerable.Range(0, 30).Select(i => new Quote { Symbol = "FPT", Date = int.Parse(new DateTime(2022, 1, 10).AddDays(i).ToString("yyyyMMdd")), Open = 50, High = 51, Low = 49, Close = 50 + i / 10f, Volume = 1000 }).ToList());

        var runs = host.NewRunService();
        Assert.Equal(backtest.Robustness!.Score, runs.Robustness(summary.Id)!.Score);

        var csv = runs.ExportCsv(summary.Id).Split(Environment.NewLine);
        Assert.Equal("Ma,Long,NgayVao,GiaVao,NgayRa,GiaRa,KhoiLuong,LaiLoVND,LaiLoPct,SoPhien,DangMo", csv[0]);
        // The first FPT trade loses 4% on 200 shares at 50: exit 48, −400 units, written as
        // −400,000 VND.
        Assert.Equal("FPT,1,20220110,50,20220120,48,200,-400000,-4,8,0", csv.Single(l => l.StartsWith("FPT,1,20220110,")));

        var chart = runs.SymbolChart(summary.Id, "FPT");
        Assert.Equal(DataKind.EOD, chart.Bars.Kind);
        Assert.Equal(30, chart.Bars.Date.Count);
        // FPT has the six even-numbered closed trades plus the open one, making 7.
        Assert.Equal(7, chart.Trades.Count);
        Assert.Equal(["buy", "sell"], chart.Signals.Take(2).Select(s => s.Kind));
    }

    [Fact]
    public void Exploration_read_back_from_result_json_gives_the_symbol_chart_its_signals()
    {
        var host = new AmiHost();
        var export = Path.Combine(host.Root, "export.csv");
        File.WriteAllText(export, """
            Ticker,Date/Time,FA_Ticker,FA_DateNum,FA_TimeNum,FA_Close,FA_Buy,FA_Sell
            FPT,27/12/2024,FPT,1241227,0,135.2000,1,0
            FPT,26/12/2024,FPT,1241226,0,133.9000,0,1
            SHS,27/12/2024,SHS,1241227,0,14.1000,1,0

            """);
        var summary = new RunSummaryModel { Id = "20250102-090000-fedcba", Mode = "explore", Status = "completed", StartedAt = "2025-01-02T09:00:00" };
        var exploration = ExplorationBuilder.Build(CsvUtil.Read(export, "FA_Ticker", "Ticker", "Symbol"), host.Catalog);
        AtomicFile.WriteJson(Path.Combine(host.Paths.RunDir(summary.Id), "result.json"),
            new RunResultModel { Summary = summary, Exploration = exploration }, JsonDefaults.Web);

        var chart = host.NewRunService().SymbolChart(summary.Id, "FPT");
        // Signals come from FPT's FA_Buy and FA_Sell rows only, dated by FA_DateNum. SHS's rows
        // are left out.
        Assert.Equal([(20241227, "buy"), (20241226, "sell")], chart.Signals.Select(s => (s.D, s.Kind)));
    }
}
