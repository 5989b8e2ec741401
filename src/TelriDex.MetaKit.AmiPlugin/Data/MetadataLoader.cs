using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using TelriDex.MetaKit.AmiPlugin.Diagnostics;
using TelriDex.MetaKit.Contracts;
using TelriDex.MetaKit.Contracts.Storage;
using Newtonsoft.Json;

namespace TelriDex.MetaKit.AmiPlugin.Data
{
    /// <summary>
    /// Each loader prefers the .json file and falls back to the legacy .dat file. It returns null
    /// when neither can be read.
    /// </summary>
    internal static class MetadataLoader
    {
        /// <summary>
        /// Số lần thử đọc file metadata trước khi bỏ cuộc. Job tải và plugin có thể
        /// cùng đụng tới file metadata vào 1 thời điểm; file có thể đang bị process khác ghi
        /// hoặc mới ghi nửa chừng. Thử lại ngắn thường hết ngay.
        /// </summary>
        private const int Attempts = 5;

        private const int RetryDelayMs = 100;

        public static Result<SymbolItem> LoadSymbols(string dataDir)
        {
            return Load<SymbolItem>(dataDir, DataPaths.SymbolsJson, DataPaths.SymbolsLegacy);
        }

        public static Result<SymbolType> LoadTypes(string dataDir)
        {
            return Load<SymbolType>(dataDir, DataPaths.TypesJson, DataPaths.TypesLegacy);
        }

        public static Result<SymbolInfo> LoadSymbolInfo(string dataDir)
        {
            return Load<SymbolInfo>(dataDir, DataPaths.SymbolInfoJson, DataPaths.SymbolInfoLegacy);
        }

        /// <summary>Mốc thời gian ghi file metadata mới nhất — poller phát hiện dữ liệu mới để tải lại.</summary>
        public static System.DateTime LastWriteUtc(string dataDir)
        {
            // Stays MinValue when none of the files exist or all of them fail to stat.
            var latest = System.DateTime.MinValue;
            foreach (string name in new[] { DataPaths.SymbolsJson, DataPaths.TypesJson, DataPaths.SymbolsLegacy, DataPaths.TypesLegacy })
            {
                try
                {
                    var info = new FileInfo(DataPaths.Extra(dataDir, name));
                    if (info.Exists && info.LastWriteTimeUtc > latest) latest = info.LastWriteTimeUtc;
                }
                catch { }
            }
            return latest;
        }

        private static Result<T> Load<T>(string dataDir, string jsonName, string legacyName) where T : class
        {
            string json = DataPaths.Extra(dataDir, jsonName);
            string legacy = DataPaths.Extra(dataDir, legacyName);
            // A .json file that exists but fails every attempt still falls through to the legacy
            // file.
            if (File.Exists(json))
            {
                var items = WithRetry(json, ReadJson<T>);
                if (items != null) return new Result<T>(items, jsonName);
                // Không đọc được file .json (đã thử lại nhiều lần) mà còn file cũ .dat thì vẫn lấy file .dat cho có.
                PluginLog.Warn($"Không đọc được {jsonName}, thử file cũ {legacyName}");
            }
            if (File.Exists(legacy))
            {
                var items = WithRetry(legacy, ReadLegacy<T>);
                if (items != null) return new Result<T>(items, legacyName);
            }
            return null;
        }

        /// <summary>Đọc file, đợi ngắn và thử lại khi lỗi. Vẫn lỗi thì trả null
        /// (caller nhường cho file khác hoặc giữ bản đã nạp trước đó) thay vì ném ra làm hỏng cả lần nạp.</summary>
        private static List<T> WithRetry<T>(string path, System.Func<string, List<T>> read)
        {
            // Five attempts with 100 ms sleeps after the first four. An unreadable file costs
            // about 400 ms before it returns null.
            for (int attempt = 1; ; attempt++)
            {
                // The filter lets the final failure skip the retry catch and land in the logging
                // catch below.
                try { return read(path); }
                catch (System.Exception e) when (attempt < Attempts)
                {
                    // The throttle is keyed per path, so one flapping file logs at most once a
                    // minute.
                    PluginLog.WarnThrottled($"metadata-retry:{path}", System.TimeSpan.FromMinutes(1),
                        $"Đọc {System.IO.Path.GetFileName(path)} lỗi (lần {attempt}), thử lại", e);
                    System.Threading.Thread.Sleep(RetryDelayMs);
                }
                catch (System.Exception e)
                {
                    PluginLog.Warn($"Đọc {path} thất bại sau {Attempts} lần", e);
                    return null;
                }
            }
        }

        /// <summary>
        /// With TypeNameHandling None and metadata properties ignored, "$type" in the file cannot
        /// choose the instantiated type. MaxDepth 64 limits nesting.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.None,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
            DateTimeZoneHandling = DateTimeZoneHandling.RoundtripKind,
            FloatParseHandling = FloatParseHandling.Double,
            MaxDepth = 64
        };

        /// <summary>
        /// Mở file metadata ở chế độ chia sẻ đủ rộng để cho phép job tải ghi đè trong
        /// lúc plugin đang đọc.
        /// </summary>
        private static FileStream OpenShared(string path)
        {
            // FileShare.Delete lets the writer replace or delete the file during the read. A
            // half-written file then fails to parse, and WithRetry tries again.
            return new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete, 65536,
                FileOptions.SequentialScan);
        }

        internal static List<T> ReadJson<T>(string path) where T : class
        {
            using (var stream = OpenShared(path))
            using (var text = new StreamReader(stream, new System.Text.UTF8Encoding(false), true))
            using (var jsonReader = new JsonTextReader(text))
            {
                var serializer = JsonSerializer.Create(JsonSettings);
                var file = serializer.Deserialize<MetadataEnvelope<T>>(jsonReader);
                // Throwing here instead of returning null makes WithRetry retry a file caught
                // mid-write.
                if (file == null || file.Items == null) throw new InvalidDataException("File metadata rỗng hoặc sai định dạng: " + System.IO.Path.GetFileName(path));
                // A newer schema is still read. Unknown fields are ignored through
                // MissingMemberHandling.Ignore.
                if (file.Schema > MetadataEnvelope<T>.CurrentSchema)
                    PluginLog.WarnThrottled($"schema:{path}", System.TimeSpan.FromHours(1),
                        $"{System.IO.Path.GetFileName(path)} có schema {file.Schema} mới hơn plugin ({MetadataEnvelope<T>.CurrentSchema}); vẫn đọc các trường đã biết.");
                // Callers never see null entries.
                file.Items.RemoveAll(item => item == null);
                return file.Items;
            }
        }

        internal static List<T> ReadLegacy<T>(string path) where T : class
        {
            using (var stream = OpenShared(path))
            {
                var formatter = new BinaryFormatter { Binder = new LegacyEntitiesBinder() };
                // The "as" cast turns a stream holding a different root type into the
                // InvalidDataException below.
                var list = formatter.Deserialize(stream) as List<T>;
                if (list == null) throw new InvalidDataException("File metadata cũ không chứa List<" + typeof(T).Name + ">: " + Path.GetFileName(path));
                list.RemoveAll(item => item == null);
                return list;
            }
        }

        /// <summary>
        /// Source is the bare file name that was read, not the full path.
        /// </summary>
        public sealed class Result<T>
        {
            public Result(List<T> items, string source) { Items = items; Source = source; }
            public List<T> Items { get; }
            public string Source { get; }
        }
    }
}
