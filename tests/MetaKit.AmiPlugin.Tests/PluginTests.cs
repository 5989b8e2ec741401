/*
 * Drives the plugin through its exported entry points against DataFolder contents. It covers
 * quotes per periodicity and licence, the status line in each setup state, and the file watcher's
 * change events. Each test starts from released and re-initialised static plugin state.
 * LoadDatabase is called again after each change to the registry or folder, so the status reflects
 * that change.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using TelriDex.MetaKit.AmiPlugin;
using TelriDex.MetaKit.AmiPlugin.Data;
using TelriDex.MetaKit.AmiPlugin.Realtime;
using TelriDex.MetaKit.Contracts;
using TelriDex.MetaKit.Contracts.Storage;
using static MetaKit.AmiPlugin.Tests.DataFolder;

namespace MetaKit.AmiPlugin.Tests
{
    public class PluginTests : IDisposable
    {
        /// <summary>
        /// Release before Init clears whatever an earlier test left in the plugin's statics.
        /// </summary>
        public PluginTests() { Plugin.Release(); Plugin.Init(); }

        public void Dispose()
        {
            Plugin.Release();
            // The realtime base address is an environment variable, so it is cleared here to keep
            // it from reaching the next test.
            Environment.SetEnvironmentVariable(RealtimeService.BaseAddressVariable, null);
        }

        [Fact]
        public void GetQuotesExReadsTheBarsOfTheDataFolderForEachPeriodicityAndOnlyForLicensedTypes()
        {
            using (var data = Standard())
            {
                // Files are written newest first, yet the plugin must return them oldest first.
                data.WriteBars(DataKind.EOD, "index", "VNINDEX", Bar(20240103, 0, 1210), Bar(20240102, 0, 1200));
                data.WriteBars(DataKind.Tick, "index", "VNINDEX", Bar(20240103, 91502, 1206), Bar(20240103, 91501, 1205));
                data.WriteBars(DataKind.Minute, "index", "VNINDEX", Bar(20240103, 91500, 1203), Bar(20240103, 91600, 1204), Bar(20240103, 91700, 1207));
                data.WriteBars(DataKind.EOD, "stock", "FPT", Bar(20240102, 0, 95));
                AmiBroker.LoadDatabase();

                // Periodicity is in seconds: 86400 reads the EOD file, 60 the minute file and 1
                // the tick file.
                var daily = AmiBroker.GetQuotes("VNINDEX", 86400);
                Assert.Equal(new[] { 1200f, 1210f }, daily.Select(q => q.Price));
                Assert.Equal("2024-01-03 00:00:00", AmiBroker.Date(daily[1].DateTime));
                // Bar(…, 1200) set Open 1199, High 1202, Low 1198 and Volume 1000, and these come
                // back unchanged.
                Assert.Equal(new[] { 1199f, 1202f, 1198f, 1000f }, new[] { daily[0].Open, daily[0].High, daily[0].Low, daily[0].Volume });

                // Bars of one day reach AmiBroker in time order, whatever the file's order.
                var ticks = AmiBroker.GetQuotes("vnindex", 1);
                // The ticker is given in lower case here and is still found.
                Assert.Equal(new[] { "2024-01-03 09:15:01", "2024-01-03 09:15:02" }, ticks.Select(q => AmiBroker.Date(q.DateTime)));

                // At most `size` bars: the most recent ones.
                var minutes = AmiBroker.GetQuotes("VNINDEX", 60, size: 2);
                // Of the three minute bars 1203, 1204 and 1207, the last two remain.
                Assert.Equal(new[] { 1204f, 1207f }, minutes.Select(q => q.Price));

                // The FREE licence (no key here) allows indices only; an unknown symbol has nothing.
                Assert.Empty(AmiBroker.GetQuotes("FPT", 86400));
                Assert.Empty(AmiBroker.GetQuotes("NOPE", 86400));
            }
        }

        [Fact]
        public void GetStatusTellsWhatIsMissingThenTheLevelAndRealtimeState()
        {
            Plugin.Release();
            // Before any database is loaded, the status says so with code 0.
            AssertStatus(0, 0xD3D3D3, "TelriDex MetaKit: chua mo database");

            SetRegistry("DataDir", null);
            AmiBroker.LoadDatabase();
            // With DataDir unset, the plugin reports a non-zero code and points the user to the
            // app to choose a folder.
            AssertStatus(0x10000000, 0x00D7FF, "TelriDex MetaKit: chua cai dat thu muc du lieu. Mo ung dung TelriDex MetaKit de chon thu muc.");

            var missing = Path.Combine(Path.GetTempPath(), "metakit-missing-" + Guid.NewGuid().ToString("N"));
            SetRegistry("DataDir", missing);
            AmiBroker.LoadDatabase();
            // A DataDir that does not exist is named in the message.
            AssertStatus(0x10000000, 0x00D7FF, "TelriDex MetaKit: khong tim thay thu muc du lieu " + missing);

            using (new DataFolder())
            {
                AmiBroker.LoadDatabase();
                // An empty folder loads but has no symbol list yet.
                Assert.Contains("chua co danh sach ma", AmiBroker.GetStatus().Item3);
            }

            using (Standard())
            {
                AmiBroker.LoadDatabase();
                // The Standard folder is ready under the FREE level with its 7 symbols.
                AssertStatus(0, 0x90EE90, "Du lieu san sang - TelriDex MetaKit 6 (goi FREE, 7 ma)");

                // Realtime polls a server that does not answer.
                Environment.SetEnvironmentVariable(RealtimeService.BaseAddressVariable, "http://127.0.0.1:" + AmiBroker.FreePort());
                // Nothing listens on the free port. The first recent-info request starts realtime,
                // whose state must reach Error within 20 seconds.
                AmiBroker.GetRecentInfo("VNINDEX");
                var wait = Stopwatch.StartNew();
                while (RealtimeService.Current.State != RealtimeState.Error && wait.Elapsed < TimeSpan.FromSeconds(20))
                    Thread.Sleep(50);
                // The realtime state is appended to the ready text.
                AssertStatus(0, 0x90EE90, "Du lieu san sang - TelriDex MetaKit 6 (goi FREE, 7 ma, realtime: mat ket noi)");
            }
        }

        [Fact]
        public void WatcherReportsTheTickerTheAppWritesAndReloadsANewSymbolList()
        {
            using (var data = DataFolder.Standard())
            using (var source = new DataSource(null))
            {
                var changed = new BlockingCollection<string>();
                // A null ticker in the event stands for a catalog reload.
                source.DataSourceChanged += t => changed.Add(t ?? "(catalog)");
                data.WriteBars(DataKind.EOD, "index", "VNINDEX", Bar(20240101, 0, 1190));
                // The catalog is read before the watcher starts, giving the 7 symbols from
                // Standard.
                Assert.Equal(7, source.Catalog.Count);
                source.EnsureWatcher();

                data.WriteBars(DataKind.EOD, "index", "VNINDEX", Bar(20240102, 0, 1200));
                // Rewriting a bar file raises the event with that file's ticker.
                Assert.Equal("VNINDEX", Next(changed, s => s != "(catalog)"));

                data.WriteMetadata(DataPaths.SymbolsJson, new List<SymbolItem> { new SymbolItem { Symbol = "VN30", Type = "index" } });
                // Rewriting the symbol list raises a catalog event, after which the catalog holds
                // the new list.
                Assert.Equal("(catalog)", Next(changed, s => s == "(catalog)"));
                Assert.NotNull(source.Catalog.FindSymbol("VN30"));
            }
        }

        private static string Next(BlockingCollection<string> changed, Func<string, bool> wanted)
        {
            var wait = Stopwatch.StartNew();
            string item;
            // All takes share one 10-second deadline. Unwanted items are skipped, and null comes
            // back if no wanted item arrives in time.
            while (changed.TryTake(out item, TimeSpan.FromSeconds(10) - wait.Elapsed))
                if (wanted(item)) return item;
            return null;
        }
        private static void AssertStatus(int code, uint colour, string text)
        {
            var status = AmiBroker.GetStatus();
            Assert.Equal(Tuple.Create(code, colour, text), status);
        }
    }
}
