/*
 * Turns a run's equity curve and closed-trade list into a BacktestResultModel: headline metrics,
 * per-day equity and drawdown series, monthly returns, an optional benchmark overlay, a
 * trade-return histogram, per-symbol contributors and a robustness verdict. Compute drives
 * everything. It first collapses the curve to one value per date and converts trade profits to
 * money. It then fills the metrics that the later steps read, and calls Robustness last, because
 * several checks read the already rounded metrics, the monthly list and the contributor list. The
 * Monte Carlo check resamples closed trades with a seeded Random, so the same Input always gives
 * the same score.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TelriDex.MetaKit.AmiBroker.Models;
using TelriDex.MetaKit.Core.Common;

namespace TelriDex.MetaKit.AmiBroker.Runs;

/// <summary>
/// Tính hiệu quả chiến lược và một bộ kiểm tra "kết quả có đáng tin không" từ đường vốn + danh sách giao dịch.
/// Thuần hàm: không chạm AmiBroker, test được độc lập.
/// 
/// Quy ước: equity = vốn đơn vị giá (CLOSEVALUE gốc), nhân với PriceUnit để ra VND khi trình bày.
/// </summary>
public static class BacktestAnalytics
{
    /// <summary>Năm giao dịch danh nghĩa dùng annualize rủi ro (252), đủ dùng cho daily.</summary>
    private const double TradingDaysPerYear = 252.0;

    /// <summary>
    /// Equity values and trade profits arrive in price units. PriceUnit converts them to money for
    /// presentation, while ratios and percentages are computed on the raw units.
    /// </summary>
    public sealed class Input
    {
        /// <summary>Đường vốn: (yyyyMMdd, TimeNum AFL, giá trị vốn theo đơn vị giá).</summary>
        public required List<(int Ymd, int TimeNum, double Value)> Equity { get; init; }
        /// <summary>Giao dịch đã đóng, ở đơn vị giá (nhân PriceUnit để ra tiền).</summary>
        public required List<TradeModel> Trades { get; init; }
        /// <summary>Vốn ban đầu theo đơn vị giá.</summary>
        public required double InitialEquityUnits { get; init; }
        /// <summary>Chuỗi chỉ số benchmark (đường thô, đơn vị điểm). Rỗng = không so.</summary>
        public IReadOnlyList<(int Ymd, double Value)> Benchmark { get; init; } = Array.Empty<(int, double)>();
        public double PriceUnit { get; init; } = AflRunnerBuilder.PriceUnitVnd;
        /// <summary>
        /// Tỷ trọng vị thế danh nghĩa mỗi lệnh (0.1 = 10% vốn hiện tại) — dùng cho mô phỏng Monte Carlo.
        /// </summary>
        public double PositionFraction { get; init; } = 0.1;
        /// <summary>
        /// Fixed default seed, so the Monte Carlo percentiles and the robustness score can be
        /// reproduced for the same trade list.
        /// </summary>
        public int Seed { get; init; } = 12345;
    }

    /// <summary>
    /// Tính toàn bộ chỉ số hiệu quả, đường vốn, drawdown, lợi suất tháng, benchmark và bộ kiểm tra độ tin cậy.
    /// </summary>
    public static BacktestResultModel Compute(Input input)
    {
        var r = new BacktestResultModel();
        // Multiplies every money-facing value: equity, drawdown base amounts, net profit and trade
        // profits.
        var pu = input.PriceUnit;

        // vốn theo ngày (mỗi ngày 1 bar) tăng dần theo ngày
        var daily = input.Equity
            .Where(e => e.Ymd > 0 && double.IsFinite(e.Value))
            .GroupBy(e => e.Ymd)
            .OrderBy(g => g.Key)
            .Select(g => (Ymd: g.Key, Value: g.Last().Value))
            .ToList();

        foreach (var t in input.Trades)
        {
            // Scales each input trade's Profit in place. From here on the caller's TradeModel
            // objects, r.Trades, FillTradeStats, Contributors and the concentration check all see
            // money values, not price units.
            t.Profit *= pu;
        }
        r.Trades = input.Trades
            .OrderBy(t => t.EntryDate).ThenBy(t => t.EntryTime)
            .ToList();

        var m = r.Metrics;
        // With no usable equity point, only the trade statistics are filled. Dates, equity series,
        // monthly returns, benchmark, distribution, contributors and Robustness all keep their
        // model defaults.
        if (daily.Count == 0)
        {
            FillTradeStats(m, input.Trades);
            return r;
        }

        // A non-positive configured starting capital falls back to the first day's equity. The
        // first daily return is then zero and the drawdown peak starts at that value.
        var initial = input.InitialEquityUnits > 0 ? input.InitialEquityUnits : daily[0].Value;
        var final = daily[^1].Value;
        m.InitialEquity = initial * pu;
        m.FinalEquity = final * pu;
        m.NetProfit = (final - initial) * pu;
        m.NetProfitPct = initial > 0 ? (final / initial - 1.0) * 100.0 : 0;
        m.StartDate = daily[0].Ymd;
        m.EndDate = daily[^1].Ymd;

        // Years is the calendar span over 365.25 days. For example, 20200102 to 20220103 gives
        // about 2.0, so CAGR = (final/initial)^(1/2) − 1.
        var years = Years(daily[0].Ymd, daily[^1].Ymd);
        m.Cagr = Cagr(initial, final, years);

        // drawdown + thời gian khôi phục dài nhất
        var peak = initial;
        var worstDd = 0.0;
        var peakDate = daily[0].Ymd;
        var maxRecoveryDays = 0;
        foreach (var (date, value) in daily)
        {
            if (value >= peak)
            {
                maxRecoveryDays = Math.Max(maxRecoveryDays, DaysBetween(peakDate, date));
                peak = value;
                peakDate = date;
            }
            var dd = peak > 0 ? value / peak - 1.0 : 0;
            worstDd = Math.Min(worstDd, dd);
            r.Drawdown.Add(new SeriesPoint { D = date, V = Math.Round(dd * 100.0, 4) });
            r.Equity.Add(new SeriesPoint { D = date, V = Math.Round(value * pu, 2) });
        }
        // Closes the last open interval, so a drawdown never recovered by the end date still
        // counts as a recovery span up to that date.
        maxRecoveryDays = Math.Max(maxRecoveryDays, DaysBetween(peakDate, daily[^1].Ymd));
        m.MaxDrawdownPct = Math.Round(worstDd * 100.0, 4);
        m.MaxDrawdownDays = maxRecoveryDays;

        // Sharpe/Sortino trên lợi suất ngày của vốn
        var returns = new List<double>(daily.Count);
        // Returns are chained from the initial capital, so the first return compares day one with
        // the starting capital. A non-positive previous value skips that day's return instead of
        // dividing by zero.
        var prev = initial;
        foreach (var (_, value) in daily)
        {
            if (prev > 0)
            {
                returns.Add(value / prev - 1.0);
            }
            prev = value;
        }
        if (returns.Count > 1)
        {
            var mean = returns.Average();
            // Sample standard deviation (n − 1). Downside deviation divides the squared negative
            // returns by all n returns, with positive days counting as zero. Both are annualised
            // by √252.
            var std = Math.Sqrt(returns.Sum(x => (x - mean) * (x - mean)) / (returns.Count - 1));
            var downStd = Math.Sqrt(returns.Sum(x => x < 0 ? x * x : 0) / returns.Count);
            m.Sharpe = std > 0 ? mean / std * Math.Sqrt(TradingDaysPerYear) : 0;
            m.Sortino = downStd > 0 ? mean / downStd * Math.Sqrt(TradingDaysPerYear) : 0;
        }
        // CAGR over the absolute max drawdown, both in percent. For example, CAGR 18 with MaxDD
        // −12 gives 1.5. A zero drawdown leaves Calmar at 0.
        m.Calmar = m.MaxDrawdownPct < 0 ? m.Cagr / Math.Abs(m.MaxDrawdownPct) : 0;

        FillTradeStats(m, input.Trades);

        // mức chiếm dụng vốn: tổng số ngày phiên có trong các giao dịch (gộp chồng lấn)
        m.ExposurePct = Exposure(daily.Select(d => d.Ymd).ToList(), input.Trades);

        // lợi suất theo tháng (từ vốn cuối tháng so với cuối tháng trước)
        var prevMonthEnd = initial;
        // Because daily is already date-sorted and GroupBy keeps first-appearance order, the month
        // groups come out in chronological order. Each month's return then chains from the
        // previous month's last equity value, starting from the initial capital.
        var monthGroups = daily
            .GroupBy(d => (d.Ymd / 10000, d.Ymd / 100 % 100));
        foreach (var g in monthGroups)
        {
            var monthEnd = g.Last().Value;
            r.Monthly.Add(new MonthlyReturnModel
            {
                Year = g.Key.Item1,
                Month = g.Key.Item2,
                Ret = prevMonthEnd > 0 ? Math.Round((monthEnd / prevMonthEnd - 1.0) * 100.0, 4) : 0,
            });
            prevMonthEnd = monthEnd;
        }

        // benchmark: chuẩn hóa cùng vốn ban đầu của chiến lược để chồng cùng thang
        if (input.Benchmark.Count > 0)
        {
            // The benchmark is forward-filled. Each strategy date takes the last benchmark value
            // on or before it, and dates before the first benchmark point are skipped. The first
            // value used becomes the base.
            var bm = input.Benchmark.OrderBy(b => b.Ymd).ToList();
            double? bmBase = null;
            var j = 0;
            double lastBm = double.NaN;
            foreach (var (date, value) in daily)
            {
                while (j < bm.Count && bm[j].Ymd <= date)
                {
                    lastBm = bm[j].Value;
                    j++;
                }
                if (double.IsNaN(lastBm))
                {
                    continue;
                }
                bmBase ??= lastBm;
                // Rescales the index to start at the strategy's initial money equity. For example,
                // with 100,000,000 initial, base 1000 and a later value of 1100, the point is
                // 110,000,000.
                r.Benchmark.Add(new SeriesPoint { D = date, V = Math.Round(m.InitialEquity * lastBm / bmBase.Value, 2) });
            }
            if (r.Benchmark.Count > 1)
            {
                var bmFirst = r.Benchmark[0];
                var bmLast = r.Benchmark[^1];
                // Benchmark CAGR is measured over the benchmark's own first and last plotted
                // dates. These can start later than the strategy's start date.
                m.BenchmarkCagr = Math.Round(Cagr(bmFirst.V, bmLast.V, Years(bmFirst.D, bmLast.D)), 4);
                m.ExcessCagr = Math.Round(m.Cagr - m.BenchmarkCagr.Value, 4);
            }
        }

        // Only closed trades feed the return histogram. Open trades still count toward
        // contributors below.
        r.Distribution = BacktestAnalytics.Distribution(input.Trades.Where(t => !t.Open).Select(t => t.ProfitPct).ToList());
        r.Contributors = input.Trades
            .GroupBy(t => t.Symbol)
            .Select(g => new ContributorModel
            {
                Symbol = g.Key,
                Profit = Math.Round(g.Sum(t => t.Profit), 0),
                Trades = g.Count(),
            })
            .OrderByDescending(c => c.Profit)
            .ToList();
        // Large contributor lists keep the 10 biggest and the 5 smallest profits, so the list
        // shows both the best and the worst symbols.
        if (r.Contributors.Count > 15)
        {
            r.Contributors = r.Contributors.Take(10).Concat(r.Contributors.TakeLast(5)).ToList();
        }

        // Rounding happens after Calmar has used the unrounded CAGR. Robustness, called next, sees
        // only these rounded values.
        m.Cagr = Math.Round(m.Cagr, 4);
        m.Sharpe = Math.Round(m.Sharpe, 4);
        m.Sortino = Math.Round(m.Sortino, 4);
        m.Calmar = Math.Round(m.Calmar, 4);
        m.NetProfitPct = Math.Round(m.NetProfitPct, 4);

        r.Robustness = Robustness(r, daily, input);
        return r;
    }

    /// <summary>
    /// Trades counts every trade, including open ones, while win/loss figures use closed trades
    /// only. A zero-profit trade counts as a loser. AvgBarsHeld also averages over open trades.
    /// </summary>
    private static void FillTradeStats(BacktestMetricsModel m, List<TradeModel> trades)
    {
        var closed = trades.Where(t => !t.Open).ToList();
        m.Trades = trades.Count;
        m.Winners = closed.Count(t => t.Profit > 0);
        m.Losers = closed.Count(t => t.Profit <= 0);
        m.WinRate = closed.Count > 0 ? Math.Round(100.0 * m.Winners / closed.Count, 4) : 0;

        var wins = closed.Where(t => t.Profit > 0).ToList();
        var losses = closed.Where(t => t.Profit <= 0).ToList();
        m.AvgWinPct = wins.Count > 0 ? Math.Round(wins.Average(t => t.ProfitPct), 4) : 0;
        m.AvgLossPct = losses.Count > 0 ? Math.Round(losses.Average(t => t.ProfitPct), 4) : 0;
        var grossWin = wins.Sum(t => t.Profit);
        var grossLoss = Math.Abs(losses.Sum(t => t.Profit));
        // With no losing profit but some winning profit, the factor is capped at 99.99. With
        // neither, it is 0. For example, wins 300 and losses −200 give 1.5.
        m.ProfitFactor = grossLoss > 0 ? Math.Round(grossWin / grossLoss, 4) : (grossWin > 0 ? 99.99 : 0);
        m.ExpectancyPct = closed.Count > 0 ? Math.Round(closed.Average(t => t.ProfitPct), 4) : 0;
        m.AvgBarsHeld = trades.Count > 0 ? Math.Round(trades.Average(t => t.Bars), 2) : 0;
    }

    /// <summary>
    /// Returns the percentage of equity dates that fall inside at least one trade, with overlapping
    /// trades counted once. For example, 100 dates with two trades covering dates 10–19 and 15–29
    /// give 20%.
    /// </summary>
    private static double Exposure(List<int> dates, List<TradeModel> trades)
    {
        if (dates.Count == 0 || trades.Count == 0)
        {
            return 0;
        }
        // mảng hiệu theo chỉ số ngày → gộp khoảng chồng lấn (sweep O(D + T·log D)).
        var delta = new int[dates.Count + 1];
        foreach (var t in trades)
        {
            // The trade covers the half-open index range [first date ≥ entry, first date ≥ exit).
            // The exit day itself is not counted. An open trade, or one without an exit date, runs
            // to the last date.
            var si = LowerBound(dates, t.EntryDate);
            var ei = t.Open || t.ExitDate == null ? dates.Count : LowerBound(dates, t.ExitDate.Value);
            if (si < ei)
            {
                // Difference array: +1 where coverage starts and −1 just past where it ends. The
                // running sum below gives the number of trades open on each date.
                delta[si]++;
                delta[ei]--;
            }
        }
        var cover = 0;
        var covered = 0;
        for (var k = 0; k < dates.Count; k++)
        {
            cover += delta[k];
            if (cover > 0)
            {
                covered++;
            }
        }
        return Math.Round(100.0 * covered / dates.Count, 4);
    }

    /// <summary>Chỉ số đầu tiên có <paramref name="value"/> ≤ sorted[i].</summary>
    private static int LowerBound(List<int> sorted, int value)
    {
        // Binary search over the half-open range [lo, hi). A value larger than every element
        // returns sorted.Count.
        var lo = 0;
        var hi = sorted.Count;
        while (lo < hi)
        {
            var mid = (lo + hi) / 2;
            if (sorted[mid] < value)
            {
                lo = mid + 1;
            }
            else
            {
                hi = mid;
            }
        }
        return lo;
    }

    private static List<DistributionBucket> Distribution(List<double> pcts)
    {
        var buckets = new List<DistributionBucket>();
        // Twelve buckets of width 5 from −30 to +30.
        for (double from = -30; from < 30; from += 5)
        {
            buckets.Add(new DistributionBucket { From = from, To = from + 5 });
        }
        foreach (var p in pcts)
        {
            // Values are clamped just inside ±30, so outliers fall into the edge buckets. For
            // example, 7.2% → (37.2)/5 = 7.44 → bucket 7 = [5, 10); −45% → bucket 0.
            var idx = (int)Math.Floor((Math.Clamp(p, -29.999, 29.999) + 30) / 5);
            buckets[Math.Clamp(idx, 0, buckets.Count - 1)].Count++;
        }
        return buckets;
    }

    private static double Years(int fromYmd, int toYmd)
    {
        // An unparseable date yields 0 years. Cagr then falls back to a simple total return.
        if (!MarketDate.TryFromYmd(fromYmd, out var f) || !MarketDate.TryFromYmd(toYmd, out var t))
        {
            return 0;
        }
        return Math.Max(0, (t - f).TotalDays / 365.25);
    }

    private static int DaysBetween(int fromYmd, int toYmd)
    {
        if (!MarketDate.TryFromYmd(fromYmd, out var f) || !MarketDate.TryFromYmd(toYmd, out var t))
        {
            return 0;
        }
        return Math.Max(0, (int)(t - f).TotalDays);
    }

    private static double Cagr(double initial, double final, double years)
    {
        // For non-positive values or spans under 0.01 years, the annualised formula is skipped.
        // The plain total return percent is used instead, or 0 when the initial value is not
        // positive.
        if (initial <= 0 || final <= 0 || years <= 1e-2)
        {
            return initial > 0 ? (final / initial - 1.0) * 100.0 : 0;
        }
        return (Math.Pow(final / initial, 1.0 / years) - 1.0) * 100.0;
    }

    /// <summary>
    /// Tối đa 9 bài kiểm tra "kết quả có đáng tin không" + điểm tổng 0–100.
    /// Đủ xác định: Monte Carlo dùng seed cố định.
    /// </summary>
    public static RobustnessModel Robustness(BacktestResultModel r, List<(int Ymd, double Value)> daily, Input input)
    {
        var m = r.Metrics;
        var checks = new List<RobustnessCheckModel>();
        var closed = r.Trades.Where(t => !t.Open).ToList();

        IReadOnlyList<ContributorModel> contributors = r.Contributors;

        // 1) số lệnh đủ lớn
        checks.Add(m.Trades >= 30
            ? Pass("trades", "Số lệnh đủ lớn", $"{m.Trades} lệnh — đủ để đánh giá thống kê.")
            : m.Trades >= 10
                ? Warn("trades", "Số lệnh còn ít", $"{m.Trades} lệnh — kết quả dễ do may rủi; nên mở rộng phạm vi mã hoặc thời gian.")
                : Fail("trades", "Quá ít lệnh", $"Chỉ {m.Trades} lệnh — chưa đủ cơ sở kết luận."));

        // 2) chịu đựng drawdown
        checks.Add(m.MaxDrawdownPct > -25
            ? Pass("drawdown", "Mức sụt giảm chấp nhận được", $"MaxDD {Pct(m.MaxDrawdownPct)}.")
            : m.MaxDrawdownPct > -40
                ? Warn("drawdown", "Sụt giảm khá sâu", $"MaxDD {Pct(m.MaxDrawdownPct)} — cân nhắc cắt lỗ hoặc giảm tỷ trọng.")
                : Fail("drawdown", "Sụt giảm rất sâu", $"MaxDD {Pct(m.MaxDrawdownPct)} — rủi ro vượt mức chịu đựng thông thường."));

        // 3) profit factor
        checks.Add(m.ProfitFactor >= 1.3
            ? Pass("profitFactor", "Lợi thế giao dịch rõ", $"Profit factor {m.ProfitFactor.ToString("0.00", Vi)}.")
            : m.ProfitFactor >= 1.0
                ? Warn("profitFactor", "Lợi thế mỏng", $"Profit factor {m.ProfitFactor.ToString("0.00", Vi)} — phí và trượt giá có thể xoá lợi nhuận.")
                : Fail("profitFactor", "Không có lợi thế", $"Profit factor {m.ProfitFactor.ToString("0.00", Vi)} < 1."));

        // 4) benchmark
        if (m.ExcessCagr != null)
        {
            checks.Add(m.ExcessCagr >= 0
                ? Pass("benchmark", "Vượt VN-Index", $"CAGR cao hơn VN-Index {m.ExcessCagr.Value.ToString("0.0", Vi)} điểm %.")
                : Warn("benchmark", "Thua VN-Index", $"CAGR thấp hơn VN-Index {Math.Abs(m.ExcessCagr.Value).ToString("0.0", Vi)} điểm % — mua và giữ chỉ số có thể tốt hơn."));
        }

        // 5) ngoài mẫu: nửa đầu vs nửa cuối có sụp mạnh không
        var yearsTotal = daily.Count > 1 ? Years(daily[0].Ymd, daily[^1].Ymd) : 0;
        if (yearsTotal >= 2 && daily.Count >= 60)
        {
            // The split is at 70% of the trading days, not at the midpoint. For example, 500 days
            // give mid = 350, so the first segment ends at daily[349] and the second starts from
            // that value.
            var mid = (int)(daily.Count * 0.7);
            var firstCagr = Cagr(
                input.InitialEquityUnits > 0 ? input.InitialEquityUnits : daily[0].Value,
                daily[mid - 1].Value,
                Years(daily[0].Ymd, daily[mid - 1].Ymd));
            var lastCagr = Cagr(daily[mid - 1].Value, daily[^1].Value,
                Years(daily[mid - 1].Ymd, daily[^1].Ymd));
            var detail = $"Giai đoạn đầu CAGR {Pct(firstCagr)}, giai đoạn cuối {Pct(lastCagr)}.";
            // Passes when the recent segment is profitable and keeps at least half of the earlier
            // CAGR, or the earlier one was not positive. Still profitable but weaker gives a
            // warning. A non-positive recent CAGR fails.
            checks.Add(lastCagr > 0 && (firstCagr <= 0 || lastCagr >= 0.5 * firstCagr)
                ? Pass("oos", "Ổn định ngoài mẫu", detail)
                : lastCagr > 0
                    ? Warn("oos", "Hiệu quả suy giảm gần đây", detail + " Có thể chiến lược đang quá khớp dữ liệu cũ.")
                    : Fail("oos", "Thua lỗ ở giai đoạn gần nhất", detail + " Dấu hiệu quá khớp dữ liệu quá khứ."));
        }
        else
        {
            checks.Add(Warn("oos", "Giai đoạn kiểm thử ngắn", "Cần ít nhất 2 năm dữ liệu để tách trong mẫu/ngoài mẫu."));
        }

        // 6) tập trung vào một mã
        var bestSymbol = contributors.FirstOrDefault();
        // The denominator sums only positive per-symbol profits over all trades. The share is the
        // top contributor's money profit against that sum: 40 out of 100 gives 40%, a warning.
        var totalWin = input.Trades.GroupBy(t => t.Symbol).Select(g => Math.Round(g.Sum(t => t.Profit), 0)).Where(p => p > 0).Sum();
        if (totalWin > 0 && bestSymbol != null)
        {
            var share = bestSymbol.Profit / totalWin * 100.0;
            checks.Add(share < 30
                ? Pass("concentration", "Lợi nhuận phân tán", $"Mã đóng góp nhiều nhất ({bestSymbol.Symbol}) chiếm {share.ToString("0", Vi)}% lợi nhuận.")
                : share < 50
                    ? Warn("concentration", "Phụ thuộc vài mã", $"{bestSymbol.Symbol} chiếm {share.ToString("0", Vi)}% lợi nhuận.")
                    : Fail("concentration", "Phụ thuộc một mã", $"{bestSymbol.Symbol} chiếm {share.ToString("0", Vi)}% lợi nhuận — kết quả khó lặp lại."));
        }

        // 7) tính nhất quán năm
        var yearRets = r.Monthly.GroupBy(x => x.Year)
            .Select(g => g.Aggregate(1.0, (acc, mo) => acc * (1 + mo.Ret / 100.0)) - 1).ToList();
        if (yearRets.Count >= 2)
        {
            var positive = 100.0 * yearRets.Count(y => y > 0) / yearRets.Count;
            checks.Add(positive >= 60
                ? Pass("consistency", "Đều đặn qua các năm", $"{positive.ToString("0", Vi)}% số năm có lãi.")
                : positive >= 40
                    ? Warn("consistency", "Kết quả thất thường", $"{positive.ToString("0", Vi)}% số năm có lãi.")
                    : Fail("consistency", "Phần lớn các năm thua lỗ", $"Chỉ {positive.ToString("0", Vi)}% số năm có lãi."));
        }

        // 8) mức chiếm dụng vốn
        if (m.ExposurePct < 10 && m.Trades > 0)
        {
            checks.Add(Warn("exposure", "Ít thời gian nắm giữ", $"Chỉ {m.ExposurePct.ToString("0.0", Vi)}% thời gian có vị thế — kết quả phụ thuộc vào một số ít lệnh."));
        }

        // 9) Monte Carlo lấy mẫu lại lệnh có hoàn lại (ước lượng rủi ro path-dependence).
        var mc = MonteCarlo(closed, input.PositionFraction, yearsTotal, input.Seed);
        if (mc != null && mc.P5Cagr < 0)
        {
            checks.Add(Warn("montecarlo", "Rủi ro theo thứ tự lệnh", $"5% kịch bản xấu nhất có CAGR {Pct(mc.P5Cagr)}."));
        }

        // Pass scores 1, warn 0.5, fail 0, averaged over the checks present. For example, 4
        // passes, 1 warning and 1 failure out of 6 give 75, grade B.
        var score = checks.Count == 0
            ? 50
            : 100.0 * checks.Sum(c => c.Status switch { "pass" => 1.0, "warn" => 0.5, _ => 0.0 }) / checks.Count;
        return new RobustnessModel
        {
            Score = Math.Round(score, 1),
            Grade = score >= 80 ? "A" : score >= 65 ? "B" : score >= 50 ? "C" : "D",
            Checks = checks,
            MonteCarlo = mc,
        };
    }

    /// <summary>
    /// Each run draws closed.Count trades with replacement and compounds 1 + fraction × return for
    /// each. With fraction 0.1, a +20% trade multiplies the curve by 1.02. Returns null when there
    /// are fewer than 5 closed trades or the span is not positive.
    /// </summary>
    public static MonteCarloModel? MonteCarlo(List<TradeModel> closed, double fraction, double years, int seed, int runs = 1000)
    {
        if (closed.Count < 5 || years <= 0)
        {
            return null;
        }
        fraction = Math.Clamp(fraction, 0.01, 1.0);
        var rnd = new Random(seed);
        var cagrs = new double[runs];
        var dds = new double[runs];
        var n = closed.Count;
        for (var run = 0; run < runs; run++)
        {
            double curve = 1.0;
            double peak = 1.0;
            var worstDd = 0.0;
            for (var i = 0; i < n; i++)
            {
                var lp = closed[rnd.Next(n)].ProfitPct / 100.0;
                curve *= 1.0 + fraction * lp;
                if (curve > peak)
                {
                    peak = curve;
                }
                worstDd = Math.Min(worstDd, curve / peak - 1.0);
                // A wiped-out curve stops the run and is recorded as −100% CAGR.
                if (curve <= 0)
                {
                    curve = 0;
                    break;
                }
            }
            cagrs[run] = curve > 0 ? (Math.Pow(curve, 1.0 / years) - 1.0) * 100.0 : -100.0;
            dds[run] = worstDd * 100.0;
        }
        Array.Sort(cagrs);
        Array.Sort(dds);
        return new MonteCarloModel
        {
            Runs = runs,
            P5Cagr = Math.Round(cagrs[(int)(runs * 0.05)], 2),
            P50Cagr = Math.Round(cagrs[runs / 2], 2),
            P95Cagr = Math.Round(cagrs[(int)(runs * 0.95)], 2),
            P95MaxDrawdownPct = Math.Round(dds[(int)(runs * 0.05)], 2),
        };
    }

    /// <summary>
    /// Formats a signed percent with one decimal. Zero gets "+", and negatives use a Unicode minus
    /// sign instead of a hyphen.
    /// </summary>
    private static string Pct(double v) => (v >= 0 ? "+" : "−") + Math.Abs(v).ToString("0.0", Vi) + "%";
    private static RobustnessCheckModel Pass(string id, string title, string detail) => new() { Id = id, Title = title, Status = "pass", Detail = detail };
    private static RobustnessCheckModel Warn(string id, string title, string detail) => new() { Id = id, Title = title, Status = "warn", Detail = detail };
    private static RobustnessCheckModel Fail(string id, string title, string detail) => new() { Id = id, Title = title, Status = "fail", Detail = detail };

    /// <summary>
    /// Number formatting in the check details follows Vietnamese culture conventions, not the
    /// current thread culture.
    /// </summary>
    private static readonly CultureInfo Vi = CultureInfo.GetCultureInfo("vi-VN");
}
