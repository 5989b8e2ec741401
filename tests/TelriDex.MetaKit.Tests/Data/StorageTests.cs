/*
 * Storage-layer tests on temporary folders, with no server. They cover AmiDataStore's merging,
 * appending, last-bar update and deletion, and DataExplorer's range reads and per-folder health.
 * They also cover CustomIndexService's validation, persistence and index calculation. Bars come
 * from DataTestKit.Bar, where close carries the checked value and OpenInt serves as the index
 * weight. Each test makes its own folder, so the shared AmiDataStore field is the only state tests
 * have in common.
 */
using Microsoft.Extensions.Logging.Abstractions;
using TelriDex.MetaKit.Contracts;
using TelriDex.MetaKit.Contracts.Storage;
using TelriDex.MetaKit.Data.Engine;
using TelriDex.MetaKit.Data.Explorer;
using TelriDex.MetaKit.Data.Indices;
using TelriDex.MetaKit.Data.Storage;
using static TelriDex.MetaKit.Tests.Data.DataTestKit;

namespace TelriDex.MetaKit.Tests.Data;

public sealed class StorageTests
{
    private static readonly SymbolItem Aaa = new() { Symbol = "AAA", Type = "stock" };
    private readonly AmiDataStore _ami = new(NullLogger<AmiDataStore>.Instance);

    /// <summary>
    /// Reads up to 1000 bars of a stock symbol and keeps date, time and close, the fields the
    /// assertions compare.
    /// </summary>
    private List<(int, int, float)> Read(string dir, DataKind kind, string symbol = "AAA") =>
        _ami.Read(dir, symbol, "stock", kind, 1000).Select(q => (q.Date, q.Time, q.Close)).ToList();

    [Fact]
    public void Dat_files_merge_overwrites_append_update_the_last_bar_and_delete()
    {
        var dir = TempDir();
        _ami.Write(dir, Aaa, DataKind.EOD, [Bar(20240102, 1), Bar(20240104, 1), Bar(20240105, 1)], overwrite: true);
        // Overwrite merge trace: 0104=2 replaces the earlier 0104=1 and 0103 fills the gap. The
        // result comes back sorted by date, though this input is not.
        _ami.Write(dir, Aaa, DataKind.EOD, [Bar(20240104, 2), Bar(20240103, 2)], overwrite: true);
        Assert.Equal([(20240102, 0, 1f), (20240103, 0, 2f), (20240104, 0, 2f), (20240105, 0, 1f)], Read(dir, DataKind.EOD));

        // UpdateLast on the current last date 0105 replaces that bar with close 3. On the later
        // date 0108 it adds a bar, as the next assert shows.
        _ami.UpdateLast(dir, Aaa, DataKind.EOD, Bar(20240105, 3));
        _ami.UpdateLast(dir, Aaa, DataKind.EOD, Bar(20240108, 4));
        Assert.Equal([(20240105, 0, 3f), (20240108, 0, 4f)], Read(dir, DataKind.EOD)[^2..]);
        Assert.Equal(20240108, _ami.ReadLast(dir, "AAA", "stock", DataKind.EOD)!.Date);

        _ami.Write(dir, Aaa, DataKind.Tick, [Bar(20240102, 1, 90000)]);
        // Without overwrite, the bar at 90000 is kept beside the earlier one with the same time,
        // giving three ticks.
        _ami.Write(dir, Aaa, DataKind.Tick, [Bar(20240102, 2, 90000), Bar(20240102, 3, 90010)], overwrite: false);
        Assert.Equal(3, Read(dir, DataKind.Tick).Count);

        // After DeleteAll the series reads empty, and an append write then starts a fresh one.
        _ami.DeleteAll(dir, Aaa, DataKind.EOD);
        Assert.Empty(Read(dir, DataKind.EOD));
        _ami.Write(dir, Aaa, DataKind.EOD, [Bar(20240110, 9)], append: true);
        Assert.Equal([(20240110, 0, 9f)], Read(dir, DataKind.EOD));
    }

    [Fact]
    public void Explorer_reads_bars_in_a_range_and_the_health_of_each_folder()
    {
        var dir = TempDir();
        var catalog = new SymbolCatalog(NullLogger<SymbolCatalog>.Instance);
        // The catalog holds AAA and BBB under one stock type with EOD and intraday data; only EOD
        // files are written.
        catalog.ApplyServer([Aaa, new SymbolItem { Symbol = "BBB", Type = "stock" }],
            [new SymbolType { Type = "stock", Priority = 1, HasEOD = true, HasIntraday = true }]);
        _ami.Write(dir, Aaa, DataKind.EOD, [Bar(20240102, 1), Bar(20240103, 2), Bar(20240104, 3), Bar(20240105, 4)], overwrite: true);
        _ami.Write(dir, new SymbolItem { Symbol = "BBB", Type = "stock" }, DataKind.EOD, [Bar(20240103, 1)], overwrite: true);
        var explorer = new DataExplorer(catalog, _ami);

        // Both range ends are inclusive: 0103 to 0104 returns exactly those two bars.
        var bars = explorer.GetBars(dir, "AAA", "stock", DataKind.EOD, 20240103, 20240104, null);
        Assert.Equal([20240103, 20240104], bars.Date);
        Assert.Equal([2f, 3f], bars.Close);
        // With no range and a count of 2, the last two bars are returned.
        Assert.Equal([20240104, 20240105], explorer.GetBars(dir, "AAA", "stock", DataKind.EOD, null, null, 2).Date);

        // The predicate decides which types are enabled; custom is refused, so its row reports
        // Enabled false.
        var health = explorer.GetHealth(dir, t => t != "custom");
        var eod = health.Single(r => r.Type == "stock" && r.Kind == DataKind.EOD);
        // Two EOD files. The latest date is AAA's 0105, and BBB, which ends at 0103, is counted as
        // one file behind.
        Assert.Equal((2, 20240105, 1), (eod.Files, eod.LatestDate, eod.Behind));
        Assert.Equal(0, health.Single(r => r.Type == "stock" && r.Kind == DataKind.Minute).Files);
        Assert.False(health.Single(r => r.Type == "custom").Enabled);
    }

    [Fact]
    public async Task Custom_indices_validate_save_delete_and_calculate_from_component_files()
    {
        var dir = TempDir();
        var indices = new CustomIndexService(_ami, new MetaStockSink(NullLogger<MetaStockSink>.Instance), NullLogger<CustomIndexService>.Instance);
        indices.Load(dir);
        var stocks = new HashSet<string> { "AAA", "BBB" };
        // Invalid cases in order: a symbol of only a caret and spaces, a symbol with an inner
        // space, a blank component, and a component outside the known stock set.
        void Invalid(CustomIndex input) => Assert.Throws<CustomIndexValidationException>(() => indices.Save(input, stocks));
        Invalid(new CustomIndex { Symbol = " ^ ", SymbolsInIndex = ["AAA"] });
        Invalid(new CustomIndex { Symbol = "A B", SymbolsInIndex = ["AAA"] });
        Invalid(new CustomIndex { Symbol = "X", SymbolsInIndex = [" "] });
        Invalid(new CustomIndex { Symbol = "X", SymbolsInIndex = ["CCC"] });

        // Saving normalizes the input. The symbol is uppercased and gets a ^ prefix, and the name
        // falls back to the symbol. Components are uppercased with duplicates removed, so aaa and
        // AAA become one AAA.
        var saved = indices.Save(new CustomIndex { ID = "", Symbol = "two", SymbolsInIndex = ["aaa", "BBB", "AAA"] }, stocks);
        Assert.Equal(("^TWO", "^TWO"), (saved.Symbol, saved.Name));
        Assert.Equal(["AAA", "BBB"], saved.SymbolsInIndex);
        // A second index with an existing symbol is rejected.
        Invalid(new CustomIndex { ID = "", Symbol = "^TWO", SymbolsInIndex = ["AAA"] });
        var other = indices.Save(new CustomIndex { ID = "", Symbol = "GONE", SymbolsInIndex = ["AAA"] }, stocks);
        indices.Delete(other.ID);
        // A fresh service loading the same folder sees only ^TWO, which shows that both the save
        // and the delete reached dir.
        var reloaded = new CustomIndexService(_ami, new MetaStockSink(NullLogger<MetaStockSink>.Instance), NullLogger<CustomIndexService>.Instance);
        reloaded.Load(dir);
        Assert.Equal(["^TWO"], reloaded.List().Select(i => i.Symbol));

        // Weighted by OpenInt: AAA 10 → 20 (weight 1), BBB 30 → 30 (weight 2): 70 → 80 points of cap.
        _ami.Write(dir, new SymbolItem { Symbol = "AAA", Type = "stock" }, DataKind.EOD, [Bar(20231229, 5, 0, 1), Bar(20240102, 10, 0, 1), Bar(20240103, 20, 0, 1)], overwrite: true);
        _ami.Write(dir, new SymbolItem { Symbol = "BBB", Type = "stock" }, DataKind.EOD, [Bar(20240102, 30, 0, 2), Bar(20240103, 30, 0, 2)], overwrite: true);
        var reports = new List<IndexProgressView>();
        // Base value 700 on base date 20240101. The first date after it, 0102, has cap 10×1 + 30×2
        // = 70, which maps to 700. 0103 has 20×1 + 30×2 = 80, giving 700 × 80 / 70 = 800. AAA's
        // 20231229 bar comes before the base date and does not appear.
        await reloaded.CalculateAsync(700, 20240101, new SymbolType { Type = "stock" }, false, new SyncProgress(reports.Add));
        var index = _ami.Read(dir, "^TWO", "custom", DataKind.EOD, 100);
        Assert.Equal([20240102, 20240103], index.Select(q => q.Date));
        Assert.Equal(700f, index[0].Close, 0.01f);
        Assert.Equal(800f, index[1].Close, 0.01f);
        Assert.NotEmpty(reports);

        // History that starts before the base date: the base value stands at the base date.
        var early = CustomIndexCalculator.CalculateIndex(new() { [20231229] = [Bar(20231229, 5, 0, 1)], [20240102] = [Bar(20240102, 10, 0, 1)] }, 700, 20240101, saved);
        Assert.Equal(700f, early[20240102].Close, 0.01f);
    }

    /// <summary>
    /// Reports synchronously on the caller's thread, unlike Progress&lt;T&gt;, which posts to a
    /// context or the thread pool. That way the list is complete when CalculateAsync returns.
    /// </summary>
    private sealed class SyncProgress(Action<IndexProgressView> report) : IProgress<IndexProgressView>
    {
        public void Report(IndexProgressView value) => report(value);
    }
}
