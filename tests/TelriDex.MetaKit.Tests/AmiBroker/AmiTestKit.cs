/*
 * Builds the AmiBroker-side services over one temp root: app folder, data folder and an AmiBroker
 * folder holding a minimal 64-bit Broker.exe. The symbol catalog is seeded so data, search and run
 * services have symbols to resolve. Settings point the data folder and the preferred AmiBroker
 * path at the temp folders before the runner and locator are built, so both see them.
 */
using Microsoft.Extensions.Logging.Abstractions;
using TelriDex.MetaKit.AmiBroker;
using TelriDex.MetaKit.AmiBroker.Runs;
using TelriDex.MetaKit.Contracts;
using TelriDex.MetaKit.Core.Common;
using TelriDex.MetaKit.Core.Settings;
using TelriDex.MetaKit.Data.Engine;
using TelriDex.MetaKit.Data.Explorer;
using TelriDex.MetaKit.Data.Storage;
using TelriDex.MetaKit.Tests.Core;

namespace TelriDex.MetaKit.Tests.AmiBroker;

/// <summary>The AmiBroker services joined as the app joins them, over a temp app folder, data folder and AmiBroker folder.</summary>
sealed class AmiHost
{
    public string Root { get; } = CoreTestKit.TempDir();
    public string AmiDir => Path.Combine(Root, "AmiBroker");
    public string DataDir => Path.Combine(Root, "data");
    public AppPaths Paths { get; }
    public SettingsStore Settings { get; }
    public SymbolCatalog Catalog { get; } = new(NullLogger<SymbolCatalog>.Instance);
    public AmiDataStore Ami { get; } = new(NullLogger<AmiDataStore>.Instance);
    public AmiBrokerSession Session { get; } = new(NullLogger<AmiBrokerSession>.Instance);
    public AnalysisRunner Runner { get; }
    public AmiBrokerLocator Locator { get; }

    public AmiHost()
    {
        Paths = new AppPaths(Path.Combine(Root, "app"));
        Settings = new SettingsStore(Paths, NullLogger<SettingsStore>.Instance);
        // Must run before Runner and Locator are built, so they read the temp folders.
        Settings.Update(s => { s.DataDir = DataDir; s.Amibroker.PreferredPath = AmiDir; });
        Catalog.ApplyServer(
        [
            new SymbolItem { Symbol = "FPT", Type = "stock", Exchange = "HSX", ICBIndustry = "9530", Name = "FPT Corp" },
            new SymbolItem { Symbol = "SHS", Type = "stock", Exchange = "HNX", ICBIndustry = "8777", Name = "Chứng khoán SHS" },
            new SymbolItem { Symbol = "9500", Type = "industry", Name = "Công nghệ" },
        ], [new SymbolType { Type = "stock", Name = "Cổ phiếu", HasEOD = true }, new SymbolType { Type = "industry", Name = "Ngành", HasEOD = true }]);
        Runner = new AnalysisRunner(Session, Catalog, Ami, Settings, Paths, NullLogger<AnalysisRunner>.Instance);
        // No search folders, so only the preferred path is found.
        Locator = new AmiBrokerLocator(Settings) { SearchDirs = [] };
        WriteBroker(AmiDir, 64);
    }

    /// <summary>
    /// Each call builds a new RunService over the same paths and settings, so runs written by one
    /// are listed by another.
    /// </summary>
    public RunService NewRunService() =>
        new(Runner, new DataExplorer(Catalog, Ami), Settings, Paths, NullLogger<RunService>.Instance);

    /// <summary>A Broker.exe with just the PE header that tells its bitness.</summary>
    public static void WriteBroker(string dir, int bitness)
    {
        // Writes a 512-byte file holding only the PE headers needed to read the bitness.
        Directory.CreateDirectory(dir);
        var pe = new byte[512];
        pe[0] = (byte)'M'; pe[1] = (byte)'Z';
        // At offset 0x3C the DOS header stores where the PE header starts, here 0x80.
        BitConverter.GetBytes(0x80).CopyTo(pe, 0x3C);
        "PE\0\0"u8.ToArray().CopyTo(pe, 0x80);
        // The machine field right after the "PE\0\0" signature: 0x8664 (x64) for 64, else 0x14C
        // (x86).
        BitConverter.GetBytes((ushort)(bitness == 64 ? 0x8664 : 0x14C)).CopyTo(pe, 0x84);
        File.WriteAllBytes(Path.Combine(dir, "Broker.exe"), pe);
    }
}
