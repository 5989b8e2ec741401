// Stand-in for TelriDex.MetaKit.MetaStockBridge.exe, the MetaStock/MetaLib writer (another program, not in this
// source). It answers the JSON-lines protocol of Contracts/Integration/MetaStockBridge.cs on the named pipe it is
// given and keeps the records in plain files under the base directory: <base>/<type>/<EOD|Intraday>/<symbol>.csv.
using System.Diagnostics;
using System.Globalization;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using TelriDex.MetaKit.Contracts;
using TelriDex.MetaKit.Contracts.Integration;
using TelriDex.MetaKit.Core.Common;
using TelriDex.MetaKit.Data.Indices;

namespace TelriDex.Stubs.MetaStock;

public static class Program
{
    public static async Task Main(string[] args)
    {
        string Arg(string name) => args[Array.IndexOf(args, name) + 1];
        // Exits with its parent.
        _ = Process.GetProcessById(int.Parse(Arg("--parent"))).WaitForExitAsync().ContinueWith(_ => Environment.Exit(0));

        await using var pipe = new NamedPipeServerStream(Arg("--pipe"), PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        await pipe.WaitForConnectionAsync();
        var utf8 = new UTF8Encoding(false);
        using var reader = new StreamReader(pipe, utf8);
        var writer = new StreamWriter(pipe, utf8) { AutoFlush = true, NewLine = "\n" };
        var store = new Store();
        while (await reader.ReadLineAsync() is { } line)
        {
            var request = JsonSerializer.Deserialize<MetaStockRequest>(line, JsonDefaults.Pascal)!;
            if (request.Op == MetaStockBridge.OpShutdown) return;
            var response = new MetaStockResponse { Id = request.Id, Ok = true };
            try { store.Handle(request); }
            catch (Exception ex) { response.Ok = false; response.Error = ex.Message; }
            await writer.WriteLineAsync(JsonSerializer.Serialize(response, JsonDefaults.Pascal));
        }
    }
}

/// <summary>One CSV file per symbol and kind: Date,Time,Open,High,Low,Close,Volume,OpenInt.</summary>
public sealed class Store
{
    private const string Header = "Date,Time,Open,High,Low,Close,Volume,OpenInt";
    private string? _base;

    public void Handle(MetaStockRequest r)
    {
        switch (r.Op)
        {
            case MetaStockBridge.OpHello: break;
            case MetaStockBridge.OpSetBaseDirectory: _base = Directory.CreateDirectory(r.BaseDirectory).FullName; break;
            case MetaStockBridge.OpWriteEod: Merge(FileOf(r, "EOD"), r.Quotes, r.Sort); break;
            case MetaStockBridge.OpUpdateLastEod: Merge(FileOf(r, "EOD"), [r.Quote], true); break;
            case MetaStockBridge.OpWriteIntraday: Merge(FileOf(r, "Intraday"), r.Quotes, r.Sort); break;
            case MetaStockBridge.OpAppendIntraday: Save(FileOf(r, "Intraday"), Read(FileOf(r, "Intraday")).Concat(r.Quotes)); break;
            case MetaStockBridge.OpCalculateIndexes:
                foreach (var index in r.Indexes)
                {
                    // The EOD bars of the components from the base date on, as CustomIndexService gathers them for AmiBroker.
                    var byDate = index.SymbolsInIndex
                        .SelectMany(s => Read(FileOf(r.SymbolType.Type, "EOD", s)).Select(q => { q.Symbol = s; return q; }))
                        .Where(q => q.Date >= r.BaseDate && q.Open != 0 && q.High != 0 && q.Low != 0 && q.Close != 0)
                        .GroupBy(q => q.Date).ToDictionary(g => g.Key, g => g.ToList());
                    var values = CustomIndexCalculator.CalculateIndex(byDate, r.BaseValue, r.BaseDate, index);
                    Save(FileOf(SymbolType.Custom, "EOD", index.Symbol), values.Values.OrderBy(Key));
                }
                break;
            default: throw new NotSupportedException("Unknown op: " + r.Op);
        }
    }

    private string FileOf(MetaStockRequest r, string kind) => FileOf(r.SymbolType.Type, kind, r.Symbol.Symbol);

    private string FileOf(string type, string kind, string symbol)
        => Path.Combine(_base ?? throw new InvalidOperationException("No base directory set"), type, kind, symbol + ".csv");

    private static long Key(Quote q) => (long)q.Date * 1_000_000 + q.Time;

    /// <summary>New bars replace the stored ones of the same date and time.</summary>
    private static void Merge(string file, List<Quote> quotes, bool sort)
    {
        var keys = quotes.Select(Key).ToHashSet();
        var merged = Read(file).Where(q => !keys.Contains(Key(q))).Concat(quotes);
        Save(file, sort ? merged.OrderBy(Key) : merged);
    }

    private static List<Quote> Read(string file) => !File.Exists(file) ? [] : File.ReadLines(file).Skip(1).Select(line =>
    {
        var v = line.Split(',');
        float P(int i) => float.Parse(v[i], CultureInfo.InvariantCulture);
        return new Quote { Date = int.Parse(v[0]), Time = int.Parse(v[1]), Open = P(2), High = P(3), Low = P(4), Close = P(5), Volume = P(6), OpenInt = P(7) };
    }).ToList();

    private static void Save(string file, IEnumerable<Quote> quotes)
    {
        var lines = quotes.Select(q => string.Join(",", q.Date, q.Time, F(q.Open), F(q.High), F(q.Low), F(q.Close), F(q.Volume), F(q.OpenInt))).ToList();
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllLines(file, lines.Prepend(Header));
    }

    private static string F(float v) => v.ToString(CultureInfo.InvariantCulture);
}
