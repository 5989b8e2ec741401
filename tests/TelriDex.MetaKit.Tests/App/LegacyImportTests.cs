using Microsoft.Extensions.Logging.Abstractions;
using TelriDex.MetaKit.App.Services;
using TelriDex.MetaKit.Contracts;
using TelriDex.MetaKit.Contracts.Integration;
using TelriDex.MetaKit.Contracts.Storage;
using TelriDex.MetaKit.Core.Common;
using TelriDex.MetaKit.Core.Integration;
using TelriDex.MetaKit.Core.Legacy;
using TelriDex.MetaKit.Core.Settings;
using TelriDex.MetaKit.Data.Indices;
using TelriDex.MetaKit.Data.Storage;
using TelriDex.MetaKit.Tests.Core;
using TelriDex.MetaKit.Tests.Data;

namespace TelriDex.MetaKit.Tests.App;

/// <summary>legacy.import: MetaKit 6 adopts MetaKit 5's data folder, or keeps its own, and takes in MetaKit 5's custom indices.</summary>
public sealed class LegacyImportTests
{
    [Fact]
    public void Indices_that_arrive_with_MetaKit_5s_folder_are_counted_and_announced()
    {
        var (legacyDir, settings, indices, import) = Setup(null);
        var announced = 0;
        indices.Changed += () => announced++;   // AppHost: the symbol catalog and the page (indices.changed) learn of them

        var result = import.Import();

        Assert.Equal(legacyDir, settings.Current.DataDir);
        Assert.Equal("^BANK", Assert.Single(indices.List()).Symbol);
        Assert.Equal((1, "Đã chuyển thiết lập và 1 chỉ số tự tạo từ MetaKit 5."), (result.IndicesImported, result.Message));
        Assert.Equal(1, announced);
    }

    [Fact]
    public void MetaKit_6s_own_indices_are_not_counted_as_imported()
    {
        var (_, settings, indices, import) = Setup("VNBANK");

        var result = import.Import();   // not signed in: the engine has not loaded the folder yet

        Assert.Equal(["^BANK", "^VNBANK"], indices.List().Select(i => i.Symbol).Order());
        Assert.Equal((1, "Đã chuyển thiết lập và 1 chỉ số tự tạo từ MetaKit 5."), (result.IndicesImported, result.Message));
    }

    /// <summary>MetaKit 5 (registry DataDir, Extra/userIndices.dat with ^BANK); with <paramref name="ownIndex"/>,
    /// MetaKit 6 already has its own data folder, whose userIndices.json holds that index.</summary>
    private static (string LegacyDir, SettingsStore Settings, CustomIndexService Indices, LegacyImport Import)
        Setup(string? ownIndex)
    {
        var root = DataTestKit.TempDir();
        var legacyDir = Path.Combine(root, "metakit5");
        Directory.CreateDirectory(Path.Combine(legacyDir, "Extra"));
        File.WriteAllBytes(DataPaths.Extra(legacyDir, DataPaths.UserIndicesLegacy), Convert.FromBase64String(LegacyFormatsTests.UserIndices));
        var registry = new RegistryStore { Values = new() { [MetaKitRegistry.DataDir] = legacyDir } };
        var paths = new AppPaths(Path.Combine(root, "app"));
        var settings = new SettingsStore(paths, NullLogger<SettingsStore>.Instance);
        if (ownIndex is not null)
        {
            var dataDir = Path.Combine(root, "metakit6");
            var own = NewIndices();
            own.Load(dataDir);
            own.Save(new CustomIndex { Symbol = ownIndex, SymbolsInIndex = ["VCB"] }, new HashSet<string>());
            settings.Update(s => s.DataDir = dataDir);
        }
        var indices = NewIndices();
        return (legacyDir, settings, indices, new LegacyImport(new MetaKit5(registry, NullLogger<MetaKit5>.Instance), registry,
            settings, indices, paths, NullLogger.Instance));
    }

    private static CustomIndexService NewIndices() => new(new AmiDataStore(NullLogger<AmiDataStore>.Instance),
        new MetaStockSink(NullLogger<MetaStockSink>.Instance), NullLogger<CustomIndexService>.Instance);
}
