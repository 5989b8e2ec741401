/*
 * Builds a daily OpenInt-weighted index series from per-date component quotes, starting at the
 * base date. The first day fixes a divisor so that the index closes at the base value. Each later
 * day rescales that divisor so that OpenInt changes, and symbols joining or leaving the set, do
 * not by themselves move the index. Every day's Open, High, Low and Close are the OpenInt-weighted
 * price sums divided by the current divisor, with Volume and OpenInt summed.
 */
using TelriDex.MetaKit.Contracts;

namespace TelriDex.MetaKit.Data.Indices;

/// <summary>
/// Chỉ số giá tùy chỉnh có trọng số theo OpenInt.
/// </summary>
public static class CustomIndexCalculator
{
    /// <summary>quotes: ngày (yyyymmdd) ⇒ danh sách nến của các thành phần (đã nạp đủ lịch sử).</summary>
    public static Dictionary<int, Quote> CalculateIndex(
        Dictionary<int, List<Quote>> quotes, float baseIndexValue, int baseIndexDate, CustomIndex index)
    {
        // Only dates on or after the base date are kept, sorted ascending so that each day is
        // compared with the previous date present in the input.
        var dates = new List<int>(quotes.Keys.Where(d => d >= baseIndexDate));
        dates.Sort();
        var result = new Dictionary<int, Quote>();
        // With no qualifying dates the result is empty; past this point dates[0] is safe to index.
        if (dates.Count == 0) return result;

        var symbols = new List<string>();
        var removed = new List<string>();
        var added = new List<string>();
        var newSymbols = new List<string>();

        // ratio is the divisor carried from day to day; dividing each price sum by it gives the
        // index level.
        float denSum = 0, numSum = 0, numHigh = 0, numLow = 0, totalVolume = 0, totalOI = 0, ratio;

        // ngày bắt đầu
        int baseDate = dates[0];
        for (int i = 0; i < quotes[baseDate].Count; i++)
        {
            denSum   += quotes[baseDate][i].Close * quotes[baseDate][i].OpenInt;
            numSum   += quotes[baseDate][i].Open  * quotes[baseDate][i].OpenInt;
            numHigh  += quotes[baseDate][i].High  * quotes[baseDate][i].OpenInt;
            numLow   += quotes[baseDate][i].Low   * quotes[baseDate][i].OpenInt;
            totalVolume += quotes[dates[0]][i].Volume;
            totalOI     += quotes[dates[0]][i].OpenInt;
            symbols.Add(quotes[dates[0]][i].Symbol);
        }
        // Example: two components with Close 10, OpenInt 100 and Close 20, OpenInt 50 give denSum
        // 2000; with a base value of 100 the divisor is 20, so the first Close is exactly 100.
        ratio = denSum / baseIndexValue;
        result[baseDate] = new Quote
        {
            Date = baseDate, Symbol = index.Symbol,
            High  = numHigh / ratio, Low = numLow / ratio,
            Close = denSum / ratio,  Open = numSum / ratio,
            Volume = totalVolume, OpenInt = totalOI
        };

        for (int d = 1; d < dates.Count; d++)
        {
            // The three lists are reused every day, so they must be emptied before being refilled.
            removed.Clear(); added.Clear(); newSymbols.Clear();

            for (int i = 0; i < quotes[dates[d]].Count; i++)
                newSymbols.Add(quotes[dates[d]][i].Symbol);

            // removed holds symbols quoted on the previous day but not today, and added holds the
            // reverse; List.Contains makes this quadratic in the component count.
            for (int i = 0; i < symbols.Count; i++)
                if (!newSymbols.Contains(symbols[i])) removed.Add(symbols[i]);

            for (int i = 0; i < newSymbols.Count; i++)
                if (!symbols.Contains(newSymbols[i])) added.Add(newSymbols[i]);

            // Điều chỉnh theo thay đổi OpenInt của các mã có mặt ở cả hai phiên
            float openCap = 0, openBase = 0;
            // For symbols in both sessions, today's closes are valued at both yesterday's and
            // today's OpenInt. Scaling the divisor by their ratio cancels an OpenInt change:
            // OpenInt going from 100 to 120 at Close 10 gives 1200/1000, so the divisor grows by
            // 1.2 and the index stays level. If no symbol is shared, both sums are 0 and the ratio
            // becomes NaN, which the reset below rebases.
            for (int i = 0; i < newSymbols.Count; i++)
            {
                if (symbols.Contains(newSymbols[i]))
                {
                    // qp is found by symbol on the previous day, while qn relies on position i in
                    // today's list matching newSymbols[i]; SingleOrDefault throws if a symbol
                    // appears twice on the previous day.
                    var qp = quotes[dates[d - 1]].SingleOrDefault(q => q.Symbol == newSymbols[i])!;
                    var qn = quotes[dates[d]][i];
                    openBase += qn.Close * qp.OpenInt;
                    openCap  += qn.Close * qn.OpenInt;
                }
            }
            ratio *= openCap / openBase;

            // A removal shrinks the divisor by the share of yesterday's capitalisation that
            // remains. For example, 1000 left of 2000 halves it, so dropping a component does not
            // drop the index.
            if (removed.Count > 0)
            {
                openCap = 0; openBase = 0;
                for (int i = 0; i < quotes[dates[d - 1]].Count; i++)
                {
                    if (!removed.Contains(quotes[dates[d - 1]][i].Symbol))
                        openCap += quotes[dates[d - 1]][i].Close * quotes[dates[d - 1]][i].OpenInt;
                    openBase += quotes[dates[d - 1]][i].Close * quotes[dates[d - 1]][i].OpenInt;
                }
                ratio *= openCap / openBase;
            }

            // An addition grows the divisor by today's total over the capitalisation without the
            // newcomers, so a joining component does not lift the index.
            if (added.Count > 0)
            {
                openCap = 0; openBase = 0;
                for (int i = 0; i < quotes[dates[d]].Count; i++)
                {
                    if (!added.Contains(quotes[dates[d]][i].Symbol))
                        openBase += quotes[dates[d]][i].Close * quotes[dates[d]][i].OpenInt;
                    openCap  += quotes[dates[d]][i].Close * quotes[dates[d]][i].OpenInt;
                }
                ratio *= openCap / openBase;
            }

            // symbols is rebuilt from today's list so the next iteration compares against this
            // day.
            denSum = 0; numSum = 0; numHigh = 0; numLow = 0; totalVolume = 0; totalOI = 0;
            symbols.Clear();
            for (int i = 0; i < quotes[dates[d]].Count; i++)
            {
                denSum    += quotes[dates[d]][i].Close * quotes[dates[d]][i].OpenInt;
                numSum    += quotes[dates[d]][i].Open  * quotes[dates[d]][i].OpenInt;
                numHigh   += quotes[dates[d]][i].High  * quotes[dates[d]][i].OpenInt;
                numLow    += quotes[dates[d]][i].Low   * quotes[dates[d]][i].OpenInt;
                totalVolume += quotes[dates[d]][i].Volume;
                totalOI     += quotes[dates[d]][i].OpenInt;
                symbols.Add(quotes[dates[d]][i].Symbol);
            }
            // Float division never throws; a zero or NaN divisor instead rebases this day so that
            // its Close equals the base value again.
            if (ratio == 0 || float.IsNaN(ratio)) ratio = denSum / baseIndexValue;

            result[dates[d]] = new Quote
            {
                Date = dates[d], Symbol = index.Symbol,
                High  = numHigh / ratio, Low = numLow / ratio,
                Close = denSum / ratio,  Open = numSum / ratio,
                Volume = totalVolume, OpenInt = totalOI
            };
        }
        return result;
    }
}
