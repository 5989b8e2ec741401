/*
 * Gives the plugin tests a throwaway data folder, registered as DataDir and filled with metadata
 * JSON and bar files in the layout the app writes. It also calls the plugin's exported entry
 * points the way AmiBroker does, with raw pointers and ANSI strings. The registry value and the
 * folder live as long as a DataFolder, and disposing it removes both. Tests build a folder, call
 * LoadDatabase, then query quotes, recent info or status.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Newtonsoft.Json;
using TelriDex.MetaKit.AmiPlugin;
using TelriDex.MetaKit.AmiPlugin.Native;
using TelriDex.MetaKit.Contracts;
using TelriDex.MetaKit.Contracts.Integration;
using TelriDex.MetaKit.Contracts.Storage;

// The plugin keeps its state in statics (as AmiBroker loads it once): one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MetaKit.AmiPlugin.Tests
{
    /// <summary>A data folder laid out as the app writes it, set as DataDir in the (Mono) registry.</summary>
    internal sealed class DataFolder : IDisposable
    {
        public DataFolder()
        {
            // A fresh GUID-named folder per instance keeps one test's files away from the next.
            Dir = Path.Combine(Path.GetTempPath(), "metakit-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
            SetRegistry(MetaKitRegistry.DataDir, Dir);
        }

        public string Dir { get; }

        /// <summary>Index VNINDEX, stock FPT on HOSE, bank VCB on HNX, and the ICB tree they sit in.</summary>
        public static DataFolder Standard()
        {
            var data = new DataFolder();
            // Only the index and stock types have EOD set, and the list is not in priority order.
            data.WriteMetadata(DataPaths.TypesJson, new List<SymbolType>
            {
                new SymbolType { Type = "stock", Priority = 1, Name = "Cổ phiếu", HasEOD = true },
                new SymbolType { Type = "index", Priority = 0, Name = "Chỉ số", HasEOD = true },
                new SymbolType { Type = "industry", Priority = 2, Name = "Ngành" },
            });
            // Seven symbols in all, the count the status text reports. FPT's ICB code 9537 and
            // VCB's 8355 sit under the industry entries 9000/9530 and 8000/8350.
            data.WriteMetadata(DataPaths.SymbolsJson, new List<SymbolItem>
            {
                new SymbolItem { Symbol = "VNINDEX", Name = "VN-Index", Exchange = "HOSE", Type = "index" },
                new SymbolItem { Symbol = "FPT", Name = "Công ty FPT", Exchange = "HOSE", ICBIndustry = "9537", Type = "stock" },
                new SymbolItem { Symbol = "VCB", Name = "Vietcombank", Exchange = "HNX", ICBIndustry = "8355", Type = "stock" },
                new SymbolItem { Symbol = "9000", Name = "Công nghệ", Type = "industry" },
                new SymbolItem { Symbol = "9530", Name = "Phần mềm", Type = "industry" },
                new SymbolItem { Symbol = "8000", Name = "Tài chính", Type = "industry" },
                new SymbolItem { Symbol = "8350", Name = "Ngân hàng", Type = "industry" },
            });
            data.WriteMetadata(DataPaths.SymbolInfoJson, new List<SymbolInfo>
            {
                new SymbolInfo { Symbol = "FPT", Type = "stock", EPS = 5.5f, Beta = 1.1f, Currency = "VND", High52Week = 140, HighDate52Week = new DateTime(2024, 3, 4) },
                new SymbolInfo { Symbol = "VNINDEX", Type = "index", EPS = 2.5f, High52Week = 1300, HighDate52Week = new DateTime(2024, 2, 5) },
            });
            return data;
        }

        public void WriteMetadata<T>(string name, List<T> items)
        {
            Directory.CreateDirectory(DataPaths.ExtraDir(Dir));
            // Items are wrapped in a MetadataEnvelope and written with Newtonsoft's default
            // settings, so property names keep their declared case.
            File.WriteAllText(DataPaths.Extra(Dir, name), JsonConvert.SerializeObject(new MetadataEnvelope<T> { Items = items }));
        }

        public void WriteBars(DataKind kind, string type, string symbol, params Quote[] quotes)
        {
            var file = DataPaths.DatFile(Dir, kind, type, symbol);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // The file is a header followed by one fixed-size record per quote; for example, three
            // quotes take HeaderSize + 3 × RecordSize bytes.
            var buffer = new byte[AmiDatFormat.HeaderSize + quotes.Length * AmiDatFormat.RecordSize];
            // The first four bytes of the header hold the record count, and the rest of the header
            // stays zero.
            BitConverter.GetBytes(quotes.Length).CopyTo(buffer, 0);
            // Records are written in argument order, unsorted, so tests can check that the plugin
            // orders them itself.
            for (int i = 0; i < quotes.Length; i++)
                AmiDatFormat.Encode(quotes[i], buffer, AmiDatFormat.HeaderSize + i * AmiDatFormat.RecordSize);
            File.WriteAllBytes(file, buffer);
        }

        public static Quote Bar(int date, int time, float close)
        {
            // For example, Bar(20240102, 0, 1200) gives Open 1199, High 1202, Low 1198 and Volume
            // 1000.
            return new Quote { Date = date, Time = time, Close = close, Open = close - 1, High = close + 2, Low = close - 2, Volume = 1000 };
        }

        public static void SetRegistry(string name, object value)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(MetaKitRegistry.KeyPath))
            {
                // A null value deletes the entry, and deleting one that is not there does not
                // throw.
                if (value == null) key.DeleteValue(name, false);
                else key.SetValue(name, value);
            }
        }

        public void Dispose()
        {
            SetRegistry(MetaKitRegistry.DataDir, null);
            // A folder that cannot be removed is left behind rather than failing the test.
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }

    /// <summary>Calls the plugin as AmiBroker does.</summary>
    internal static class AmiBroker
    {
        public static unsafe void LoadDatabase()
        {
            var n = new PluginNotification { StructSize = sizeof(PluginNotification), Reason = 1 };
            Assert.Equal(1, Plugin.Notify(&n));
        }

        public static unsafe Quotation[] GetQuotes(string symbol, int periodicity, int size = 100)
        {
            var buffer = new Quotation[size];
            // The ticker is passed as unmanaged ANSI text, freed in the finally block whatever the
            // plugin does.
            IntPtr ticker = Marshal.StringToHGlobalAnsi(symbol);
            try
            {
                // The array is pinned while the plugin fills it. Only as many entries as the
                // returned count are kept, for example 2 of 100 slots.
                fixed (Quotation* q = buffer)
                    return buffer.Take(Plugin.GetQuotesEx(ticker, periodicity, -1, size, q, IntPtr.Zero)).ToArray();
            }
            finally { Marshal.FreeHGlobal(ticker); }
        }

        public static unsafe RecentInfo? GetRecentInfo(string symbol)
        {
            IntPtr ticker = Marshal.StringToHGlobalAnsi(symbol);
            try
            {
                var ri = (RecentInfo*)Plugin.GetRecentInfo(ticker);
                // The struct is copied out at once, and a null pointer becomes null.
                return ri == null ? (RecentInfo?)null : *ri;
            }
            finally { Marshal.FreeHGlobal(ticker); }
        }

        public static unsafe Tuple<int, uint, string> GetStatus()
        {
            var status = new PluginStatus();
            Assert.Equal(1, Plugin.GetStatus((IntPtr)(&status)));
            // The long-message pointer is read back as ANSI text.
            return Tuple.Create(status.StatusCode, status.StatusColor, Marshal.PtrToStringAnsi((IntPtr)status.LongMessage));
        }

        /// <summary>yyyy-MM-dd HH:mm:ss of AmiBroker's packed date.</summary>
        public static string Date(ulong d)
        {
            // Fields are packed from the high bits: year from bit 52, then 4 bits of month, 5 of
            // day, 5 of hour, 6 of minute and 6 of second. Day 3 sits at bits 43 to 47, so (d >>
            // 43) & 0x1F gives 3.
            return string.Format("{0:D4}-{1:D2}-{2:D2} {3:D2}:{4:D2}:{5:D2}",
                d >> 52, (d >> 48) & 0xF, (d >> 43) & 0x1F, (d >> 38) & 0x1F, (d >> 32) & 0x3F, (d >> 26) & 0x3F);
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick a free loopback port. The listener is stopped before
            // returning so the caller can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
