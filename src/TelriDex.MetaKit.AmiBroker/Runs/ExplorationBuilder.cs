/*
 * Turns a parsed exploration CSV table into a display model. It picks the ticker, date and FA_
 * buy/sell columns by header name, types every other column as number or text, and emits one row
 * per input row with a non-blank symbol, up to maxRows. Each distinct symbol is looked up in the
 * SymbolCatalog to tally exchange, type and industry counts, returned sorted by count. Columns are
 * fixed as symbol, date, extras in header order, then buy and sell when present, and each output
 * row is built in that same order.
 */
using TelriDex.MetaKit.Contracts;
using TelriDex.MetaKit.Data.Engine;

namespace TelriDex.MetaKit.AmiBroker.Runs;

public static class ExplorationBuilder
{
    /// <summary>
    /// Names left out of the extra columns, together with the ticker column and any FA_ column,
    /// because symbol and date are always the first two output columns; matching ignores case.
    /// </summary>
    private static readonly HashSet<string> DefaultColumns = new(StringComparer.OrdinalIgnoreCase)
    { "Ticker", "Date/Time", "Symbol", "Date" };

    public static ExplorationResultModel Build(CsvTable table, SymbolCatalog catalog, int maxRows = 20000)
    {
        var result = new ExplorationResultModel();
        // A table with no header, which CsvUtil.Read returns when it finds no header line, yields
        // a model with no columns and Total 0.
        if (table.Header.Count == 0)
        {
            return result;
        }

        var tickerIndex = FirstIndex(table, "FA_Ticker", "Ticker", "Symbol");
        var dateNumIndex = table.IndexOf("FA_DateNum");
        var timeNumIndex = table.IndexOf("FA_TimeNum");
        var dateTimeIndex = FirstIndex(table, "Date/Time", "Date");
        var buyIndex = table.IndexOf("FA_Buy");
        var sellIndex = table.IndexOf("FA_Sell");

        // With no recognised ticker header, the first column is taken as the symbol.
        if (tickerIndex < 0)
        {
            tickerIndex = 0;
        }

        var extra = new List<int>();
        for (var i = 0; i < table.Header.Count; i++)
        {
            var header = table.Header[i];
            if (i == tickerIndex || header.StartsWith("FA_", StringComparison.OrdinalIgnoreCase)
                || DefaultColumns.Contains(header))
            {
                continue;
            }

            extra.Add(i);
        }

        // Buy and sell columns appear only when some row holds a positive number there, so an
        // all-blank or all-zero FA_Buy is left out of both Columns and Rows.
        var hasBuy = buyIndex >= 0 && table.Rows.Any(r => Num(Cell(r, buyIndex)) is > 0);

        var hasSell = sellIndex >= 0 && table.Rows.Any(r => Num(Cell(r, sellIndex)) is > 0);

        result.Columns.Add(new ExplorationColumnModel { Key = "symbol", Title = "Mã", Type = "text" });
        result.SymbolColumn = 0;

        result.Columns.Add(new ExplorationColumnModel { Key = "date", Title = "Ngày", Type = "date" });
        result.DateColumn = 1;

        var extraTypes = new List<string>();
        foreach (var i in extra)
        {
            // Up to the first 500 non-blank cells are sampled, and the column is numeric when at
            // least 90% of them parse. For example, 450 parsable out of 500 gives 450 >= 450, so
            // number. A fully blank column has no samples and stays text.
            var sample = table.Rows.Select(r => Cell(r, i)).Where(v => !string.IsNullOrWhiteSpace(v)).Take(500)
                .ToList();
            var isNumber = sample.Count > 0 && sample.Count(v => CsvUtil.ParseDoubleLoose(v) is not null) >= sample.Count * 0.9;
            extraTypes.Add(isNumber ? "number" : "text");
            result.Columns.Add(new ExplorationColumnModel
            {
                Key = "c" + i,
                Title = table.Header[i],
                Type = isNumber ? "number" : "text"
            });
        }

        if (hasBuy)
        {
            result.Columns.Add(new ExplorationColumnModel { Key = "buy", Title = "Mua", Type = "number" });
        }

        if (hasSell)
        {
            result.Columns.Add(new ExplorationColumnModel { Key = "sell", Title = "Bán", Type = "number" });
        }

        var industries = catalog.SymbolsOfType("industry").ToDictionary(s => s.Symbol, s => s.Name ?? s.Symbol);
        var exchangeCount = new Dictionary<string, int>();
        var industryCount = new Dictionary<string, int>();
        var typeCount = new Dictionary<string, int>();
        var seen = new HashSet<string>();

        foreach (var row in table.Rows)
        {
            // Rows with a blank symbol are skipped and not counted in Total.
            var symbol = Cell(row, tickerIndex).Trim();
            if (symbol.Length == 0)
            {
                continue;
            }

            result.Total++;
            int? date = null;
            // A positive FA_DateNum wins; otherwise the Date/Time or Date text is parsed, and date
            // stays null if neither works.
            if (dateNumIndex >= 0)
            {
                var dateNum = CsvUtil.ParseIntLoose(Cell(row, dateNumIndex));
                if (dateNum is > 0)
                {
                    date = CsvUtil.DateNumToYmd(dateNum.Value);
                }
            }

            if (date is null && dateTimeIndex >= 0)
            {
                var parsed = CsvUtil.ParseAmiDate(Cell(row, dateTimeIndex));
                if (parsed is not null)
                {
                    date = parsed.Value.ymd;
                }
            }

            // Catalog stats are counted once per distinct symbol string, compared
            // case-sensitively; symbols the catalog does not know add nothing.
            if (seen.Add(symbol))
            {
                var item = FindSymbol(catalog, symbol);
                if (item is not null)
                {
                    Increment(exchangeCount, ExchangeName(item.Exchange));
                    Increment(typeCount, catalog.GetType(item.Type)?.Name ?? item.Type);
                    // Industry is bucketed by ICB prefix. Code 8355 looks up industry symbol 8300,
                    // then 8000, and if neither is named the bucket is "ICB 8300".
                    if (!string.IsNullOrEmpty(item.ICBIndustry) && item.ICBIndustry.Length >= 2)
                    {
                        var lower = item.ICBIndustry[..2] + "00";
                        var upper = item.ICBIndustry[..1] + "000";
                        var name = industries.GetValueOrDefault(lower) ?? industries.GetValueOrDefault(upper)
                            ?? "ICB " + lower;
                        Increment(industryCount, name);
                    }
                }
            }

            // Past the row cap the loop keeps going, so Total and the tallies still cover the
            // whole table.
            if (result.Rows.Count >= maxRows)
            {
                continue;
            }

            var rowOut = new List<object?> { symbol, date };
            for (var k = 0; k < extra.Count; k++)
            {
                var cell = Cell(row, extra[k]);
                // Numeric columns store a double, or null when unparsable; text columns keep the
                // raw untrimmed cell.
                rowOut.Add(extraTypes[k] == "number" ? CsvUtil.ParseDoubleLoose(cell) : cell);
            }

            if (hasBuy)
            {
                rowOut.Add(Num(Cell(row, buyIndex)));
            }

            if (hasSell)
            {
                rowOut.Add(Num(Cell(row, sellIndex)));
            }

            result.Rows.Add(rowOut);
        }

        result.ByExchange = ToList(exchangeCount);
        result.ByIndustry = ToList(industryCount);
        result.ByType = ToList(typeCount);
        return result;
    }

    /// <summary>
    /// Maps HSX to HOSE, null or empty to a fixed fallback label, and returns any other code
    /// unchanged.
    /// </summary>
    public static string ExchangeName(string? exchange)
    {
        return exchange switch
        {
            "HSX" => "HOSE",
            null or "" => "Khác",
            _ => exchange
        };
    }

    /// <summary>
    /// Tries GetSymbol for each type in the listed order and returns the first hit, so a code known
    /// as both stock and index resolves as the stock. Failing that, it calls Search with a limit of
    /// 5 and returns the first result matching ignoring case, or null.
    /// </summary>
    public static SymbolItem? FindSymbol(SymbolCatalog catalog, string symbol)
    {
        foreach (var type in new[] { "stock", "index", "futures", "warrant", "industry", "custom" })
        {
            var hit = catalog.GetSymbol(symbol, type);
            if (hit is not null)
            {
                return hit;
            }
        }

        return catalog.Search(symbol, null, 5).FirstOrDefault(s =>
            string.Equals(s.Symbol, symbol, StringComparison.OrdinalIgnoreCase));
    }

    private static List<NameCount> ToList(Dictionary<string, int> d)
    {
        return d.OrderByDescending(kv => kv.Value).Select(kv => new NameCount { Name = kv.Key, Count = kv.Value })
            .ToList();
    }

    private static void Increment(Dictionary<string, int> d, string key)
    {
        d[key] = d.GetValueOrDefault(key) + 1;
    }

    /// <summary>
    /// Rows can be shorter than the header, so an out-of-range index reads as an empty string.
    /// </summary>
    private static string Cell(string[] row, int i)
    {
        return i >= 0 && i < row.Length ? row[i] : "";
    }

    private static double? Num(string text)
    {
        return CsvUtil.ParseDoubleLoose(text);
    }

    private static int FirstIndex(CsvTable t, params string[] names)
    {
        foreach (var n in names)
        {
            var i = t.IndexOf(n);
            if (i >= 0)
            {
                return i;
            }
        }

        return -1;
    }
}
