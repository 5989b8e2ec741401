/*
 * Integration tests for the engine's MetaStock output, which is written by a separate bridge
 * process. One test compares what the bridge stores with the engine's .dat files, then checks the
 * bridge as the engine stops and the UpdateMetaStock option is switched. It also checks the status
 * after the process is killed. The other test checks that the engine keeps running when the bridge
 * folder is missing. Both share one stub server through the class fixture and poll engine status
 * with EngineHost.Until.
 */
using System.Diagnostics;
using System.Globalization;
using TelriDex.MetaKit.Contracts;
using TelriDex.MetaKit.Contracts.Storage;
using TelriDex.MetaKit.Data.Indices;
using TelriDex.MetaKit.Data.Storage;

namespace TelriDex.MetaKit.Tests.Data;

/// <summary>MetaStockSink names its pipe after the Windows SID (WindowsIdentity), which throws elsewhere.</summary>
public sealed class WindowsFactAttribute : FactAttribute
{
    /// <summary>
    /// Skip is set in the constructor, so on other systems the test is reported as skipped instead
    /// of failing when the pipe name is built.
    /// </summary>
    public WindowsFactAttribute() { if (!OperatingSystem.IsWindows()) Skip = "The MetaStock pipe is named after the Windows user SID"; }
}

/// <summary>The engine's MetaStock output through the bridge (stubs/MetaStockBridge, in metastock/ of the test output).</summary>
public sealed class MetaStockTests(StubServerFixture server) : IClassFixture<StubServerFixture>
{
    [WindowsFact]
    public async Task Eod_ticks_and_indexes_reach_the_bridge_which_stops_with_the_engine_or_the_option_and_dies_into_error()
    {
        var root = DataTestKit.TempDir();
        // The option is on from the first settings write, so the engine starts the bridge as part
        // of StartAsync.
        await using var host = EngineHost.Create(root, server.Endpoints, await server.LoggedInAuthAsync(Path.Combine(root, "auth")), s => s.UpdateMetaStock = true);
        await host.Engine.StartAsync();
        await host.WaitSyncedAsync(); // the first download waits for the bridge
        var tick = host.Dat(DataKind.Tick, "stock", "FPT");
        // Counts the FPT ticks already written, then waits for at least two more, so realtime
        // ticks and not only downloaded ones are on disk.
        var ticks = AmiDatReader.TryReadQuotes(tick, 100_000).Count;
        await EngineHost.Until(() => AmiDatReader.TryReadQuotes(tick, 100_000).Count > ticks + 1, "realtime ticks", 40);
        // Disconnecting ends the realtime feed, so the second wait can reach a point where nothing
        // more is written.
        await host.Realtime.DisconnectAsync();
        await host.WaitSyncedAsync();

        // A custom index of ACB and FPT, saved as ^IDX and calculated with base value 1000 and
        // base date 0 for MetaStock, gives a custom-type file to compare.
        host.Indices.Save(new CustomIndex { Symbol = "IDX", SymbolsInIndex = ["ACB", "FPT"] }, new HashSet<string>());
        var stock = host.Catalog.MainTypes.First(t => t.Type == "stock");
        await host.Indices.CalculateAsync(1000, 0, stock, metaStock: true, new Progress<IndexProgressView>());
        await host.Engine.StopAsync();
        // Bridges matches processes by name across the whole machine, so this waits until no such
        // process is left at all.
        await EngineHost.Until(() => Bridges().Length == 0, "the bridge to exit with the engine");

        // At rest: EOD as written and updated by realtime, the ticks appended, the index from the same bars; minute bars (ticks' times) would differ.
        var ms = DataPaths.MetaStockDir(host.DataDir);
        Assert.Equal(Rows(host.Dat(DataKind.EOD, "stock", "ACB")), Stored(ms, "stock", "EOD", "ACB"));
        Assert.Equal(Rows(host.Dat(DataKind.EOD, "custom", "^IDX")), Stored(ms, "custom", "EOD", "^IDX"));
        var amiTicks = Rows(tick);
        var stored = Stored(ms, "stock", "Intraday", "FPT");
        // Ticks are checked loosely: every .dat row must appear among the stored rows, and the
        // last rows must be equal.
        Assert.Subset(amiTicks.ToHashSet(), stored.ToHashSet());
        Assert.Equal(amiTicks[^1], stored[^1]);

        // The option off stops the bridge; on again starts it; a bridge that dies leaves the error with its message.
        await host.Engine.StartAsync();
        // Waits for the restarted bridge to report ready before the option is changed.
        await BridgeState(host, "ready");
        var on = host.Settings.Current;
        var off = host.Settings.Update(s => s.UpdateMetaStock = false);
        await host.Engine.ApplySettingsAsync(on, off);
        Assert.Empty(Bridges());
        Assert.Equal("off", host.Engine.GetStatus().MetaStock.State);
        // Removing the output folder before switching back on lets the row count below show that
        // the whole history was rewritten.
        Directory.Delete(ms, true);
        await host.Engine.ApplySettingsAsync(off, host.Settings.Update(s => s.UpdateMetaStock = true));
        await host.WaitSyncedAsync(); // switched on in a running engine: the reload reaches the bridge whole
        Assert.Equal(Rows(host.Dat(DataKind.EOD, "stock", "ACB")).Count, Stored(ms, "stock", "EOD", "ACB").Count);
        // The process is killed from outside; the status must move to error, and only the message
        // prefix is checked.
        foreach (var bridge in Bridges()) bridge.Kill();
        await BridgeState(host, "error");
        Assert.StartsWith("Mất kết nối cầu nối MetaStock: ", host.Engine.GetStatus().MetaStock.Message);
    }

    [Fact]
    public async Task Without_the_bridge_MetaStock_is_unsupported_and_the_engine_runs_on()
    {
        // Moving away the folder that holds the bridge executable makes the bridge unavailable.
        // The finally block moves it back even when an assertion fails.
        var dir = Path.GetDirectoryName(MetaStockSink.BridgePath)!;
        Directory.Move(dir, dir + ".aside");
        try
        {
            var root = DataTestKit.TempDir();
            await using var host = EngineHost.Create(root, server.Endpoints, await server.LoggedInAuthAsync(Path.Combine(root, "auth")), s => s.UpdateMetaStock = true);
            await host.Engine.StartAsync();
            await BridgeState(host, "unsupported");
            Assert.Equal("running", host.Engine.GetStatus().Engine);
            Assert.NotNull(host.Engine.GetStatus().MetaStock.Message);
            await host.Engine.ApplySettingsAsync(host.Settings.Current, host.Settings.Update(s => s.UpdateMetaStock = false));
            // Turning the option off clears the unsupported message.
            Assert.Null(host.Engine.GetStatus().MetaStock.Message);
        }
        finally
        {
            Directory.Move(dir + ".aside", dir);
        }
    }

    /// <summary>
    /// Status must report Enabled and the wanted state at the same time, polled for up to 30
    /// seconds.
    /// </summary>
    private static Task BridgeState(EngineHost host, string state) =>
        EngineHost.Until(() => host.Engine.GetStatus().MetaStock is { Enabled: true } m && m.State == state, "MetaStock " + state, 30);

    /// <summary>The bridge processes (Linux keeps 15 characters of a process name).</summary>
    private static Process[] Bridges() => Process.GetProcesses().Where(p => p.ProcessName.StartsWith("TelriDex.MetaKi")).ToArray();

    /// <summary>
    /// One comma-joined row per bar, with floats in invariant culture, so rows can be compared as
    /// strings with the stored CSV lines.
    /// </summary>
    private static List<string> Rows(string dat) => AmiDatReader.TryReadQuotes(dat, 100_000).Select(q => string.Join(",",
        q.Date, q.Time, F(q.Open), F(q.High), F(q.Low), F(q.Close), F(q.Volume), F(q.OpenInt))).ToList();

    /// <summary>
    /// Skips the file's first line and keeps the remaining lines as raw text.
    /// </summary>
    private static List<string> Stored(string ms, string type, string kind, string symbol) =>
        File.ReadLines(Path.Combine(ms, type, kind, symbol + ".csv")).Skip(1).ToList();

    private static string F(float v) => v.ToString(CultureInfo.InvariantCulture);
}
