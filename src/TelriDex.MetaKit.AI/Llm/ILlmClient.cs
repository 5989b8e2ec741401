namespace TelriDex.MetaKit.AI.Llm;

/// <summary>
/// Kind of one input/output item in the conversation sent to the model.
/// </summary>
public enum LlmItemKind
{
    User,
    Assistant,
    /// <summary>
    /// Reasoning is kept as its own kind, separate from Assistant text.
    /// </summary>
    Reasoning,
    FunctionCall,
    FunctionOutput,
}

/// <summary>
/// A provider-neutral LLM client. One call to CompleteAsync completes one turn. While the
/// model generates, streaming events are passed to the sink.
/// </summary>
public interface ILlmClient
{
    Task<LlmResult> CompleteAsync(LlmRequest request, ILlmStreamSink sink, CancellationToken ct);
}

/// <summary>Receives streaming events while the model generates one turn.</summary>
public interface ILlmStreamSink
{
    void OnTextDelta(string delta);
    void OnReasoningDelta(string delta);
    /// <summary>
    /// Arguments arrive as fragments keyed by callId, so parallel calls can be told apart.
    /// </summary>
    void OnToolCallStarted(string callId, string name);
    void OnToolCallArgumentsDelta(string callId, string delta);
}
