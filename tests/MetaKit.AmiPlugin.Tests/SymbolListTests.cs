/*
 * Checks that SymbolListUpdater pushes type groups, markets, ICB sectors and industries, plus one
 * StockInfo per symbol, into AmiBroker's InfoSite in batches while counting failures. A fake site
 * records each call in dictionaries. It hands out zeroed unmanaged StockInfo blocks, so the
 * written fields can be read back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using TelriDex.MetaKit.AmiPlugin.Configure;
using TelriDex.MetaKit.AmiPlugin.Data;
using TelriDex.MetaKit.AmiPlugin.Native;

namespace MetaKit.AmiPlugin.Tests
{
    public class SymbolListTests
    {
        /// <summary>AmiBroker's side of the InfoSite: categories, industry → sector, and a StockInfo per symbol.</summary>
        private sealed class Site : IInfoSite, IDisposable
        {
            public readonly Dictionary<string, IntPtr> Stocks = new Dictionary<string, IntPtr>();
            public readonly Dictionary<Tuple<int, int>, string> Categories = new Dictionary<Tuple<int, int>, string>();
            public readonly Dictionary<int, int> SectorOf = new Dictionary<int, int>();
            /// <summary>
            /// A ticker for which AddStockNew fails by returning a null pointer.
            /// </summary>
            public string Refuse;

            public int GetStockQty() => Stocks.Count;

            public unsafe IntPtr AddStockNew(string ticker)
            {
                if (ticker == Refuse) return IntPtr.Zero;
                IntPtr p;
                // Asking again for a ticker returns the block already made for it.
                if (Stocks.TryGetValue(ticker, out p)) return p;
                p = Marshal.AllocHGlobal(sizeof(StockInfo));
                // The block is zeroed so that unset fields read back as 0.
                for (int i = 0; i < sizeof(StockInfo); i++) ((byte*)p)[i] = 0;
                AnsiText.Write(((StockInfo*)p)->ShortName, 48, ticker);
                return Stocks[ticker] = p;
            }

            public void SetCategoryName(int category, int item, string name) => Categories[Tuple.Create(category, item)] = name;

            public void SetIndustrySector(int industry, int sector) => SectorOf[industry] = sector;

            public unsafe StockInfo Stock(string ticker) => *(StockInfo*)Stocks[ticker];

            public void Dispose() { foreach (var p in Stocks.Values) Marshal.FreeHGlobal(p); }
        }

        [Fact]
        public unsafe void RunPushesCategoriesAndEverySymbolInBatchesAndCountsErrors()
        {
            using (var data = DataFolder.Standard())
            using (var source = new DataSource(null))
            using (var site = new Site { Refuse = "9000" })
            {
                Assert.True(source.LoadSymbolList());
                Assert.True(source.LoadSymbolInfo());
                var icb = IcbCodes.Load(new string[0]);
                var updater = new SymbolListUpdater(site, source.Catalog, source.SymbolInfo, icb);
                var summary = new SymbolListUpdater.Summary();

                // Batches of 2 over 7 symbols report running totals of 2, 4, 6 and 7.
                Assert.Equal(new[] { 2, 4, 6, 7 }, updater.Run(summary, 2).ToArray());

                // 7 processed, 3 groups, 2 markets, 2 sectors and 2 industries, with one error for
                // the refused 9000, leaving 6 stocks in the site.
                Assert.Equal(new[] { 7, 3, 2, 2, 2, 1, 6 }, new[] { summary.Processed, summary.Groups, summary.Markets,
                    summary.Sectors, summary.Industries, summary.Errors, summary.StockQty });
                Assert.StartsWith("9000: ", summary.FirstError);

                // Groups by type priority, markets as met, ICB level 1 and level 3 without diacritics.
                Assert.Equal(new[] { "Chi so", "Co phieu", "HOSE", "HNX", "Cong nghe", "Phan mem", "Ngan hang" },
                    new[] { Tuple.Create(1, 0), Tuple.Create(1, 1), Tuple.Create(0, 1), Tuple.Create(0, 2), Tuple.Create(2, 1),
                        Tuple.Create(3, 1), Tuple.Create(3, 2) }.Select(c => site.Categories[c]));
                // Industry 2 (Ngan hang) belongs to sector 2, the 8000 entry.
                Assert.Equal(2, site.SectorOf[2]);

                var fpt = site.Stock("FPT");
                Assert.Equal("Cong ty FPT", AnsiText.Read(fpt.FullName, 128));
                // Each id is the item number of the matching category above: stock group 1, HOSE 1
                // and Phan mem 1.
                Assert.Equal(new[] { 1, 1, 1 }, new[] { fpt.GroupID, fpt.MarketID, fpt.IndustryID });
                // Each digit of FPT's ICB code 9537 is put in its own byte.
                Assert.Equal(0x09050307, fpt.GICS);
                Assert.Equal(new[] { 5.5f, 1.1f }, new[] { fpt.EPS, fpt.Beta });
                Assert.Equal("VND", AnsiText.Read(fpt.Currency, 4));
                Assert.Equal(new[] { 2, 2 }, new[] { site.Stock("VCB").MarketID, site.Stock("VCB").IndustryID });
                // VNINDEX has no ICB code, so its industry stays 0.
                Assert.Equal(0, site.Stock("VNINDEX").IndustryID);
            }
        }
    }
}
