using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using TelriDex.MetaKit.AmiPlugin.Diagnostics;

namespace TelriDex.MetaKit.AmiPlugin.Configure
{
    /// <summary>
    /// Bảng quy đổi mã ICB → giá trị float dùng làm chỉ số industry của AmiBroker.
    /// <para>
    /// Bảng đọc từ file <c>icbMap.txt</c> (mỗi dòng: mã ICB, dấu <c>;</c>, giá trị float).
    /// Không có trong bảng thì dự phòng: 4 chữ số của mã ICB ghép thẳng thành 32 bit số nguyên.
    /// </para>
    /// </summary>
    internal sealed class IcbCodes
    {
        private readonly Dictionary<string, float> _map;

        private IcbCodes(Dictionary<string, float> map, string source)
        {
            _map = map;
            Source = source;
        }

        /// <summary>Đường dẫn file <c>icbMap.txt</c> vừa đọc được; <c>null</c> nếu không tìm thấy.</summary>
        public string Source { get; }

        public int MappedCount { get { return _map.Count; } }

        /// <summary>
        /// Thử từng thư mục ứng viên; thư mục nào cũng không có file hoặc file lỗi thì bảng rỗng
        /// (mọi mã sẽ quy đổi theo cách tự tính).
        /// </summary>
        public static IcbCodes Load(IEnumerable<string> candidateDirectories)
        {
            // Blank or null entries are dropped, and the same folder given twice in different
            // letter case is tried only once. The first folder with a readable file wins.
            foreach (string directory in candidateDirectories.Where(d => !string.IsNullOrEmpty(d)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                string path;
                // Path.Combine or File.Exists can throw on a malformed folder string. Such a
                // candidate is skipped so the search can go on.
                try { path = Path.Combine(directory, "icbMap.txt"); if (!File.Exists(path)) continue; }
                catch { continue; }
                // If the file exists but cannot be read, a warning is logged and the next folder
                // is tried.
                try { return new IcbCodes(Parse(File.ReadAllLines(path)), path); }
                catch (Exception ex) { PluginLog.Warn("Không đọc được " + path + ", tự tính mã ICB", ex); }
            }
            // With Source null and an empty map, every code goes through Compute.
            return new IcbCodes(new Dictionary<string, float>(StringComparer.Ordinal), null);
        }

        /// <summary>
        /// Thư mục hay chứa <c>icbMap.txt</c>: thư mục AmiBroker, thư mục hiện hành, kề bên DLL và thư mục cha của nó.
        /// </summary>
        public static IEnumerable<string> DefaultDirectories()
        {
            List<string> directories = new List<string>();
            try
            {
                // Each source has its own try block, so one failure (such as being refused access
                // to MainModule) doesn't drop the others. The order sets priority in Load: the
                // host executable's folder comes first.
                using (Process process = Process.GetCurrentProcess())
                {
                    string modulePath = process.MainModule?.FileName;
                    if (!string.IsNullOrEmpty(modulePath)) directories.Add(Path.GetDirectoryName(modulePath));
                }
            }
            catch { }
            try { directories.Add(Directory.GetCurrentDirectory()); } catch { }
            try
            {
                string assemblyDir = Path.GetDirectoryName(typeof(IcbCodes).Assembly.Location);
                if (!string.IsNullOrEmpty(assemblyDir))
                {
                    directories.Add(assemblyDir);
                    string parent = Path.GetDirectoryName(assemblyDir);
                    if (!string.IsNullOrEmpty(parent)) directories.Add(parent);
                }
            }
            catch { }
            return directories;
        }

        /// <summary>Đọc bảng quy đổi. Dòng sai dạng bị bỏ qua, không ném exception.</summary>
        internal static Dictionary<string, float> Parse(IEnumerable<string> lines)
        {
            Dictionary<string, float> map = new Dictionary<string, float>(StringComparer.Ordinal);
            foreach (string line in lines)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                string[] parts = line.Split(';');
                if (parts.Length < 2) continue;
                // Keys are trimmed, and a leading U+FEFF is removed. BitsFor looks codes up
                // exactly and ordinally, so callers must pass the trimmed form.
                string code = parts[0].Trim().TrimStart('\uFEFF');
                float value;
                if (code.Length == 0) continue;
                // Values parse with the invariant culture, so the decimal separator is always a
                // dot. When a code repeats, the first valid line wins.
                if (float.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value) && !map.ContainsKey(code))
                    map.Add(code, value);
            }
            return map;
        }

        /// <summary>
        /// Giá trị float của một mã ICB dưới dạng <b>bit IEEE‑754</b>.
        /// Tra bảng trước, không có thì tự tính.
        /// </summary>
        public int BitsFor(string icbCode)
        {
            if (string.IsNullOrEmpty(icbCode)) return 0;
            float value;
            // A mapped value of 0 counts as missing and falls through to Compute. The BitConverter
            // round trip copies the float's bits into the int rather than converting the number.
            if (_map.TryGetValue(icbCode, out value) && value != 0f) return BitConverter.ToInt32(BitConverter.GetBytes(value), 0);
            return Compute(icbCode);
        }

        /// <summary>Dự phòng khi không có trong bảng: 4 chữ số của mã ICB, mỗi chữ số một byte.</summary>
        internal static int Compute(string icbCode)
        {
            string code = icbCode.Trim();
            // Only exactly four ASCII digits are accepted; anything else gives 0.
            if (code.Length != 4) return 0;
            int value = 0;
            for (int i = 0; i < 4; i++)
            {
                char ch = code[i];
                if (ch < '0' || ch > '9') return 0;
                // Each digit fills one byte, the first digit in the highest byte. For example,
                // "4573" gives 0x04050703 = 67438339.
                value = (value << 8) | (ch - '0');
            }
            return value;
        }

        /// <summary>Giá trị float tương ứng với <see cref="BitsFor"/>.</summary>
        internal float ValueFor(string icbCode)
        {
            // The bits are reinterpreted as a float. For a computed code this is the float with
            // that bit pattern, not the number 4573.
            return BitConverter.ToSingle(BitConverter.GetBytes(BitsFor(icbCode)), 0);
        }
    }
}
