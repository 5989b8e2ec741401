/*
 * Appends timestamped lines to plugin.log and never lets a logging error escape to the caller.
 * Info, Warn and Error all go through Write, which formats the line outside the lock. Then, under
 * the shared lock, Write resolves the file path once, rotates the file and appends. WarnThrottled
 * uses the same lock for its per-key timestamps before calling Write. Five failed writes in a row
 * turn logging off for the rest of the process.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace TelriDex.MetaKit.AmiPlugin.Diagnostics
{
    /// <summary>
    /// Plugin AmiBroker không được ném exception lên AmiBroker. Log ra file để chẩn đoán.
    /// </summary>
    internal static class PluginLog
    {
        /// <summary>
        /// Once the file is larger than this, the next write renames it to plugin.log.1, so at most
        /// one older file is kept.
        /// </summary>
        private const long MaxSize = 2L * 1024 * 1024; // 2 MB → xoay

        private static readonly object Sync = new object();
        /// <summary>
        /// Maps each throttle key to the UTC time of its last allowed warning.
        /// </summary>
        private static readonly Dictionary<string, DateTime> Throttle =
            new Dictionary<string, DateTime>(StringComparer.Ordinal);
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);

        private static string _file;
        private static volatile bool _disabled;
        /// <summary>
        /// Counts consecutive write failures; it is reset to zero after every successful append.
        /// </summary>
        private static int _failures;

        /// <summary>Thư mục log: ưu tiên env METAKIT6_HOME, fallback
        /// %LocalAppData%\FireAnt\MetaKit6\.</summary>
        public static string LogDirectory
        {
            get
            {
                var home = SafeEnvVar("METAKIT6_HOME");
                if (string.IsNullOrWhiteSpace(home))
                    home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "TelriDex", "MetaKit6");
                return Path.Combine(home, "logs");
            }
        }

        /// <summary>
        /// Until the first write fixes _file, this recomputes the path from the environment on each
        /// read.
        /// </summary>
        public static string LogFile => _file ?? Path.Combine(LogDirectory, "plugin.log");

        public static void Info(string message) { Write("INFO", message, null); }
        public static void Warn(string message, Exception ex = null) { Write("WARN", message, ex); }
        public static void Error(string message, Exception ex = null) { Write("ERROR", message, ex); }

        /// <summary>
        /// Ghi <paramref name="message"/> mức WARN nhưng tối đa một lần mỗi
        /// <paramref name="interval"/> theo <paramref name="key"/> — dùng cho lỗi lặp lại
        /// có chu kỳ.
        /// </summary>
        public static void WarnThrottled(
            string key, TimeSpan interval, string message, Exception ex = null)
        {
            lock (Sync)
            {
                var now = DateTime.UtcNow;
                DateTime last;
                // The first call for a key always writes. With a one-minute interval, calls at 0
                // s, 30 s and 65 s write only at 0 s and 65 s. The time is stored before Write
                // runs, so a write that fails or is disabled still counts.
                if (Throttle.TryGetValue(key, out last) && (now - last) < interval)
                    return;
                Throttle[key] = now;
            }
            Write("WARN", message, ex);
        }

        private static void Write(string level, string message, Exception ex)
        {
            if (_disabled)
                return;

            try
            {
                var sb = new StringBuilder(256);
                // The line carries local time, while throttling compares UTC times.
                sb.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture));
                sb.Append(" [").Append(level).Append("] [");
                sb.Append(IntPtr.Size == 8 ? "x64" : "x86");
                sb.Append(" t").Append(Thread.CurrentThread.ManagedThreadId.ToString(CultureInfo.InvariantCulture)).Append("] ");
                sb.Append(message);

                if (ex != null)
                {
                    sb.Append(" | ").Append(ex.GetType().Name).Append(": ").Append(ex.Message);
                    if (ex.InnerException != null)
                        sb.Append(" → ").Append(ex.InnerException.GetType().Name).Append(": ")
                          .Append(ex.InnerException.Message);
                    // Only ERROR lines get the stack trace; every level shows one level of inner
                    // exception.
                    if (level == "ERROR")
                        sb.AppendLine().Append(ex.StackTrace);
                }
                sb.AppendLine();

                lock (Sync)
                {
                    // The directory is created and the path fixed on the first write only, so
                    // later changes to METAKIT6_HOME have no effect.
                    if (_file == null)
                    {
                        var dir = LogDirectory;
                        Directory.CreateDirectory(dir);
                        _file = Path.Combine(dir, "plugin.log");
                    }

                    var info = new FileInfo(_file);
                    if (info.Exists && info.Length > MaxSize)
                    {
                        var backup = _file + ".1";
                        // A failed rename is ignored, and the line is still appended to the
                        // oversized file.
                        try
                        {
                            if (File.Exists(backup))
                                File.Delete(backup);
                            File.Move(_file, backup);
                        }
                        catch { /* ignore */ }
                    }

                    // Shared read, write and delete access lets other handles read, append to or
                    // rename the file while this one is open.
                    using (var fs = new FileStream(_file, FileMode.Append, FileAccess.Write,
                        FileShare.Read | FileShare.Write | FileShare.Delete))
                    {
                        // BOM chỉ ghi khi file mới 0 byte.
                        if (fs.Length == 0)
                            fs.Write(Utf8Bom, 0, 3);
                        var data = Utf8.GetBytes(sb.ToString());
                        fs.Write(data, 0, data.Length);
                    }
                    _failures = 0;
                }
            }
            catch
            {
                // Ghi log lỗi thì không được lỗi thêm; tắt luôn nếu liên tiếp thất bại.
                if (Interlocked.Increment(ref _failures) >= 5)
                    _disabled = true;
            }
        }

        private static readonly byte[] Utf8Bom = new byte[] { 0xEF, 0xBB, 0xBF };

        private static string SafeEnvVar(string name) { try { return Environment.GetEnvironmentVariable(name); } catch { return null; } }
    }
}
