using Microsoft.Extensions.Logging.Abstractions;
using TelriDex.MetaKit.App.Services;
using TelriDex.MetaKit.Contracts;
using TelriDex.MetaKit.Contracts.Storage;
using TelriDex.MetaKit.Data.Engine;
using TelriDex.MetaKit.Data.Explorer;
using TelriDex.MetaKit.Data.Storage;

namespace TelriDex.MetaKit.Tests.App;

/// <summary>data.watchBars → data.bars when the engine writes a watched series.</summary>
public sealed class BarsWatcherTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("mk-bars-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public async Task PushesFreshBarsOnlyForWatchedSeries()
    {
        var ami = new AmiDataStore(NullLogger<AmiDataStore>.Instance);
        var explorer = new DataExplorer(new SymbolCatalog(NullLogger<SymbolCatalog>.Instance), ami);
        var pushed = new List<(string Topic, BarsView Bars)>();
        var got = new TaskCompletionSource();
        using var watcher = new BarsWatcher(explorer, () => _dir, (topic, payload) =>
        {
            lock (pushed) pushed.Add((topic, (BarsView)payload!));
            got.TrySetResult();
        });
        watcher.SetWatched([new WatchedBars { Symbol = "fpt", Type = "stock", Kind = "EOD" }, new WatchedBars { Symbol = "^MINE", Type = "custom" }]);

        var fpt = new SymbolItem { Symbol = "FPT", Type = "stock" };
        ami.Write(_dir, fpt, DataKind.EOD, [new Quote { Date = 20250102, Close = 10 }, new Quote { Date = 20250103, Close = 11 }], overwrite: true);
        watcher.OnSymbolWritten("stock", DataKind.Minute, "FPT");   // other series
        watcher.OnSymbolWritten("stock", DataKind.EOD, "VNM");      // other symbol
        watcher.OnSymbolWritten("stock", DataKind.EOD, "FPT");
        watcher.OnSymbolWritten("stock", DataKind.EOD, "FPT");      // coalesced with the one before
        await got.Task.WaitAsync(TimeSpan.FromSeconds(5));
        await Task.Delay(700);

        var (topic, bars) = Assert.Single(pushed);
        Assert.Equal(("data.bars", "FPT", DataKind.EOD), (topic, bars.Symbol, bars.Kind));
        Assert.Equal([10f, 11f], bars.Close);

        got = new TaskCompletionSource();
        watcher.MarkType("custom");
        await got.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal("^MINE", pushed[^1].Bars.Symbol);
        Assert.Empty(pushed[^1].Bars.Close);
    }
}
