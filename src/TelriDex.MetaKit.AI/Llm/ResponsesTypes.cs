/*
 * Defines the data passed to and from a language model: conversation items, the request,
 * normalized tool calls, token usage, the result, a streaming sink that does nothing, and an error
 * type. An LlmRequest carries a list of LlmItem values as its input. An LlmResult collects output
 * items and tool calls, and it derives its text from the assistant items. LlmUsage sums counters
 * across several calls through Add, and LlmException records whether a failed call may be retried
 * and after what delay.
 */
using System.Text.Json.Nodes;

namespace TelriDex.MetaKit.AI.Llm;

// -------------------------------------------------------------------------
// Request/response models for the OpenAI Responses API subset the AI Studio
// uses.
// -------------------------------------------------------------------------

/// <summary>Conversation state item. A tagged sum type modelled with a kind discriminator.</summary>
public sealed class LlmItem
{
    public LlmItemKind Kind { get; set; }
    public string? Text { get; set; }                       // user | assistant
    public string? CallId { get; set; }                     // functionCall | functionOutput
    public string? Name { get; set; }                       // functionCall
    public string? Arguments { get; set; }                  // functionCall (JSON text)
    public string? Output { get; set; }                     // functionOutput
    public JsonObject? Raw { get; set; }                    // reasoning — replayed verbatim
    /// <summary>User items only: true for engine-authored continuation prompts the UI must not show.</summary>
    public bool Internal { get; set; }

    /// <summary>
    /// Only the User factory sets Internal; the other factories leave it false, so those items
    /// always stay visible.
    /// </summary>
    public static LlmItem User(string text, bool isInternal = false) => new() { Kind = LlmItemKind.User, Text = text, Internal = isInternal };
    public static LlmItem Assistant(string text) => new() { Kind = LlmItemKind.Assistant, Text = text };
    public static LlmItem FunctionOutput(string callId, string output) => new() { Kind = LlmItemKind.FunctionOutput, CallId = callId, Output = output };
    public static LlmItem FunctionCall(string callId, string name, string arguments) => new() { Kind = LlmItemKind.FunctionCall, CallId = callId, Name = name, Arguments = arguments };
}

public sealed class LlmRequest
{
    public required string Model { get; init; }
    public required string Instructions { get; init; }
    public required List<LlmItem> Input { get; init; }
    public List<ToolDefinition> Tools { get; init; } = new();
    /// <summary>
    /// The reasoning effort is "medium" unless the caller sets it in the initializer.
    /// </summary>
    public string ReasoningEffort { get; init; } = "medium";
    public int? MaxOutputTokens { get; init; }
    /// <summary>
    /// Parallel tool calls are off by default because a bool defaults to false.
    /// </summary>
    public bool ParallelToolCalls { get; init; }
}

/// <summary>Normalized tool call the engine dispatches.</summary>
public sealed record LlmToolCall(string CallId, string Name, string Arguments);

public sealed class LlmUsage
{
    public int Input { get; set; }
    public int CachedInput { get; set; }
    public int Output { get; set; }
    public int Reasoning { get; set; }
    public int Total { get; set; }

    /// <summary>
    /// A null argument is ignored, so a caller can pass usage that may be absent without checking
    /// it first; each counter is added field by field.
    /// </summary>
    public void Add(LlmUsage? other)
    {
        if (other is null) return;
        Input += other.Input;
        CachedInput += other.CachedInput;
        Output += other.Output;
        Reasoning += other.Reasoning;
        Total += other.Total;
    }
}

public sealed class LlmResult
{
    /// <summary>
    /// Text is recomputed on every read by joining the Text of the assistant items in order, with
    /// no separator; a null Text adds nothing. For example, Assistant("Hi "), a function call and
    /// then Assistant("there") give "Hi there", and a result with no assistant items gives "".
    /// </summary>
    public string Text => string.Concat(Output.Where(o => o.Kind == LlmItemKind.Assistant).Select(o => o.Text));
    public List<LlmItem> Output { get; } = new();
    public List<LlmToolCall> ToolCalls { get; } = new();
    /// <summary>
    /// A result counts as completed unless the code that fills it sets another status.
    /// </summary>
    public string Status { get; set; } = "completed";        // completed | incomplete | failed
    public string? IncompleteReason { get; set; }
    public LlmUsage Usage { get; set; } = new();
}

/// <summary>No-op sink used when a caller doesn't care about streaming deltas.</summary>
public sealed class NullStreamSink : ILlmStreamSink
{
    /// <summary>
    /// The sink holds no state, so a single shared instance serves every caller.
    /// </summary>
    public static readonly NullStreamSink Instance = new();
    public void OnTextDelta(string delta) { }
    public void OnReasoningDelta(string delta) { }
    public void OnToolCallStarted(string callId, string name) { }
    public void OnToolCallArgumentsDelta(string callId, string delta) { }
}

public sealed class LlmException : Exception
{
    /// <summary>
    /// Unless the caller passes them, retryable is false and the HTTP-style status and retry delay
    /// stay null.
    /// </summary>
    public LlmException(string code, string message, bool retryable = false, int? status = null, TimeSpan? retryAfter = null)
        : base(message)
    {
        Code = code;
        Retryable = retryable;
        Status = status;
        RetryAfter = retryAfter;
    }
    public string Code { get; }
    public bool Retryable { get; }
    public int? Status { get; }
    public TimeSpan? RetryAfter { get; }
}
