namespace TelriDex.MetaKit.AI.Agent;

/// <summary>
/// Ngữ cảnh thao tác hiện tại của cuộc trò chuyện — <c>StrategyId</c> được giữ qua các bước.
/// </summary>
public sealed class ToolContext
{
    /// <summary>Cuộc trò chuyện đang xử lý.</summary>
    public required string ConversationId { get; init; }

    /// <summary>Lượt hiện tại trong cuộc trò chuyện.</summary>
    public required string TurnId { get; init; }

    /// <summary>Chiến lược đang làm việc lúc này.</summary>
    public string? StrategyId { get; set; }

    /// <summary>Mục đích 1 dòng gắn vào mã sắp ghi.</summary>
    public string? Purpose { get; set; }

    /// <summary>
    /// Set only when the context is built, so tools cannot change it during the turn, unlike
    /// StrategyId and Purpose, which carry between steps.
    /// </summary>
    public string? ActiveSymbol { get; init; }

    /// <summary>Cờ cho biết mã đã được sửa trong lượt này.</summary>
    public bool CodeEdited { get; set; }

    /// <summary>Nội dung mã đang có trong editor của người dùng.</summary>
    public string EditorCode { get; set; } = "";

    /// <summary>Hỏi người dùng duyệt một thao tác.</summary>
    public required Func<string, string, string, string, Task<bool>> RequestApproval { get; init; }

    /// <summary>Báo tiến trình cho giao diện.</summary>
    public required Action<string, string> Progress { get; init; }

    /// <summary>
    /// Tool ghi mã vào editor → báo để giao diện nạp mã mới.
    /// </summary>
    public required Action<string, string, string, int> CodeApplied { get; init; }

    /// <summary>runId các lần chạy trong lượt.</summary>
    public List<string> RunIds { get; } = [];
}
