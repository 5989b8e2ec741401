using TelriDex.MetaKit.Afl.Syntax;

namespace TelriDex.MetaKit.Afl.Analysis;

// ---------------------------------------------------
// Diagnostics.cs — Chẩn đoán ngữ nghĩa AFL.
//
// Trả NHIỀU lỗi, mỗi cái kèm VỊ TRÍ (dòng/cột từ token của Lexer) + MÃ ỔN
// ĐỊNH (để agent lọc/ánh xạ fix).
// ---------------------------------------------------

/// <summary>Gợi ý sửa: tiêu đề và đoạn thay thế.</summary>
public sealed record DiagnosticFix(string Title, string Replacement);

/// <summary>Một chẩn đoán: mã, mức độ, thông điệp và vị trí đầu/cuối.</summary>
public sealed record AflDiagnostic(
    string Code,
    DiagnosticSeverity Severity,
    string Message,
    int Line,
    int Column,
    int EndLine,
    int EndColumn,
    DiagnosticFix? Fix = null)
{
    /// <summary>(start, end) từ Lexer/Parser.</summary>
    public static AflDiagnostic At(
        string code,
        DiagnosticSeverity severity,
        string message,
        TextPos start,
        TextPos end,
        DiagnosticFix? fix = null)
    {
        // --- Ràng buộc: dòng cuối trước dòng đầu, hoặc cùng dòng mà
        // cột cuối ≤ cột đầu → nới end = start.Column+1 để UI còn chỗ
        // vẽ ít nhất 1 ký tự.
        if (end.Line < start.Line || (end.Line == start.Line && end.Column <= start.Column))
            end = new TextPos(start.Line, start.Column + 1);

        // From here end is strictly after start: start (4,12) with end (4,12) becomes end (4,13).
        // Only At applies this; the constructor takes positions as given.
        return new AflDiagnostic(code, severity, message, start.Line, start.Column, end.Line, end.Column, fix);
    }

    /// <summary>
    /// Info and any other value map to "info".
    /// </summary>
    public string SeverityName => Severity switch
    {
        DiagnosticSeverity.Error => "error",
        DiagnosticSeverity.Warning => "warning",
        _ => "info",
    };

    /// <summary>
    /// Dòng định dạng cho agent đọc (`dòng 4, cột 12: [AFL001] LỖI: ...`) —
    /// nhãn severity dịch, MÃ LỖI GIỮ NGUYÊN.
    /// </summary>
    public string ToAgentString()
    {
        var sevLabel = Severity == DiagnosticSeverity.Error ? "LỖI" : Severity == DiagnosticSeverity.Warning ? "cảnh báo" : "gợi ý";
        // Only the fix title is printed; Replacement stays out of the agent line.
        var fixPart = Fix is not null ? " (gợi ý sửa: " + Fix.Title + ")" : "";
        // Only the start position is shown; EndLine and EndColumn are omitted.
        return $"dòng {Line}, cột {Column}: [{Code}] {sevLabel}: {Message}{fixPart}";
    }
}
