/*
 * Defines the shapes used by the studio: stored chat messages, strategy versions, parameters for
 * saving a strategy, attachments, send results, and an error that carries a code. String
 * properties default to empty strings rather than null. Fields that a caller may leave out, such
 * as the strategy Id, Note, Source and Tags, are nullable.
 */
namespace TelriDex.MetaKit.AI.Studio;

// -- DB rows -----------------------------------------------------------------

public sealed class ChatMessageModel
{
    public string Id { get; set; } = "";
    public string Role { get; set; } = "user";               // "user" | "assistant"
    /// <summary>
    /// The timestamp is stored as a string and stays empty until it is set.
    /// </summary>
    public string CreatedAt { get; set; } = "";
    public List<MessagePartModel> Parts { get; set; } = new();
    /// <summary>Per-message token usage. Null while still streaming or pre-migration.</summary>
    public TokenUsageModel? Usage { get; set; }
    /// <summary>Human feedback: 1 thumbs-up, -1 thumbs-down, 0 unrated.</summary>
    public int Rating { get; set; }
    public string? Error { get; set; }
}

public sealed class StrategyVersionModel
{
    public string Id { get; set; } = "";
    public string StrategyId { get; set; } = "";
    public string Code { get; set; } = "";
    public string CreatedAt { get; set; } = "";
    /// <summary>
    /// A stored version defaults to "user" as its source, while the save parameters below leave
    /// Source null.
    /// </summary>
    public string Source { get; set; } = "user";             // "user" | "agent"
    public int Number { get; set; }
    public string? Note { get; set; }
}

public sealed class SaveStrategyParamsModel
{
    public string? Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// A strategy's purpose is "filter" unless the caller sets another value.
    /// </summary>
    public string Purpose { get; set; } = "filter";
    public string Code { get; set; } = "";
    public string? Note { get; set; }
    public string? Source { get; set; }
    public string? ConversationId { get; set; }
    public string? Description { get; set; }
    /// <summary>
    /// A null list here is different from an empty one: null means no tags were given.
    /// </summary>
    public List<string>? Tags { get; set; }
}

// -- Studio service surface --------------------------------------------------

public sealed class AttachmentModel
{
    public string Name { get; set; } = "";
    public string Content { get; set; } = "";
}

public sealed class SendResultModel
{
    public string TurnId { get; set; } = "";
    public string MessageId { get; set; } = "";
}

/// <summary>Code-carrying error surfaced to the renderer.</summary>
public sealed class StudioException : Exception
{
    /// <summary>
    /// The message goes to the base Exception, and Code is kept alongside it for the renderer to
    /// read.
    /// </summary>
    public StudioException(string code, string message) : base(message) => Code = code;
    public string Code { get; }
}
