/*
 * Sends commands from AmiBroker to the desktop app as one line of JSON over a named pipe whose
 * name carries the current user's SID. When the pipe cannot be reached, it starts the app from the
 * registry path, passing the filtered command and symbol on the command line. If neither works, it
 * can show a message box. Dispatch runs this whole sequence on a thread-pool thread and logs any
 * exception.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using TelriDex.MetaKit.AmiPlugin.Diagnostics;
using TelriDex.MetaKit.AmiPlugin.Native;
using TelriDex.MetaKit.Contracts.Integration;
using Newtonsoft.Json;

namespace TelriDex.MetaKit.AmiPlugin.Integration
{
    /// <summary>
    /// Gửi lệnh AmiBroker -> TelriDex.MetaKit qua named pipe per-user. Đường dự phòng khởi chạy
    /// process theo MetaKit6.AppPath vẫn được giữ vì pipe chỉ tồn tại khi app đang mở.
    /// </summary>
    internal static class AppLauncher
    {
        public const string SourceName = "amibroker-plugin";
        private const int ConnectTimeoutMs = 1000;
        private const uint MbIconInformation = 0x00000040;
        private const uint MbSetForeground = 0x00010000;
        private const uint MbTopmost = 0x00040000;
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            Formatting = Formatting.None
        };

        public static void Dispatch(AppPipeMessage message)
        {
            // This is fire-and-forget: the caller returns at once, and with default arguments a
            // message box may appear from the pool thread.
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                try { SendOrLaunch(message); }
                catch (Exception ex) { PluginLog.Error("Không gửi được lệnh " + message.Command + " tới TelriDex MetaKit", ex); }
            });
        }

        internal static string CurrentUserSid()
        {
            try { using (var identity = WindowsIdentity.GetCurrent()) return identity.User?.Value; }
            catch { return null; }
        }

        /// <summary>
        /// Falls back to the user name when the SID cannot be read.
        /// </summary>
        internal static string PipeName() => AppPipe.Name(CurrentUserSid() ?? Environment.UserName);

        /// <summary>
        /// Nulls are omitted and no indentation is used, so the JSON stays on one line.
        /// </summary>
        internal static string Serialize(AppPipeMessage message) => JsonConvert.SerializeObject(message, JsonSettings);

        internal static DispatchResult SendOrLaunch(AppPipeMessage message, bool showMessageWhenMissing = true)
        {
            if (TrySend(message, PipeName(), ConnectTimeoutMs))
            {
                PluginLog.Info("Đã gửi lệnh " + message.Command + " tới TelriDex MetaKit qua named pipe");
                return DispatchResult.SentViaPipe;
            }
            if (TryLaunch(message.Command, message.Symbol)) return DispatchResult.Launched;

            // The box is modal, so this call returns only after the user dismisses it.
            if (showMessageWhenMissing)
                NativeMethods.MessageBox(IntPtr.Zero,
                    "Không tìm thấy ứng dụng TelriDex MetaKit 6 trên máy này.\n\n" +
                    "Hãy cài đặt hoặc mở TelriDex MetaKit rồi thử lại.",
                    "TelriDex MetaKit", MbIconInformation | MbSetForeground | MbTopmost);
            return DispatchResult.AppNotFound;
        }

        internal static bool TrySend(AppPipeMessage message, string pipeName, int timeoutMs)
        {
            try
            {
                using (var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.None))
                {
                    // Waits up to timeoutMs, which is 1000 ms from SendOrLaunch. A timeout,
                    // typical when the app is not running, returns false without logging.
                    // Exception types other than the three caught propagate.
                    pipe.Connect(timeoutMs);
                    // The trailing newline marks the end of the message for the reader, and the
                    // bytes are UTF-8 without a BOM.
                    var bytes = new UTF8Encoding(false).GetBytes(Serialize(message) + "\n");
                    pipe.Write(bytes, 0, bytes.Length);
                    pipe.Flush();
                }
                return true;
            }
            catch (TimeoutException) { return false; }
            catch (IOException ex) { PluginLog.Warn("Named pipe " + pipeName + " lỗi", ex); return false; }
            catch (UnauthorizedAccessException ex) { PluginLog.Warn("Không có quyền mở named pipe " + pipeName, ex); return false; }
        }

        internal static string SafeSymbolArgument(string symbol)
        {
            // Keeps only ASCII letters, digits and ^ _ . - from the trimmed text, and cuts the
            // result to 48 characters. For example, " VN 30!" becomes "VN30", and text with no
            // allowed character returns null.
            if (string.IsNullOrWhiteSpace(symbol)) return null;
            var builder = new StringBuilder();
            foreach (var ch in symbol.Trim())
            {
                if (ch >= 0x80) continue;
                if (char.IsLetterOrDigit(ch) || ch == '^' || ch == '_' || ch == '.' || ch == '-') builder.Append(ch);
            }
            return builder.Length == 0 ? null : builder.ToString(0, Math.Min(builder.Length, 48));
        }

        private static bool TryLaunch(string command, string symbol)
        {
            string appPath = null;
            try { appPath = RegistrySettings.ReadAppPath(); }
            catch (Exception ex) { PluginLog.Warn("Không đọc được MetaKit6.AppPath", ex); }

            // A blank path, or one whose file does not exist, means the app is treated as not
            // installed.
            if (string.IsNullOrEmpty(appPath) || !File.Exists(appPath))
            {
                PluginLog.Warn("Không tìm thấy app MetaKit 6 (MetaKit6.AppPath = " + (appPath ?? "(trống)") + ")");
                return false;
            }

            try
            {
                var safeCommand = SafeSymbolArgument(command) ?? string.Empty;
                var safeSymbol = SafeSymbolArgument(symbol);
                // Command "openSymbolChart" with symbol "VN30" gives "--pipe-command
                // openSymbolChart --symbol VN30". The symbol part is left out when filtering
                // leaves nothing.
                var arguments = "--pipe-command " + safeCommand + (safeSymbol != null ? " --symbol " + safeSymbol : string.Empty);
                var startInfo = new System.Diagnostics.ProcessStartInfo(appPath, arguments)
                {
                    UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(appPath) ?? string.Empty
                };
                // Disposes the Process handle at once without waiting for the app.
                using (System.Diagnostics.Process.Start(startInfo)) { }
                PluginLog.Info("Đã mở TelriDex MetaKit với " + arguments);
                return true;
            }
            catch (Exception ex) { PluginLog.Error("Không chạy được " + appPath, ex); return false; }
        }

        /// <summary>
        /// Tells the caller which path delivered the command, or that neither did.
        /// </summary>
        internal enum DispatchResult
        {
            SentViaPipe,
            Launched,
            AppNotFound
        }
    }
}
