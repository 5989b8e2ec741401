using System.Globalization;
using TelriDex.MetaKit.AmiBroker.Com;
using TelriDex.MetaKit.AmiBroker.Runs;
using TelriDex.MetaKit.Core.Settings;

namespace TelriDex.MetaKit.Tests.AmiBroker;

/// <summary>The reading half of a run: the files AmiBroker writes for the runner AFL, read back into results.</summary>
public class RunResultsTests
{
    /// <summary>
    /// ExchangeDir is where the runner's AFL writes its files. The universe holds both catalog
    /// stocks.
    /// </summary>
    static BuiltRunner Build(string mode, string code, string dir) => AflRunnerBuilder.Build(new RunnerSpec
    {
        ExchangeDir = dir, Mode = mode, UserCode = code, Universe = ["FPT", "SHS"], Settings = new BacktestDefaults(),
    });

    [Fact]
    public void Exploration_export_becomes_columns_rows_and_counts()
    {
        var host = new AmiHost();
        var built = Build("explore", "varRsi = RSI(14);\nFilter = varRsi > 60;\nAddColumn(varRsi, \"RSI\", 1.2);", host.Root);
        // The runner adds its own FA_ columns so rows are keyed the same whatever columns the user
        // adds.
        Assert.Contains("AddTextColumn(Name(), \"FA_Ticker\");", built.Code);

        // Analysis → Export: Ticker, Date/Time, the user's columns, then the runner's FA_ columns.
        var export = Path.Combine(host.Root, "export.csv");
        File.WriteAllText(export, """
            Ticker,Date/Time,RSI,FA_Ticker,FA_DateNum,FA_TimeNum,FA_Close,FA_Buy
            FPT,27/12/2024,65.12,FPT,1241227,0,135.2000,1
            SHS,27/12/2024,61.40,SHS,1241227,0,14.1000,0
            FPT,26/12/2024,63.00,FPT,1241226,0,133.9000,0
            SHS,"05/03/2024 10:00:00 AM","61,5",SHS,,0,14.0000,0

            """);
        // The key column is taken as the first present of FA_Ticker, Ticker and Symbol.
        var result = ExplorationBuilder.Build(CsvUtil.Read(export, "FA_Ticker", "Ticker", "Symbol"), host.Catalog);

        // Only the FA_ columns with a use survive (FA_Buy as "buy"). The user's RSI column is
        // keyed "c2" by its position.
        Assert.Equal(["symbol", "date", "c2", "buy"], result.Columns.Select(c => c.Key));
        Assert.Equal("number", result.Columns[2].Type);
        Assert.Equal(4, result.Total);
        // FA_DateNum 1241227 is (2024 − 1900)·10000 + 12·100 + 27, giving 20241227.
        Assert.Equal(new object?[] { "FPT", 20241227, 65.12, 1.0 }, result.Rows[0]);
        // Without FA_DateNum the date is read day first; a decimal comma is a decimal point.
        Assert.Equal(new object?[] { "SHS", 20240305, 61.5, 0.0 }, result.Rows[3]);
        // HSX is shown as HOSE. Industry 9530 rolls up to the catalog's 9500 "Công nghệ". 8777 has
        // no entry and shows as "ICB 8700".
        Assert.Equal([("HOSE", 1), ("HNX", 1)], result.ByExchange.Select(n => (n.Name, n.Count)));
        Assert.Equal([("Công nghệ", 1), ("ICB 8700", 1)], result.ByIndustry.Select(n => (n.Name, n.Count)).OrderBy(n => n.Item1));
        // Exchange, industry and type count distinct symbols, not rows: 4 rows, 2 stocks.
        Assert.Equal(2, result.ByType.Single(t => t.Name == "Cổ phiếu").Count);
    }

    /// <summary>equity.csv, trades.csv and backtest.json as the runner's custom backtester writes them (fputs/StrFormat).</summary>
    internal static BacktestResultModel WriteAndReadBacktest(string dir)
    {
        var built = Build("backtest", "Buy = Cross(C, MA(C, 20));\nSell = Cross(MA(C, 20), C);", dir);
        Assert.True(built.UsesTelriDexBacktester);
        var inv = CultureInfo.InvariantCulture;
        var equity = new List<string>();
        var day = new DateTime(2022, 1, 3);
        // Weekdays only: a Friday is followed by the next Monday.
        for (var i = 0; i < 700; i++, day = day.AddDays(day.DayOfWeek == DayOfWeek.Friday ? 3 : 1))
        {
            // Equity grows 0.06% per bar; bars 301 to 339 are cut by 10%, which gives the −10%
            // drawdown checked below.
            var value = 100000 * (1 + i * 0.0006) * (i is > 300 and < 340 ? 0.9 : 1);
            // The same date number AmiBroker uses: 2022-01-03 gives 1220103.
            var dateNum = (day.Year - 1900) * 10000 + day.Month * 100 + day.Day;
            equity.Add(string.Format(inv, "{0:0},{1:0},{2:0.000000}", dateNum, 0, value));
        }
        File.WriteAllText(Path.Combine(dir, "equity.csv"), string.Join("\n", equity) + "\n");

        var trades = new List<string>();
        for (var i = 0; i < 12; i++)
        {
            // Every third trade loses 4% and the rest gain 6.5%, so the 12 closed trades have 4
            // losers and 8 winners.
            var pct = i % 3 == 0 ? -4.0 : 6.5;
            // Profit is 200 shares × 50 × pct/100. At 6.5% that is 650 units, the 650,000 asserted
            // below.
            trades.Add(string.Format(inv, "{0},1,{1:0},0,{2:0.000000},{3:0},0,{4:0.000000},{5:0.0000},{6:0.000000},{7:0.000000},{8:0},0",
                i % 2 == 0 ? "FPT" : "SHS", 1220110 + i * 100, 50.0, 1220120 + i * 100, 50 * (1 + pct / 100), 200.0, 200 * 50 * pct / 100, pct, 8));
        }
        // The last field 1 marks an open trade. It counts among the 13 trades but not in the
        // distribution of closed ones.
        trades.Add("FPT,1,1241220,0,130.000000,0,0,0,100.0000,520.000000,4.000000,5,1");
        File.WriteAllText(Path.Combine(dir, "trades.csv"), string.Join("\n", trades) + "\n");
        File.WriteAllText(Path.Combine(dir, "backtest.json"), "{\"initialEquity\":100000.0000,\"bars\":700,\"done\":1}");

        return BacktestAnalytics.Compute(new BacktestAnalytics.Input
        {
            Equity = BacktestFiles.ReadEquity(Path.Combine(dir, "equity.csv")),
            Trades = BacktestFiles.ReadTrades(Path.Combine(dir, "trades.csv")),
            InitialEquityUnits = 100000,
            Benchmark = [(20220103, 1500), (20240101, 1200)],
            PositionFraction = 0.1,
        });
    }

    [Fact]
    public void Backtest_files_become_metrics_curves_and_robustness()
    {
        var host = new AmiHost();
        var r = WriteAndReadBacktest(host.Root);
        var m = r.Metrics;

        Assert.Equal(100_000_000, m.InitialEquity);                 // units × 1,000 đồng
        Assert.Equal(20220103, m.StartDate);
        Assert.Equal(700, r.Equity.Count);
        Assert.Equal(-10, m.MaxDrawdownPct, 1);
        // The last bar is 1 + 699 × 0.0006 = 1.4194 times the start, a net profit of 41.94%.
        Assert.Equal(Math.Round((1 + 699 * 0.0006 - 1) * 100, 4), m.NetProfitPct, 3);
        Assert.Equal(13, m.Trades);
        Assert.Equal(8, m.Winners);
        Assert.Equal(12, r.Distribution.Sum(b => b.Count));        // closed trades only
        Assert.Null(r.Trades.Single(t => t.Open).ExitDate);
        Assert.Equal(20241220, r.Trades.Single(t => t.Open).EntryDate);
        Assert.Equal(650_000, r.Trades.First(t => t.Profit > 0).Profit); // price units × 1,000
        Assert.Equal(r.Equity.Count, r.Benchmark.Count);
        Assert.True(m.ExcessCagr > 0);
        // One monthly row per distinct yyyyMM; dividing by 100 drops the day.
        Assert.Equal(r.Equity.Select(e => e.D / 100).Distinct().Count(), r.Monthly.Count);
        Assert.NotNull(r.Robustness!.MonteCarlo);
        // Thirteen trades is too few for the trades check to pass.
        Assert.Contains(r.Robustness.Checks, c => c.Id == "trades" && c.Status == "warn");

        // Over 15 symbols the list keeps the top 10 and bottom 5; the best one's share is of every winner.
        var many = BacktestAnalytics.Compute(new BacktestAnalytics.Input
        {
            Equity = [(20240102, 1240102, 100), (20240103, 1240103, 101)],
            Trades = Enumerable.Range(0, 30).Select(i => new TradeModel { Symbol = "S" + i, Profit = i == 0 ? 60 : 10 }).ToList(),
            InitialEquityUnits = 100,
        });
        Assert.Equal(15, many.Contributors.Count);
        Assert.Equal("pass", many.Robustness!.Checks.Single(c => c.Id == "concentration").Status);
    }

    [Fact]
    public void Formula_error_dialog_maps_to_the_users_line()
    {
        var host = new AmiHost();
        var code = "varFast = MA(C, 10);\nvarSlow = MA(C, 30;\nBuy = Cross(varFast, varSlow);\nSell = 0;";
        var built = Build("backtest", code, host.Root);
        var dialog = new AmiDialog
        {
            Kind = AmiDialogKind.FormulaError, Title = "AmiBroker",
            Text = "varFast = MA(C, 10);\r\nvarSlow = MA(C, 30;\r\n-------------------^\r\n\r\nError 30.\r\nSyntax error, unexpected ';', expecting ')' or ','\r\n\r\nUse 'Edit Formula' to correct error",
        };
        var error = new AmiFormulaException([dialog]);

        // The message keeps the error number and text and drops the echoed code, the marker line
        // and the Edit Formula hint.
        Assert.Equal("Error 30. Syntax error, unexpected ';', expecting ')' or ','", error.Message);
        // The line maps back through the built runner to the user's code. Column 19 is the ';'
        // under the caret.
        var mapped = AflErrorMapper.ToRunError(error.Dialogs[0].Text, built, code);
        Assert.Equal(2, mapped.Line);
        Assert.Equal(19, mapped.Column);
        Assert.StartsWith("AmiBroker báo lỗi: Error 30.", mapped.Message);

        // The marker line may go on with dashes after the caret.
        var dashed = AflErrorMapper.ToRunError(dialog.Text.Replace("-^\r\n", "-^----\r\n"), built, code);
        Assert.Equal(2, dashed.Line);
        Assert.Equal(19, dashed.Column);
    }

    [Fact]
    public void Dialogs_are_told_apart_by_error_line_and_buttons()
    {
        // A formula error is known by its marker and error line, whatever the buttons. Yes/No
        // buttons mark a question; anything else is a plain message.
        Assert.Equal(AmiDialogKind.FormulaError, AmiDialogWatcher.Classify("AmiBroker", "x = ;\n---^\nError 31. Syntax error", ["OK"]));
        Assert.Equal(AmiDialogKind.Question, AmiDialogWatcher.Classify("AmiBroker", "Save changes?", ["&Yes", "&No", "Cancel"]));
        Assert.Equal(AmiDialogKind.Message, AmiDialogWatcher.Classify("AmiBroker", "No symbols to analyze", ["OK"]));
    }

    [Fact]
    public void Optimizer_columns_get_canonical_signed_metrics()
    {
        var metrics = new Dictionary<string, double> { ["Net Profit"] = 12.5, ["Max. system % drawdown"] = 18.2, ["CAR/MDD"] = 0.9 };
        // Names map to canonical keys. Net profit is scaled by 1,000 (12.5 gives 12,500), and
        // drawdown becomes negative.
        AnalysisRunner.NormalizeOptimizationMetrics(metrics);
        Assert.Equal(12_500, metrics["netProfit"]);
        Assert.Equal(-18.2, metrics["maxDrawdownPct"]);
        Assert.Equal(0.9, metrics["calmar"]);
    }
}
