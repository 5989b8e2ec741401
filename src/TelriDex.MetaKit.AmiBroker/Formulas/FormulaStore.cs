/*
 * Builds paths for AFL formula files under AmiBroker's "Formulas\TelriDex AI" folder and writes
 * code to them. TargetPath runs the name through Sanitize, which keeps only a small ASCII set of
 * characters. TryWrite creates the folder and writes the file. Permission and I/O failures come
 * back through the out message instead of being thrown.
 */
using System.Text;

namespace TelriDex.MetaKit.AmiBroker;

public static class FormulaStore
{
    public const string FolderName = "TelriDex AI";

    /// <summary>Path tới <c>{amiDir}\Formulas\{FolderName}\{name}.afl</c>, name đã được sanitize.</summary>
    public static string TargetPath(string amiDir, string name) =>
        Path.Combine(amiDir, "Formulas", FolderName, Sanitize(name) + ".afl");

    /// <summary>Bỏ ký tự không hợp lệ cho tên file Windows, chuẩn hoá về không dấu (giữ chữ ASCII).</summary>
    public static string Sanitize(string name)
    {
        var n = Contracts.Text.VietnameseText.RemoveDiacritics(name ?? "").Trim();
        var sb = new StringBuilder();
        foreach (var c in n)
        {
            // Only ASCII letters, digits, space, underscore, hyphen, dot and parentheses survive,
            // so "MA/RSI?" becomes "MARSI".
            if (c < 128 && (char.IsLetterOrDigit(c) || c == ' ' || c == '_' || c == '-' || c == '.' || c == '(' || c == ')'))
            {
                sb.Append(c);
            }
        }
        // Leading and trailing spaces and dots are stripped after filtering, so a name made only
        // of dropped characters or dots ends up empty.
        var s = sb.ToString().Trim().Trim('.');
        // An empty name falls back to a timestamp to the minute. Two empty names saved in the same
        // minute therefore map to the same file.
        if (s.Length == 0) return "Chien luoc " + DateTime.Now.ToString("yyyyMMdd-HHmm");
        // The name is capped at 80 characters before ".afl" is appended.
        return s.Length <= 80 ? s : s[..80];
    }

    public static bool TryWrite(string path, string code, out string? error)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // CRLF is first collapsed to LF and then every LF becomes CRLF, so existing CRLF is
            // not doubled. The file is written as UTF-8 without a BOM.
            File.WriteAllText(path, code.Replace("\r\n", "\n").Replace("\n", "\r\n"), new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            error = null;
            return true;
        }
        catch (Exception e) when (e is UnauthorizedAccessException or IOException)
        {
            error = e.Message;
            return false;
        }
    }
}
