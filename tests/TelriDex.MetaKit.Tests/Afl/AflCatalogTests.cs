/*
 * Reads the AflCatalog file that ships with the app and checks the fields a catalog consumer
 * reads. These are function signatures, parameters with defaults, plugin flags, variable aliases
 * and constants.
 */
using TelriDex.MetaKit.Afl.Catalog;

namespace TelriDex.MetaKit.Tests.Afl;

public class AflCatalogTests
{
    [Fact]
    public void Shipped_catalog_gives_what_the_afl_catalog_bridge_method_reads()
    {
        var file = new AflCatalog().File;

        var rsi = Assert.Single(file.Functions, f => f.Name == "RSI");
        Assert.Equal(("RSI(periods = 14)", "array", "Indicators", false), (rsi.Signature, rsi.Returns, rsi.Category, rsi.Plugin));
        var p = Assert.Single(rsi.Params);
        Assert.Equal(("periods", "number", true, "14"), (p.Name, p.Type, p.Optional, p.Default));
        Assert.False(string.IsNullOrEmpty(rsi.Summary));
        Assert.NotNull(file.Functions.Single(f => f.Name == "Param").Example);
        Assert.True(file.Functions.Single(f => f.Name == "FA_MCDX").Plugin);

        var close = Assert.Single(file.Variables, v => v.Name == "Close");
        Assert.Equal(["C"], close.Aliases);
        Assert.Equal("array", close.Type);
        Assert.Contains("colorRed", file.Constants.Select(c => c.Name));
        // The file itself lists no keywords; they come from the static BuiltinKeywords set
        // instead.
        Assert.Empty(file.Keywords);
        Assert.Contains("procedure", AflCatalog.BuiltinKeywords);
    }
}
