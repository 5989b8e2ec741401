/*
 * Defines the three quote-data kinds and the helpers that build on-disk paths and state keys from
 * a data folder, kind, type and symbol. Quote files sit under AmiBroker/<kind
 * folder>/<type>/<symbol>.dat. Metadata files sit under Extra, which MetadataLoader reaches
 * through Extra().
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace TelriDex.MetaKit.Contracts.Storage
{
    /// <summary>Kind of quote data: end-of-day bars, tick snapshots or one-minute bars.</summary>
    public enum DataKind
    {
        EOD,
        Tick,
        Minute,
    }

    /// <summary>
    /// Single source of truth for the on-disk metadata locations and download state keys.
    /// </summary>
    public static class DataPaths
    {
        public const string AmiBrokerFolder = "AmiBroker";
        public const string MetaStockFolder = "MetaStock";
        public const string ExtraFolder = "Extra";

        /// <summary>
        /// Each .json name has a .dat counterpart. MetadataLoader reads the .json first and falls
        /// back to the .dat when the .json is missing or unreadable.
        /// </summary>
        public const string SymbolsJson = "symbols.json";
        public const string TypesJson = "types.json";
        public const string SymbolInfoJson = "symbolInfo.json";
        public const string SymbolsLegacy = "symbols.dat";
        public const string TypesLegacy = "types.dat";
        public const string SymbolInfoLegacy = "symbolInfo.dat";
        public const string DataStatusLegacy = "dataStatus.dat";
        public const string DataStatusLegacyBackup = "dataStatus.bak";
        public const string UserIndicesLegacy = "userIndices.dat";
        public const string SyncStateJson = "syncState.json";
        public const string SyncStateBackupJson = "syncState.bak.json";
        public const string UserIndicesJson = "userIndices.json";

        /// <summary>
        /// Tick data lives in an "Intraday" folder. Any value other than EOD or Tick, including an
        /// out-of-range cast, maps to "Minute".
        /// </summary>
        public static string KindFolder(DataKind kind)
        {
            switch (kind)
            {
                case DataKind.EOD: return "EOD";
                case DataKind.Tick: return "Intraday";
                default: return "Minute";
            }
        }

        public static string AmiBrokerDir(string dataDir) => Path.Combine(dataDir, AmiBrokerFolder);
        public static string MetaStockDir(string dataDir) => Path.Combine(dataDir, MetaStockFolder);
        public static string ExtraDir(string dataDir) => Path.Combine(dataDir, ExtraFolder);

        public static string KindDir(string dataDir, DataKind kind, string type) => Path.Combine(dataDir, AmiBrokerFolder, KindFolder(kind), type);
        /// <summary>
        /// Example: DatFile("D:\\Data", EOD, "stock", "ABC") gives
        /// D:\Data\AmiBroker\EOD\stock\ABC.dat. DatFileFromAmiRoot builds the same tail starting
        /// from the AmiBroker folder itself.
        /// </summary>
        public static string DatFile(string dataDir, DataKind kind, string type, string symbol) => Path.Combine(dataDir, AmiBrokerFolder, KindFolder(kind), type, symbol + ".dat");
        public static string DatFileFromAmiRoot(string amiBrokerRoot, DataKind kind, string type, string symbol) => Path.Combine(amiBrokerRoot, KindFolder(kind), type, symbol + ".dat");

        public static string Extra(string dataDir, string fileName) => Path.Combine(dataDir, ExtraFolder, fileName);

        /// <summary>
        /// Enum ToString gives the member name, so SyncKey(Tick, "stock", "ABC") is
        /// "Tick_stock_ABC" and SyncKeyPrefix(Tick, "stock") is exactly its leading part.
        /// DownloadKey puts the type first, e.g. "stock_EOD".
        /// </summary>
        public static string SyncKey(DataKind kind, string type, string symbol) => kind + "_" + type + "_" + symbol;
        public static string SyncKeyPrefix(DataKind kind, string type) => kind + "_" + type + "_";
        public static string DownloadKey(string type, DataKind kind) => type + "_" + kind;

        /// <summary>
        /// Yields the kinds in declaration order.
        /// </summary>
        public static IEnumerable<DataKind> AllKinds()
        {
            yield return DataKind.EOD;
            yield return DataKind.Tick;
            yield return DataKind.Minute;
        }

        /// <summary>
        /// Data may live on any drive/folder the user picks.
        /// A data folder does not have to be an existing directory, but it must be
        /// a rooted path without invalid characters.
        /// </summary>
        public static bool IsValidDataDir(string path, out string message)
        {
            // Stays empty on success; on failure it holds a user-facing Vietnamese message or the
            // exception text.
            message = "";
            if (string.IsNullOrWhiteSpace(path))
            {
                message = "Chưa chọn thư mục lưu dữ liệu.";
                return false;
            }
            try
            {
                // A relative path such as "Data" fails here. Existence is never checked, so a
                // folder that does not exist yet still passes.
                if (!Path.IsPathRooted(path))
                {
                    message = "Đường dẫn phải là đường dẫn đầy đủ (ví dụ D:\\MetaKitData).";
                    return false;
                }
                // Path.GetFullPath normalizes and throws for illegal characters.
                if (Path.GetFullPath(path).IndexOfAny(Path.GetInvalidPathChars()) >= 0)
                {
                    message = "Đường dẫn có ký tự không hợp lệ.";
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                // Exceptions from the path APIs, such as one for a malformed path, become false
                // with their message instead of escaping.
                message = ex.Message;
                return false;
            }
        }
    }
}
