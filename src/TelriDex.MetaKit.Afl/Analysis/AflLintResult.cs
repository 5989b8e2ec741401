/*
 * Wraps a list of lint diagnostics and a detected purpose string, derives error and warning totals
 * from that list, and renders them as a plain-text report.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace TelriDex.MetaKit.Afl.Analysis;

public sealed class AflLintResult
{
    public AflLintResult(List<AflDiagnostic> diagnostics, string detectedPurpose)
    {
        Diagnostics = diagnostics;
        DetectedPurpose = detectedPurpose;
    }

    public List<AflDiagnostic> Diagnostics { get; }
    public string DetectedPurpose { get; }

    /// <summary>
    /// These counts rescan Diagnostics on every access, so they always match the list's current
    /// contents.
    /// </summary>
    public int ErrorCount => Diagnostics.Count(d => d.Severity == DiagnosticSeverity.Error);
    public int WarningCount => Diagnostics.Count(d => d.Severity == DiagnosticSeverity.Warning);
    public bool HasErrors => ErrorCount > 0;

    /// <summary>
    /// Info entries are listed only when nothing else exists. Otherwise they are dropped, and the
    /// rest are ordered by severity value, then line, and capped at max. For example, 30 actionable
    /// entries with max 25 print 25 lines plus a note about the other 5.
    /// </summary>
    public string ToAgentReport(int max = 25)
    {
        var actionable = Diagnostics.Where(d => d.Severity != DiagnosticSeverity.Info).ToList();
        if (actionable.Count == 0)
        {
            return Diagnostics.Count == 0
                ? "Không phát hiện lỗi."
                : "Không có lỗi/cảnh báo. Gợi ý:\n" + string.Join("\n", Diagnostics.Take(max).Select(d => "- " + d.ToAgentString()));
        }

        var sb = new StringBuilder();
        sb.Append(CultureInfo.InvariantCulture, $"Kết quả kiểm tra: {ErrorCount} lỗi, {WarningCount} cảnh báo.");
        foreach (var d in actionable.OrderBy(d => d.Severity).ThenBy(d => d.Line).Take(max))
            sb.Append("\n- ").Append(d.ToAgentString());
        if (actionable.Count > max)
            sb.Append(CultureInfo.InvariantCulture, $"\n… và {actionable.Count - max} vấn đề khác.");
        return sb.ToString();
    }
}
