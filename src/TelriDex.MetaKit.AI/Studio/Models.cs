/*
 * Data shapes the studio stores in studio.db and exchanges with its front end: conversations,
 * message parts, strategies, usage, send parameters, suggestions and streamed turn events. All are
 * mutable classes with settable properties and non-null defaults for required strings, so
 * serializers and the database readers can fill them field by field. The only logic is the
 * conversion from LlmUsage in TokenUsageModel.From and the quota percentage in UsageModel.Percent.
 */
using TelriDex.MetaKit.AI.Llm;

namespace TelriDex.MetaKit.AI.Studio;

/// <summary>
/// The timestamps are strings. StudioDatabase writes them in round-trip ("o") format and orders
/// conversations by them as text.
/// </summary>
public sealed class ConversationModel
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string CreatedAt { get; set; } = "";
    public string UpdatedAt { get; set; } = "";
    public bool Pinned { get; set; }
    public string? StrategyId { get; set; }
    public string EditorCode { get; set; } = "";
    public string? Purpose { get; set; }
    /// <summary>Only filled by <c>GetConversation(id, true)</c>.</summary>
    public List<ChatMessageModel>? Messages { get; set; }
}

/// <summary>One part of a message: "text", "reasoning", "attachment" or "tool" (a call with its outcome).</summary>
public sealed class MessagePartModel
{
    /// <summary>
    /// A part without an explicit type is treated as plain text. Name, CallId, Arguments, Output,
    /// Status, Summary and RunId are used only by tool parts.
    /// </summary>
    public string Type { get; set; } = "text";
    public string? Text { get; set; }
    public string? Name { get; set; }
    public string? CallId { get; set; }
    public string? Arguments { get; set; }
    public string? Output { get; set; }
    public string? Status { get; set; }
    public string? Summary { get; set; }
    public string? RunId { get; set; }
}

public sealed class TokenUsageModel
{
    public int Input { get; set; }
    public int CachedInput { get; set; }
    public int Output { get; set; }
    public int Reasoning { get; set; }
    public int Total { get; set; }

    /// <summary>
    /// A field-by-field copy, so the stored usage matches the model's token counts exactly.
    /// </summary>
    public static TokenUsageModel From(LlmUsage u) => new()
    {
        Input = u.Input, CachedInput = u.CachedInput, Output = u.Output, Reasoning = u.Reasoning, Total = u.Total,
    };
}

public sealed class StrategyModel
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// This default applies only to objects built in memory. Rows read from the database always
    /// carry their stored purpose.
    /// </summary>
    public string Purpose { get; set; } = "filter";
    public string? Description { get; set; }
    public List<string> Tags { get; set; } = new();
    public string CreatedAt { get; set; } = "";
    public string UpdatedAt { get; set; } = "";
    /// <summary>Newest first.</summary>
    public List<StrategyVersionModel> Versions { get; set; } = new();
    /// <summary>
    /// Filled by the latestRun callback that ListStrategies receives, and left null when that
    /// callback returns null.
    /// </summary>
    public object? LatestRun { get; set; }
}

/// <summary>AI quota of the account, as the usage endpoint reports it.</summary>
public sealed class UsageModel
{
    public int Level { get; set; }
    public string PeriodStart { get; set; } = "";
    public string PeriodEnd { get; set; } = "";
    public long TokensUsed { get; set; }
    public long TokenLimit { get; set; }
    public int Requests { get; set; }
    /// <summary>
    /// Rounded to one decimal place. For example, 1,234 of 10,000 tokens gives 12.3. A zero or
    /// negative limit gives 0 instead of dividing by zero, and usage beyond the limit gives more
    /// than 100.
    /// </summary>
    public double Percent => TokenLimit <= 0 ? 0 : Math.Round(100.0 * TokensUsed / TokenLimit, 1);
}

public sealed class SendParamsModel
{
    public string ConversationId { get; set; } = "";
    public string Text { get; set; } = "";
    public List<AttachmentModel>? Attachments { get; set; }
    /// <summary>Editor content when the user sends (saved to the conversation first).</summary>
    public string? EditorCode { get; set; }
    public string? ActiveSymbol { get; set; }
}

public sealed class SuggestionModel
{
    public string Title { get; set; } = "";
    public string Prompt { get; set; } = "";
    public string Purpose { get; set; } = "";
}

/// <summary>
/// One step of a turn pushed as <c>ai.stream</c>: turn.started, text.delta, reasoning.delta, tool.started,
/// tool.arguments, tool.progress, tool.approval, tool.completed, code.applied, strategy.saved, turn.completed,
/// turn.cancelled, turn.error.
/// </summary>
public sealed class AiStreamEventModel
{
    /// <summary>
    /// Takes one of the event names listed above. Which of the optional fields are set depends on
    /// the type.
    /// </summary>
    public string Type { get; set; } = "";
    public string ConversationId { get; set; } = "";
    public string TurnId { get; set; } = "";
    public string? MessageId { get; set; }
    public string? Delta { get; set; }
    public string? CallId { get; set; }
    public string? Name { get; set; }
    public string? Title { get; set; }
    public string? Message { get; set; }
    public string? Description { get; set; }
    public string? Kind { get; set; }
    public string? Status { get; set; }
    public string? Summary { get; set; }
    public string? RunId { get; set; }
    public string? Code { get; set; }
    public string? PreviousCode { get; set; }
    public string? VersionId { get; set; }
    public string? StrategyId { get; set; }
    public int? LinesChanged { get; set; }
    public TokenUsageModel? Usage { get; set; }
    public string? Error { get; set; }
}
