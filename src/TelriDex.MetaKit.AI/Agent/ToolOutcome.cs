namespace TelriDex.MetaKit.AI.Agent;

/// <summary>
/// Kết quả của một tool: <c>Output</c> là nội dung trả lại; <c>Status</c> là "done", "error" hoặc "denied";
/// <c>Summary</c> là tóm tắt ngắn; <c>RunId</c> là lần chạy liên quan (nếu có).
/// </summary>
public sealed record ToolOutcome(string Output, string Status, string? Summary = null, string? RunId = null)
{
    public static ToolOutcome Done(string output, string? summary = null, string? runId = null)
        => new(output, "done", summary, runId);

    /// <summary>
    /// With no summary given, the summary is taken from the output itself, so an error always has a
    /// short one-line summary.
    /// </summary>
    public static ToolOutcome Error(string output, string? summary = null, string? runId = null)
        => new(output, "error", summary ?? Short(output), runId);

    public static ToolOutcome Denied(string output)
        => new(output, "denied", "Người dùng không cho phép", null);

    private static string Short(string s)
    {
        var flat = s.ReplaceLineEndings(" ").Trim();
        // A 200-character message keeps its first 140 characters plus "…", 141 in all.
        return flat.Length <= 140 ? flat : flat[..140] + "…";
    }
}
