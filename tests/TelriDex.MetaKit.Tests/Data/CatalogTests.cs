/*
 * Checks SymbolCatalog search, type counts, saving and loading its cache, and reading an older
 * folder of .dat files. One catalog is fed a server list and a custom index, searched, persisted
 * to a temp folder and reloaded into fresh catalogs.
 */
using Microsoft.Extensions.Logging.Abstractions;
using TelriDex.MetaKit.Contracts;
using TelriDex.MetaKit.Data.Engine;

namespace TelriDex.MetaKit.Tests.Data;

public sealed class CatalogTests
{
    private static SymbolItem Item(string symbol, string name, string type = "stock") => new() { Symbol = symbol, Name = name, Type = type };

    [Fact]
    public void Search_folds_Vietnamese_ranks_matches_and_the_cache_loads_back()
    {
        var catalog = new SymbolCatalog(NullLogger<SymbolCatalog>.Instance);
        catalog.ApplyServer(
            [Item("HPG", "Tập đoàn Hòa Phát"), Item("PHG", "Hà Giang"), Item("HP", "Hóa chất"), Item("VNHPG", "Chỉ số HPG", "index"),
             Item("ACB", "Ngân hàng Á Châu")],
            [new SymbolType { Type = "stock", HasEOD = true }, new SymbolType { Type = "index", HasEOD = true }]);
        // Custom indices arrive apart from the server list and are filed under the custom type.
        catalog.SetCustomIndices([new CustomIndex { Symbol = "^BANK", Name = "Ngân hàng", SymbolsInIndex = ["ACB"] }]);
        Assert.True(catalog.IsReady);

        // Exact symbol first, then a symbol starting with hp, then one containing it; PHG stays
        // out because the letters must be adjacent.
        Assert.Equal(["HP", "HPG", "VNHPG"], catalog.Search("hp", null, 10).Select(s => s.Symbol));
        // Uppercase unaccented text finds Hòa Phát, so case and diacritics are folded on both
        // sides of the comparison.
        Assert.Equal(["HPG"], catalog.Search("HOA PHAT", null, 10).Select(s => s.Symbol));
        // Sorted before comparing because both names match and this test does not fix their
        // relative rank.
        Assert.Equal(["ACB", "^BANK"], catalog.Search("ngân hang", null, 10).Select(s => s.Symbol).Order(StringComparer.Ordinal));
        // The type filter drops HPG and keeps only the index entry.
        Assert.Equal(["VNHPG"], catalog.Search("hpg", "index", 10).Select(s => s.Symbol));
        // Four stocks (HPG, PHG, HP, ACB), one index and the one custom index.
        Assert.Equal(new Dictionary<string, int> { ["stock"] = 4, ["index"] = 1, ["custom"] = 1 }, catalog.CountByType());
        Assert.Equal("custom", catalog.GetSymbol("^BANK", "custom")!.Type);
        Assert.Contains(catalog.Types, t => t.Type == "custom");

        var dir = DataTestKit.TempDir();
        catalog.ApplyServerInfo([new SymbolInfo { Symbol = "HPG", Type = "stock", FullName = "Hòa Phát" }]);
        catalog.Persist(dir, symbolInfoUpdated: true);
        var loaded = new SymbolCatalog(NullLogger<SymbolCatalog>.Instance);
        loaded.LoadCache(dir);
        Assert.True(loaded.HasAny);
        Assert.False(loaded.IsReady); // a cache is not the server's list
        Assert.Equal("Tập đoàn Hòa Phát", loaded.GetSymbol("HPG", "stock")!.Name);
        Assert.Equal("Hòa Phát", loaded.GetInfo("HPG", "stock")!.FullName);
        // Three types come back: the two from the server plus the custom type added by
        // SetCustomIndices.
        Assert.Equal(3, loaded.Types.Count);

        // MetaKit 5 left its list in .dat files (BinaryFormatter graphs).
        var legacy = Path.Combine(DataTestKit.TempDir(), "Extra");
        Directory.CreateDirectory(legacy);
        File.WriteAllBytes(Path.Combine(legacy, "symbols.dat"), Convert.FromBase64String(Core.LegacyFormatsTests.Symbols));
        File.WriteAllBytes(Path.Combine(legacy, "types.dat"), Convert.FromBase64String(Core.LegacyFormatsTests.SymbolTypes));
        var old = new SymbolCatalog(NullLogger<SymbolCatalog>.Instance);
        // LoadCache is given the parent of Extra, so it looks inside Extra and reads the .dat
        // files, which are all that folder holds.
        old.LoadCache(Path.GetDirectoryName(legacy)!);
        Assert.Equal("FPT Corp", old.GetSymbol("FPT", "stock")!.Name);
        Assert.Equal(["stock", "index"], old.Types.Select(t => t.Type));
    }
}
