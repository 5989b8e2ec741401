/*
 * Reads CSV output into in-memory tables and into trade and equity lists, and defines the request,
 * summary, log and error models for runs. CsvUtil does the low-level work: Read finds a header
 * line and splits each later line with Split. Its loose parsers turn numbers, DateNums and date
 * text in invariant or vi-VN formats into doubles, ints and packed yyyyMMdd and HHmmss integers.
 * BacktestFiles builds on these to read positional equity and trade files and a header-named trade
 * export.
 */
using System.Collections.Concurrent;
using System.Globalization;
using TelriDex.MetaKit.Contracts;
using TelriDex.MetaKit.Data;
using TelriDex.MetaKit.Data.Engine;
using Microsoft.Extensions.Logging;

namespace TelriDex.MetaKit.AmiBroker.Runs;

/// <summary>
/// Rows are not padded or cut to the header length, so callers bounds-check every index.
/// </summary>
public sealed class CsvTable
{
    public List<string> Header { get; } = [];
    public List<string[]> Rows { get; } = [];

    public int IndexOf(string column)
    {
        return Header.FindIndex(h => string.Equals(h, column, StringComparison.OrdinalIgnoreCase));
    }
}

public static class CsvUtil
{
    /// <summary>
    /// Searches only the first 50 lines for the header. With no hints it takes the first line with
    /// more than one field; otherwise it takes the first line where any trimmed field equals a
    /// hint, ignoring case. If no line qualifies, the table comes back with an empty header and no
    /// rows. Every later non-blank line becomes a row.
    /// </summary>
    public static CsvTable Read(string path, params string[] headerHints)
    {
        var t = new CsvTable();
        // Latin-1 maps each byte to one char, so decoding never fails on unexpected bytes.
        var lines = File.ReadAllLines(path, System.Text.Encoding.Latin1);
        var headerLine = -1;
        for (var i = 0; i < lines.Length && i < 50; i++)
        {
            var cells = Split(lines[i]);
            if (headerHints.Length == 0 && cells.Length > 1)
            {
                headerLine = i;
                break;
            }

            if (cells.Any(c => headerHints.Any(h => string.Equals(c.Trim(), h, StringComparison.OrdinalIgnoreCase))))
            {
                headerLine = i;
                break;
            }
        }

        if (headerLine < 0)
        {
            return t;
        }

        // Header names are trimmed so IndexOf can match them; row cells keep their spaces.
        t.Header.AddRange(Split(lines[headerLine]).Select(h => h.Trim()));
        for (var i = headerLine + 1; i < lines.Length; i++)
        {
            if (string.IsNullOrWhiteSpace(lines[i]))
            {
                continue;
            }

            t.Rows.Add(Split(lines[i]));
        }

        return t;
    }

    /// <summary>
    /// Commas inside double quotes stay in the field, a doubled quote inside quotes yields one
    /// quote, and the quote chars themselves are dropped. An empty line gives one empty field, and
    /// a trailing comma gives a trailing empty field.
    /// </summary>
    public static string[] Split(string line)
    {
        var fields = new List<string>();
        var current = new System.Text.StringBuilder();
        var inQuote = false;
        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (inQuote)
            {
                if (c == '"' && i + 1 < line.Length && line[i + 1] == '"')
                {
                    current.Append('"');
                    i++;
                }
                else if (c == '"')
                {
                    inQuote = false;
                }
                else
                {
                    current.Append(c);
                }
            }
            else if (c == '"')
            {
                inQuote = true;
            }
            else if (c == ',')
            {
                fields.Add(current.ToString());
                current.Clear();
            }
            else
            {
                current.Append(c);
            }
        }

        fields.Add(current.ToString());
        return fields.ToArray();
    }

    private static readonly System.Text.RegularExpressions.Regex NonDigits =
        new(@"[^\d\-]", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Strips every char except digits and '-', so "1,234" gives 1234. If the text ends in a dot
    /// plus exactly two zeros, that fraction is cut first, so "1234.00" gives 1234 rather than
    /// 123400. Returns null when the rest does not fit in an int.
    /// </summary>
    public static int? ParseIntLoose(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var digits = NonDigits.Replace(text.Trim(), "");
        var raw = text.Trim();
        var dot = raw.LastIndexOf('.');
        if (dot > 0 && raw.Length - dot == 3)
        {
            var fraction = raw[(dot + 1)..];
            if (fraction.All(ch => ch == '0'))
            {
                digits = NonDigits.Replace(raw[..dot], "");
            }
        }

        return int.TryParse(digits, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var v)
            ? v
            : null;
    }

    /// <summary>
    /// Removes spaces, non-breaking spaces and one trailing '%' ("5%" gives 5, not 0.05). It then
    /// tries invariant culture, then comma-grouped thousands such as "1,234,567.5", then vi-VN
    /// culture, where the comma is the decimal mark, so "12,5" gives 12.5. Returns null if all
    /// three fail.
    /// </summary>
    public static double? ParseDoubleLoose(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var t = text.Trim().Replace("\u00A0", "").Replace(" ", "");
        if (t.EndsWith('%'))
        {
            t = t[..^1];
        }

        // NumberStyles.Float allows no group separator, so "1,234" falls through to the
        // grouped-thousands check.
        if (double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
        {
            return v;
        }

        if (System.Text.RegularExpressions.Regex.IsMatch(t, @"^[-+]?\d{1,3}(,\d{3})+(\.\d*)?$")
            && double.TryParse(t.Replace(",", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out v))
        {
            return v;
        }

        if (double.TryParse(t, NumberStyles.Float, CultureInfo.GetCultureInfo("vi-VN"), out v))
        {
            return v;
        }

        return null;
    }

    /// <summary>
    /// Adding 19000000 turns a value whose year part is stored minus 1900 into yyyyMMdd; a year
    /// field of 124 becomes 2024.
    /// </summary>
    public static int DateNumToYmd(int dateNum)
    {
        return dateNum + 19000000;
    }

    /// <summary>
    /// TryParseExact tries these in order, so a day-first reading wins whenever it yields a valid
    /// date.
    /// </summary>
    private static readonly string[] DateFormats =
    [
        "dd/MM/yyyy", "d/M/yyyy", "MM/dd/yyyy", "M/d/yyyy", "yyyy-MM-dd",
        "dd/MM/yyyy HH:mm:ss", "d/M/yyyy H:mm:ss", "MM/dd/yyyy HH:mm:ss",
        "d/M/yyyy h:mm:ss tt", "M/d/yyyy h:mm:ss tt", "dd/MM/yyyy hh:mm:ss tt",
        "yyyy-MM-dd HH:mm:ss", "dd-MM-yyyy", "dd.MM.yyyy"
    ];

    /// <summary>
    /// Returns packed integers: a time of 14:05:09 gives hms 140509, and date-only text gives hms
    /// 0.
    /// </summary>
    public static (int ymd, int hms)? ParseAmiDate(string text, bool preferDayFirst = true)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var t = text.Trim();
        // Standalone SA and CH tokens are rewritten as AM and PM so the 12-hour "tt" formats can
        // match under invariant culture.
        t = System.Text.RegularExpressions.Regex.Replace(t, @"\bSA\b", "AM",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        t = System.Text.RegularExpressions.Regex.Replace(t, @"\bCH\b", "PM",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        // With preferDayFirst false, formats starting with M move to the front; OrderBy is stable,
        // so the others keep their order.
        var formats = preferDayFirst ? DateFormats : DateFormats.OrderBy(f => f.StartsWith("M") ? 0 : 1).ToArray();

        if (DateTime.TryParseExact(t, formats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var d))
        {
            return (d.Year * 10000 + d.Month * 100 + d.Day, d.Hour * 10000 + d.Minute * 100 + d.Second);
        }

        if (DateTime.TryParse(t, CultureInfo.GetCultureInfo("vi-VN"), DateTimeStyles.AllowWhiteSpaces, out d))
        {
            return (d.Year * 10000 + d.Month * 100 + d.Day, d.Hour * 10000 + d.Minute * 100 + d.Second);
        }

        return null;
    }
}

public static class BacktestFiles
{
    /// <summary>
    /// Reads "DateNum,time,equity" lines. Any line whose first three fields do not parse, such as a
    /// header line, is skipped, and a missing file gives an empty list.
    /// </summary>
    public static List<(int ymd, int timeNum, double equity)> ReadEquity(string path)
    {
        var list = new List<(int, int, double)>();
        if (!File.Exists(path))
        {
            return list;
        }

        foreach (var line in File.ReadLines(path, System.Text.Encoding.Latin1))
        {
            var p = line.Split(',');
            if (p.Length >= 3
                && int.TryParse(p[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var date)
                && int.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var timeNum)
                && double.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var eq))
            {
                list.Add((CsvUtil.DateNumToYmd(date), timeNum, eq));
            }
        }

        return list;
    }

    /// <summary>
    /// Needs at least 13 comma fields in this order: symbol, long flag, entry DateNum, time and
    /// price, exit DateNum, time and price, shares, profit, profit percent, bars, open flag. Fields
    /// are split on every comma with no quote handling.
    /// </summary>
    public static List<TradeModel> ReadTrades(string path)
    {
        var list = new List<TradeModel>();
        if (!File.Exists(path))
        {
            return list;
        }

        foreach (var line in File.ReadLines(path, System.Text.Encoding.Latin1))
        {
            var p = line.Split(',');
            if (p.Length < 13)
            {
                continue;
            }

            double D(int i)
            {
                return double.TryParse(p[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
                    ? v
                    : 0;
            }

            int I(int i)
            {
                return (int)Math.Round(D(i));
            }

            // Field 12 equal to 1 marks an open trade, whose exit fields stay null. A non-positive
            // DateNum gives EntryDate 0 or a null ExitDate.
            var open = I(12) == 1;
            var entryDateNum = I(2);
            var exitDateNum = I(5);
            list.Add(new TradeModel
            {
                Symbol = p[0],
                Long = I(1) != 0,
                EntryDate = entryDateNum > 0 ? CsvUtil.DateNumToYmd(entryDateNum) : 0,
                EntryTime = I(3),
                EntryPrice = D(4),
                ExitDate = !open && exitDateNum > 0 ? CsvUtil.DateNumToYmd(exitDateNum) : null,
                ExitTime = open ? null : I(6),
                ExitPrice = open ? null : D(7),
                Shares = D(8),
                Profit = D(9),
                ProfitPct = D(10),
                Bars = I(11),
                Open = open
            });
        }

        return list;
    }

    /// <summary>
    /// Needs a Symbol or Ticker column and a Date column, else returns an empty list. Other missing
    /// columns read as empty text, so prices, profits and shares become 0 and ExitPrice null.
    /// </summary>
    public static List<TradeModel> ReadTradesFromExport(CsvTable table)
    {
        var list = new List<TradeModel>();
        var tickerC = First(table, "Symbol", "Ticker");
        var typeC = First(table, "Trade");
        var dateC = First(table, "Date");
        var priceC = First(table, "Price");
        var exitDateC = First(table, "Ex. date", "Exit date");
        var exitPriceC = First(table, "Ex. Price", "Exit price");
        var profitC = First(table, "Profit");
        var profitPctC = First(table, "% Profit", "% chg");
        var sharesC = First(table, "Shares", "Contracts");
        var barsC = First(table, "# bars", "Bars");
        if (tickerC < 0 || dateC < 0)
        {
            return list;
        }

        foreach (var row in table.Rows)
        {
            string Cell(int i)
            {
                return i >= 0 && i < row.Length ? row[i] : "";
            }

            // Rows whose entry date does not parse are dropped; an unparsable exit date leaves
            // exit date and time null.
            var entry = CsvUtil.ParseAmiDate(Cell(dateC));
            if (entry is null)
            {
                continue;
            }

            var exit = CsvUtil.ParseAmiDate(Cell(exitDateC));
            // A trade is long unless the Trade text contains "Short", and open when it contains
            // "Open", both ignoring case; Bars is truncated, not rounded.
            list.Add(new TradeModel
            {
                Symbol = Cell(tickerC).Trim(),
                Long = !Cell(typeC).Contains("Short", StringComparison.OrdinalIgnoreCase),
                EntryDate = entry.Value.ymd,
                EntryTime = entry.Value.hms,
                EntryPrice = CsvUtil.ParseDoubleLoose(Cell(priceC)) ?? 0,
                ExitDate = exit?.ymd,
                ExitTime = exit?.hms,
                ExitPrice = CsvUtil.ParseDoubleLoose(Cell(exitPriceC)),
                Profit = CsvUtil.ParseDoubleLoose(Cell(profitC)) ?? 0,
                ProfitPct = CsvUtil.ParseDoubleLoose(Cell(profitPctC)) ?? 0,
                Shares = CsvUtil.ParseDoubleLoose(Cell(sharesC)) ?? 0,
                Bars = (int)(CsvUtil.ParseDoubleLoose(Cell(barsC)) ?? 0),
                Open = Cell(typeC).Contains("Open", StringComparison.OrdinalIgnoreCase)
            });
        }

        return list;
    }

    private static int First(CsvTable t, params string[] names)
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

public sealed class UniverseModel
{
    public string Kind { get; set; } = "types";
    public List<string>? Types { get; set; }
    public List<string>? Exchanges { get; set; }
    public List<string>? Symbols { get; set; }
}

public sealed class RunRangeModel
{
    public string Kind { get; set; } = "all";
    public int? Bars { get; set; }
    public int? Days { get; set; }
    public int? From { get; set; }
    public int? To { get; set; }
}

public sealed class BacktestOverrides
{
    public double? InitialEquity { get; set; }
    public double? CommissionPct { get; set; }
    public double? SellTaxPct { get; set; }
    public int? RoundLot { get; set; }
    public int? MinHoldBars { get; set; }
    public bool? TradeNextBarOpen { get; set; }
    public int? MaxOpenPositions { get; set; }
    public double? PositionSizePct { get; set; }
    public double? MinAvgValueBillion { get; set; }
}

public sealed class RunRequestModel
{
    /// <summary>
    /// Universe and Range default to new objects, so they are non-null unless set to null; Settings
    /// stays null unless supplied.
    /// </summary>
    public string Mode { get; set; } = "explore";
    public string Code { get; set; } = "";
    public UniverseModel Universe { get; set; } = new();
    public RunRangeModel Range { get; set; } = new();
    public BacktestOverrides? Settings { get; set; }
    public string? Periodicity { get; set; }
    public string? StrategyId { get; set; }
    public string? VersionId { get; set; }
    public string? ConversationId { get; set; }
    public string? Label { get; set; }
}

public sealed class RunSummaryModel
{
    public string Id { get; set; } = "";
    public string Mode { get; set; } = "explore";
    public string Status { get; set; } = "queued";
    public string StartedAt { get; set; } = "";
    public string? FinishedAt { get; set; }
    public long? DurationMs { get; set; }
    public string? Headline { get; set; }
    public string? StrategyId { get; set; }
    public string? ConversationId { get; set; }
    public string? Label { get; set; }
}

public sealed class RunLogLineModel
{
    public string At { get; set; } = "";
    public string Level { get; set; } = "info";
    public string Message { get; set; } = "";
}

public sealed class RunErrorModel
{
    public int? Line { get; set; }
    public int? Column { get; set; }
    public string Message { get; set; } = "";
}
