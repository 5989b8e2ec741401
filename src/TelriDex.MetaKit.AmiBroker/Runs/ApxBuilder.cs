/*
 * Builds an AmiBroker analysis XML document from a formula and run settings, and saves it to disk.
 * Build assembles the text line by line with CRLF endings; the formula is first flattened to a
 * single line, then escaped for XML. Write saves the result in Latin-1, matching the encoding
 * named in the header.
 */
using System.Globalization;
using System.Text;

namespace TelriDex.MetaKit.AmiBroker.Runs;

/// <summary>
/// Generates the .apx analysis file consumed by AmiBroker's analysis.
/// </summary>
public static class ApxBuilder
{
    public static string Build(
        string formulaPath,
        string formulaContent,
        int applyTo,
        int rangeType,
        int rangeAmount,
        DateTime? from,
        DateTime? to)
    {
        var culture = CultureInfo.InvariantCulture;
        // Missing dates default to 2000-01-01 00:00:00 and today at midnight.
        var fromDate = from ?? new DateTime(2000, 1, 1);
        var toDate = to ?? DateTime.Today;

        var sb = new StringBuilder();
        sb.Append("<?xml version=\"1.0\" encoding=\"ISO-8859-1\"?>\r\n");
        sb.Append("<AmiBroker-Analysis CompactMode=\"0\">\r\n");
        sb.Append("<General>\r\n");
        sb.Append("<FormatVersion>1</FormatVersion>\r\n");
        sb.Append("<FormulaPath>").Append(Xml(formulaPath)).Append("</FormulaPath>\r\n");
        // Formula escaping must run before XML escaping, so the backslash sequences it adds reach
        // the file unchanged.
        sb.Append("<FormulaContent>").Append(Xml(EscapeFormula(formulaContent))).Append("</FormulaContent>\r\n");
        sb.Append("<ApplyTo>").Append(applyTo.ToString(culture)).Append("</ApplyTo>\r\n");
        sb.Append("<RangeType>").Append(rangeType.ToString(culture)).Append("</RangeType>\r\n");
        // The range amount is clamped to at least 1, so 0 or -5 is written as 1.
        sb.Append("<RangeAmount>").Append(Math.Max(1, rangeAmount).ToString(culture)).Append("</RangeAmount>\r\n");
        sb.Append("<FromDate>").Append(fromDate.ToString("yyyy-MM-dd HH:mm:ss", culture)).Append("</FromDate>\r\n");
        sb.Append("<ToDate>").Append(toDate.ToString("yyyy-MM-dd HH:mm:ss", culture)).Append("</ToDate>\r\n");
        sb.Append("<SyncOnSelect>0</SyncOnSelect>\r\n");
        sb.Append("<RunEvery>0</RunEvery>\r\n");
        sb.Append("<RunEveryInterval>5min</RunEveryInterval>\r\n");
        sb.Append("</General>\r\n");
        sb.Append("</AmiBroker-Analysis>\r\n");
        return sb.ToString();
    }

    // Embedded newlines are serialized as \r and \n (literal escape sequences).
    private static string EscapeFormula(string code)
    {
        // Backslashes are doubled first, so an existing backslash before "n" stays distinct from
        // an escaped newline; "a\b\r\n" becomes a\\b\r\n.
        return code.Replace("\\", "\\\\").Replace("\r", "\\r").Replace("\n", "\\n");
    }

    /// <summary>
    /// Replaces &lt;, &gt;, &amp;, " and ' with XML entities, and turns a null result into an empty
    /// string.
    /// </summary>
    private static string Xml(string value) => System.Security.SecurityElement.Escape(value) ?? "";

    public static void Write(string path, string content)
    {
        File.WriteAllText(path, content, Encoding.Latin1);
    }
}
