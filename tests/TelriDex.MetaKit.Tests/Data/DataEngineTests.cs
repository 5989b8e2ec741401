/*
 * Runs DataEngine end to end against stub servers held in xUnit class fixtures. EngineHost builds
 * an engine in a temp folder with a logged-in auth; each test starts it, waits for the first sync,
 * then checks the files written, the requests recorded in host.Api, and the reported status.
 * DataEngineTests covers a fresh sync, realtime ticks, adjusted data, a restart that resumes from
 * stored dates, ReloadAll and settings changes, plus the states that keep the engine from running;
 * EngineReloadTests repeats reloads and type toggles against a busier stub to show writing still
 * works afterwards.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using TelriDex.MetaKit.Contracts.Storage;
using TelriDex.MetaKit.Core.Auth;
using TelriDex.MetaKit.Core.Common;
using TelriDex.MetaKit.Core.Integration;
using TelriDex.MetaKit.Data.Engine;

namespace TelriDex.MetaKit.Tests.Data;

/// <summary>
/// The fixture is shared by both tests in this class, so one stub server serves them both.
/// </summary>
public sealed class DataEngineTests(StubServerFixture server) : IClassFixture<StubServerFixture>
{
    [Fact]
    public async Task Start_fills_a_fresh_folder_writes_realtime_and_a_restart_asks_only_for_new_data()
    {
        // AdjustedInterval is static, so it is set before starting to let the adjusted check run
        // within the waits below, and it also applies to every other engine in the process.
        DataEngine.AdjustedInterval = TimeSpan.FromSeconds(1);
        var root = DataTestKit.TempDir();
        var auth = await server.LoggedInAuthAsync(Path.Combine(root, "auth"));
        // The block ends before syncState.json is read, so the host is disposed and the engine has
        // stopped writing first.
        await using (var host = EngineHost.Create(root, server.Endpoints, auth))
        {
            await host.Engine.StartAsync();
            await host.WaitSyncedAsync();

            // Every kind of every enabled type, readable, in date order; industry has no intraday data.
            var eod = AmiDatReader.TryReadQuotes(host.Dat(DataKind.EOD, "stock", "ACB"), 1000);
            // More than 100 daily quotes shows a full history was fetched, and the next line
            // checks they were written in date order.
            Assert.True(eod.Count > 100);
            Assert.Equal(eod.OrderBy(q => q.Date).Select(q => q.Date), eod.Select(q => q.Date));
            Assert.NotEmpty(AmiDatReader.TryReadQuotes(host.Dat(DataKind.EOD, "industry", "8350"), 10));
            Assert.NotEmpty(AmiDatReader.TryReadQuotes(host.Dat(DataKind.Minute, "index", "VN30"), 10));
            Assert.False(Directory.Exists(DataPaths.KindDir(host.DataDir, DataKind.Tick, "industry")));
            foreach (var file in new[] { "symbols.json", "types.json" })
                await EngineHost.Until(() => File.Exists(DataPaths.Extra(host.DataDir, file)), file);

            // Realtime: the hub's tick batches are appended.
            var tick = host.Dat(DataKind.Tick, "stock", "FPT");
            // The count is taken before the hub connects, so the later check sees only ticks
            // appended by realtime updates.
            var ticks = AmiDatReader.TryReadQuotes(tick, 100_000).Count;
            await EngineHost.Until(() => host.Engine.GetStatus().Connection.State == "connected", "hub");
            await EngineHost.Until(() => AmiDatReader.TryReadQuotes(tick, 100_000).Count > ticks, "realtime ticks", 30);
            Assert.NotNull(host.Engine.GetStatus().LastRealtimeAt);

            // Adjusted data: fetched for every kind, then its date is kept in the sync state.
            await EngineHost.Until(() => host.Engine.GetStatus().Adjusted.LastCheckAt is not null && host.Api.Adjusted.Count >= 3, "adjusted");
            await host.Engine.StopAsync();
            Assert.Equal("stopped", host.Engine.GetStatus().Engine);
        }

        using (var state = JsonDocument.Parse(File.ReadAllText(Path.Combine(root, "data", "Extra", "syncState.json"))))
        {
            // Sync keys join kind, type and symbol, as EOD_stock_ACB, while adjusted dates are
            // kept per type.
            Assert.True(state.RootElement.GetProperty("lastUpdated").TryGetProperty("EOD_stock_ACB", out _));
            Assert.True(state.RootElement.GetProperty("lastAdjustedDate").TryGetProperty("stock", out _));
        }

        await using (var again = EngineHost.Create(root, server.Endpoints, auth))
        {
            var before = AmiDatReader.TryReadQuotes(again.Dat(DataKind.EOD, "stock", "ACB"), 1000);
            await again.Engine.StartAsync();
            await again.WaitSyncedAsync();
            // The first EOD stock request after restart starts ACB at its last stored date, so
            // only that day and newer ones are asked for.
            var request = again.Api.Requests.First(r => r.Kind == DataKind.EOD && r.Request.Type == "stock").Request;
            Assert.Equal(before[^1].Date, request.SymbolStartQuotes["ACB"].Date);
            var after = AmiDatReader.TryReadQuotes(again.Dat(DataKind.EOD, "stock", "ACB"), 1000);
            // No date appears twice, so the repeated last day is merged into the file rather than
            // appended again.
            Assert.Equal(after.Select(q => q.Date).Distinct().Count(), after.Count);
            Assert.Equal(before[0].Date, after[0].Date);
            // symbolInfo.json joins the cache once the list is known (on a fresh folder the info may come first).
            await EngineHost.Until(() => File.Exists(DataPaths.Extra(again.DataDir, "symbolInfo.json")), "symbolInfo.json");

            // ReloadAll forgets the sync state: everything is asked for from the start.
            again.Api.Requests.Clear();
            again.Engine.ReloadAll();
            await again.WaitSyncedAsync();
            // Empty SymbolStartQuotes in every request means no symbol resumes from a stored date.
            Assert.All(again.Api.Requests, r => Assert.Empty(r.Request.SymbolStartQuotes));

            // Turning a type off drops it from the download list; turning tick on reloads.
            var current = again.Settings.Current;
            var off = again.Settings.Update(s => s.SymbolTypes["index"] = false);
            // False means no reload: turning index off only moves it to the disabled list.
            Assert.False(await again.Engine.ApplySettingsAsync(current, off));
            Assert.Contains(again.Engine.DisabledTypes(), t => t.Type == "index");
            var noTick = again.Settings.Update(s => s.UpdateTick = false);
            // Turning tick back on returns true, a reload, and the engine is still running
            // afterwards.
            Assert.True(await again.Engine.ApplySettingsAsync(noTick, again.Settings.Update(s => s.UpdateTick = true)));
            Assert.True(again.Engine.IsRunning);
        }
    }

    [Fact]
    public async Task Start_reports_what_is_missing_and_ai_only_mode_writes_nothing()
    {
        var root = DataTestKit.TempDir();
        // An empty RegistryStore leaves the auth service with no saved login.
        var loggedOut = new AuthService(new AppPaths(Path.Combine(root, "auth")), server.Endpoints, new RegistryStore { Values = new() }, NullLogger<AuthService>.Instance);
        await using (var host = EngineHost.Create(Path.Combine(root, "a"), server.Endpoints, loggedOut))
        {
            await host.Engine.StartAsync();
            // StartAsync does not throw without a login; it reports needsLogin and stops there.
            Assert.Equal("needsLogin", host.Engine.GetStatus().Engine);
        }

        var auth = await server.LoggedInAuthAsync(Path.Combine(root, "auth2"));
        // With no data folder the engine waits in needsDataDir, and StopAsync from that state
        // still ends as stopped.
        await using (var host = EngineHost.Create(Path.Combine(root, "b"), server.Endpoints, auth, s => s.DataDir = null))
        {
            await host.Engine.StartAsync();
            Assert.Equal("needsDataDir", host.Engine.GetStatus().Engine);
            await host.Engine.StopAsync();
            Assert.Equal("stopped", host.Engine.GetStatus().Engine);
        }

        await using (var host = EngineHost.Create(Path.Combine(root, "c"), server.Endpoints, auth, s => s.Mode = "aiOnly"))
        {
            await host.Engine.StartAsync();
            Assert.Equal("aiOnly", host.Engine.GetStatus().Engine);
            Assert.False(host.Engine.IsRunning);
            // In aiOnly mode StartAsync sends no request and creates no data folder.
            Assert.False(Directory.Exists(DataPaths.AmiBrokerDir(host.DataDir)));
            Assert.Empty(host.Api.Requests);
        }
    }
}

/// <summary>
/// Uses a busier stub fixture, so downloads are still running while the reloads and settings
/// changes below arrive.
/// </summary>
public sealed class EngineReloadTests(BusyStubServerFixture server) : IClassFixture<BusyStubServerFixture>
{
    [Fact]
    public async Task Types_switched_off_and_on_and_repeated_reloads_while_writers_run_keep_writing()
    {
        var root = DataTestKit.TempDir();
        // Not under await using, so a deadlocked engine is simply abandoned instead of hanging the
        // test in dispose.
        var host = EngineHost.Create(root, server.Endpoints, await server.LoggedInAuthAsync(Path.Combine(root, "auth")));
        await host.Engine.StartAsync();
        await host.WaitSyncedAsync();
        var acb = host.Dat(DataKind.EOD, "stock", "ACB");
        // A deadlock blocks GetStatus too, so the run is bounded from outside (a deadlocked engine is left behind).
        await Task.Run(async () =>
        {
            for (var i = 0; i < 200; i++)
            {
                // Every tenth pass switches index off and on, so type changes land while a reload
                // is under way.
                if (i % 10 == 0)
                {
                    await host.Engine.ApplySettingsAsync(host.Settings.Current, host.Settings.Update(s => s.SymbolTypes["index"] = false));
                    await host.Engine.ApplySettingsAsync(host.Settings.Current, host.Settings.Update(s => s.SymbolTypes["index"] = true));
                }

                var asked = host.Api.Requests.Count;
                host.Engine.ReloadAll();
                // Waits for at least two new requests after each ReloadAll, so each reload has
                // started downloading before the next one.
                await EngineHost.Until(() => host.Api.Requests.Count > asked + 1, "downloads");
            }

            // Deleting ACB's file and reloading once more checks the writers still create files
            // after all the churn.
            File.Delete(acb);
            host.Engine.ReloadAll();
            await host.WaitSyncedAsync();
        }).WaitAsync(TimeSpan.FromMinutes(3));
        Assert.NotEmpty(AmiDatReader.TryReadQuotes(acb, 1000));
        await host.DisposeAsync();
    }
}
