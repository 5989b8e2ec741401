/*
 * Runs a chat turn as a loop between the model and the tools. Send checks the user and the input,
 * registers the turn under a lock, saves the user message and starts RunTurnAsync in the
 * background. Each step sends the stored history plus everything produced so far in the turn,
 * streams deltas through Sink into the assistant message, runs the returned tool calls one at a
 * time and appends their outputs. The loop ends when the model makes no tool calls. Tool approvals
 * wait on a TaskCompletionSource that ApproveTool completes. Stop cancels the turn's token, which
 * ends model calls, approvals and runs.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using TelriDex.MetaKit.AI.Knowledge;
using TelriDex.MetaKit.AI.Llm;
using TelriDex.MetaKit.AI.Studio;
using TelriDex.MetaKit.Core.Auth;
using TelriDex.MetaKit.Core.Settings;

namespace TelriDex.MetaKit.AI.Agent;

/// <summary>
/// Runs the turns of the studio: <see cref="Send"/> answers at once with the turn and message ids, then the turn runs in the
/// background — the model streams, its tool calls run (with the user's approval where they act on AmiBroker) and go back
/// to it until it stops. Every step is raised as <see cref="Stream"/> (the app pushes it as <c>ai.stream</c>).
/// </summary>
public sealed class StudioAgent
{
    /// <summary>
    /// Caps model calls per turn; the sixteenth completed step is the last, and reaching the next
    /// one throws ai.tooManySteps.
    /// </summary>
    private const int MaxSteps = 16;
    /// <summary>
    /// Total tries for one model call, counting the first one.
    /// </summary>
    private const int MaxAttempts = 3;

    private readonly StudioDatabase _db;
    private readonly ILlmClient _llm;
    private readonly AgentTools _tools;
    private readonly AuthService _auth;
    private readonly SettingsStore _settings;
    private readonly ILogger<StudioAgent> _log;
    /// <summary>
    /// Guards _turns; every read and write of that dictionary takes this lock.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<string, Turn> _turns = new();
    /// <summary>
    /// Pending approvals keyed by tool call id; each entry holds the tool name so an "always"
    /// answer can be stored by name.
    /// </summary>
    private readonly ConcurrentDictionary<string, (string Name, TaskCompletionSource<bool> Decision)> _approvals = new();
    /// <summary>
    /// Tool names the user allowed permanently; held only in memory.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _alwaysAllowed = new();

    public StudioAgent(StudioDatabase db, ILlmClient llm, AgentTools tools, AuthService auth, SettingsStore settings, ILogger<StudioAgent> log)
    {
        _db = db;
        _llm = llm;
        _tools = tools;
        _auth = auth;
        _settings = settings;
        _log = log;
    }

    public event Action<AiStreamEventModel>? Stream;

    private sealed record Turn(string Id, string ConversationId, string MessageId, CancellationTokenSource Cts);

    public bool IsBusy(string conversationId)
    {
        lock (_gate) return _turns.Values.Any(t => t.ConversationId == conversationId);
    }

    /// <summary>
    /// Returns as soon as the user message is stored; the answer arrives only through Stream events
    /// tagged with the returned ids.
    /// </summary>
    public SendResultModel Send(SendParamsModel p)
    {
        if (!_auth.IsLoggedIn)
            throw new StudioException("ai.notLoggedIn", "Cần đăng nhập TelriDex để dùng Quant AI.");
        // Membership is read with the null-forgiving operator, so this check relies on a logged-in
        // user having membership data.
        if (!AuthService.ToView(_auth.Membership!).AiAllowed)
            throw new StudioException("ai.forbidden", "Quant AI dành cho gói PROFESSIONAL trở lên còn hạn.");
        string text = p.Text?.Trim() ?? "";
        var attachments = p.Attachments ?? new();
        if (text.Length == 0 && attachments.Count == 0)
            throw new StudioException("ai.empty", "Chưa có nội dung để gửi.");
        var conversation = _db.GetConversation(p.ConversationId, false)
                           ?? throw new StudioException("ai.conversationNotFound", "Không tìm thấy hội thoại.");

        Turn turn;
        // The busy check and the registration share one lock, so two concurrent sends to the same
        // conversation cannot both start a turn.
        lock (_gate)
        {
            if (_turns.Values.Any(t => t.ConversationId == conversation.Id))
                throw new StudioException("ai.busy", "Hội thoại đang chạy — chờ xong hoặc bấm Dừng.");
            turn = new Turn(NewId(), conversation.Id, NewId(), new CancellationTokenSource());
            _turns[turn.Id] = turn;
        }

        try
        {
            // Editor code sent with the message replaces the stored code, and the in-memory
            // conversation is updated too, so this turn starts from it.
            if (p.EditorCode is not null)
            {
                _db.SaveEditor(conversation.Id, p.EditorCode, null);
                conversation.EditorCode = p.EditorCode;
            }
            var user = new ChatMessageModel { Id = NewId(), Role = "user", CreatedAt = DateTime.Now.ToString("o") };
            if (text.Length > 0) user.Parts.Add(new MessagePartModel { Type = "text", Text = text });
            user.Parts.AddRange(attachments.Select(a => new MessagePartModel { Type = "attachment", Name = a.Name, Text = a.Content }));
            _db.SaveMessage(conversation.Id, user);
        }
        catch
        {
            // If storing fails, the registration is undone so the conversation is not left busy
            // with no turn running.
            lock (_gate) _turns.Remove(turn.Id);
            throw;
        }

        // Not awaited; RunTurnAsync catches its own errors and reports them as events.
        _ = Task.Run(() => RunTurnAsync(turn, conversation, p.ActiveSymbol));
        return new SendResultModel { TurnId = turn.Id, MessageId = turn.MessageId };
    }

    /// <summary>
    /// Does nothing if the turn has already finished and been removed.
    /// </summary>
    public void Stop(string turnId)
    {
        lock (_gate)
            if (_turns.TryGetValue(turnId, out var turn)) turn.Cts.Cancel();
    }

    /// <param name="always">With approve: later calls of the same tool run without asking (until the app restarts).</param>
    public void ApproveTool(string callId, bool approve, bool always)
    {
        // Throws when the call is not waiting, for example after the turn was stopped or the
        // approval was already answered.
        if (!_approvals.TryGetValue(callId, out var pending))
            throw new StudioException("ai.approvalNotFound", "Yêu cầu duyệt không còn chờ.");
        // "Always" is stored only for an approval, never for a denial.
        if (approve && always) _alwaysAllowed[pending.Name] = true;
        // TrySetResult means a second answer to the same call is ignored rather than thrown.
        pending.Decision.TrySetResult(approve);
    }

    private async Task RunTurnAsync(Turn turn, ConversationModel conversation, string? activeSymbol)
    {
        var ct = turn.Cts.Token;
        var assistant = new ChatMessageModel { Id = turn.MessageId, Role = "assistant", CreatedAt = DateTime.Now.ToString("o") };
        var usage = new LlmUsage();
        var sink = new Sink(this, turn, assistant);
        // Set while a tool runs, so the progress and code.applied callbacks tag their events with
        // that tool's call id.
        string? currentCall = null;
        var ctx = new ToolContext
        {
            ConversationId = conversation.Id,
            TurnId = turn.Id,
            StrategyId = conversation.StrategyId,
            Purpose = conversation.Purpose,
            ActiveSymbol = activeSymbol,
            EditorCode = conversation.EditorCode,
            RequestApproval = (callId, name, title, description) => WaitApprovalAsync(turn, callId, name, title, description),
            Progress = (kind, message) => Emit(turn, "tool.progress", e => { e.CallId = currentCall; e.Kind = kind; e.Message = message; }),
            CodeApplied = (code, previous, purpose, lines) => Emit(turn, "code.applied", e =>
            {
                e.CallId = currentCall; e.Code = code; e.PreviousCode = previous; e.Kind = purpose; e.LinesChanged = lines;
            }),
        };

        Emit(turn, "turn.started", _ => { });
        try
        {
            var settings = _settings.Current.Ai;
            // The history is loaded once; later steps append to this same list instead of
            // reloading from the database.
            var input = History(_db.Messages(conversation.Id));
            for (int step = 0; ; step++)
            {
                if (step == MaxSteps)
                    throw new StudioException("ai.tooManySteps", "AI đã dùng quá nhiều bước trong một lượt — hãy chia nhỏ yêu cầu.");
                var request = new LlmRequest
                {
                    Model = settings.Model,
                    ReasoningEffort = settings.ReasoningEffort,
                    Instructions = Instructions(ctx),
                    Input = input,
                    Tools = _tools.Definitions.ToList(),
                };
                LlmResult result = await CompleteAsync(request, sink, ct);
                usage.Add(result.Usage);
                // The model's own output items must stay in the input, so the next request pairs
                // each function output with its call.
                input.AddRange(result.Output);
                // An incomplete result is recorded but does not stop the turn if the model also
                // asked for tools.
                if (result.Status == "incomplete")
                    assistant.Error = "incomplete:" + result.IncompleteReason;
                if (result.ToolCalls.Count == 0) break;

                // Tool calls run one after another, in the model's order, and each sees the
                // context changes made by the one before it.
                foreach (var call in result.ToolCalls)
                {
                    currentCall = call.CallId;
                    var part = sink.ToolPart(call);
                    var outcome = await RunToolAsync(call, ctx, ct);
                    (part.Output, part.Status, part.Summary, part.RunId) = (outcome.Output, outcome.Status, outcome.Summary, outcome.RunId);
                    Emit(turn, "tool.completed", e =>
                    {
                        e.CallId = call.CallId; e.Name = call.Name; e.Status = outcome.Status; e.Summary = outcome.Summary; e.RunId = outcome.RunId;
                        e.StrategyId = ctx.StrategyId;
                    });
                    input.Add(LlmItem.FunctionOutput(call.CallId, outcome.Output));
                }
                currentCall = null;
            }
            assistant.Usage = TokenUsageModel.From(usage);
            _db.SaveMessage(conversation.Id, assistant);
            // Removed before turn.completed is emitted, so a client that checks IsBusy on that
            // event sees the conversation as free.
            lock (_gate) _turns.Remove(turn.Id); // not busy once the page hears the turn end
            Emit(turn, "turn.completed", e => { e.Usage = assistant.Usage; e.Status = assistant.Error is null ? "completed" : "incomplete"; e.StrategyId = ctx.StrategyId; });
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            Finish(turn, assistant, usage, "cancelled", "turn.cancelled", "Đã dừng.");
        }
        catch (Exception ex)
        {
            // Expected failures carry their own codes and are not logged as errors; anything else
            // is logged and reported with the code "internal".
            if (ex is not (StudioException or LlmException)) _log.LogError(ex, "Lượt AI {Turn} lỗi", turn.Id);
            string code = ex switch { StudioException s => s.Code, LlmException l => "ai." + l.Code, _ => "internal" };
            Finish(turn, assistant, usage, ex.Message, "turn.error", ex.Message, code);
        }
        finally
        {
            // Disposed only after the turn has left _turns, so Stop cannot find a disposed source
            // under the lock.
            turn.Cts.Dispose();
        }
    }

    /// <summary>
    /// Saves whatever the assistant produced so far, together with the error. A failed save is only
    /// logged, so the closing event is still sent.
    /// </summary>
    private void Finish(Turn turn, ChatMessageModel assistant, LlmUsage usage, string error, string type, string message, string? code = null)
    {
        assistant.Error = error;
        assistant.Usage = TokenUsageModel.From(usage);
        lock (_gate) _turns.Remove(turn.Id);
        try { _db.SaveMessage(turn.ConversationId, assistant); }
        catch (Exception ex) { _log.LogWarning(ex, "Không lưu được tin nhắn AI {Message}", assistant.Id); }
        Emit(turn, type, e => { e.Error = message; e.Kind = code; e.Usage = assistant.Usage; });
    }

    /// <summary>One model call; retries what the client marks retryable while nothing of this call has streamed yet.</summary>
    private async Task<LlmResult> CompleteAsync(LlmRequest request, Sink sink, CancellationToken ct)
    {
        // Streamed is reset before each attempt, so a retry happens only when nothing was
        // streamed; a retry after partial output would duplicate text already shown.
        for (int attempt = 1; ; attempt++)
        {
            sink.Streamed = false;
            try
            {
                return await _llm.CompleteAsync(request, sink, ct);
            }
            catch (LlmException ex) when (ex.Retryable && !sink.Streamed && attempt < MaxAttempts)
            {
                // Without a server hint, the wait is 2 seconds after the first attempt and 4 after
                // the second; any wait is capped at 30 seconds and can be cancelled.
                var wait = ex.RetryAfter ?? TimeSpan.FromSeconds(2 * attempt);
                _log.LogInformation("AI lỗi {Code}, thử lại sau {Wait}", ex.Code, wait);
                await Task.Delay(wait > TimeSpan.FromSeconds(30) ? TimeSpan.FromSeconds(30) : wait, ct);
            }
        }
    }

    private async Task<ToolOutcome> RunToolAsync(LlmToolCall call, ToolContext ctx, CancellationToken ct)
    {
        try
        {
            // Blank arguments become an empty object; valid JSON that is not an object, such as an
            // array, gives null and is reported below.
            var args = string.IsNullOrWhiteSpace(call.Arguments) ? new JsonObject() : JsonNode.Parse(call.Arguments) as JsonObject;
            if (args is null) return ToolOutcome.Error("Tham số công cụ phải là một đối tượng JSON.");
            return await _tools.ExecuteAsync(call, args, ctx, ct);
        }
        catch (JsonException ex)
        {
            return ToolOutcome.Error("Tham số công cụ không phải JSON hợp lệ: " + ex.Message);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _log.LogInformation(ex, "Công cụ {Tool} lỗi", call.Name);
            return ToolOutcome.Error("Công cụ " + call.Name + " lỗi: " + ex.Message);
        }
    }

    private async Task<bool> WaitApprovalAsync(Turn turn, string callId, string name, string title, string description)
    {
        // A tool allowed earlier with "always" skips the prompt and emits no approval event.
        if (_alwaysAllowed.ContainsKey(name)) return true;
        // Continuations run asynchronously, so ApproveTool returns at once instead of running the
        // rest of the turn on its caller's thread.
        var decision = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before the event is emitted, so an immediate answer from the client still
        // finds the pending entry.
        _approvals[callId] = (name, decision);
        try
        {
            Emit(turn, "tool.approval", e => { e.CallId = callId; e.Name = name; e.Title = title; e.Description = description; e.Status = "waiting"; });
            // The turn token makes Stop end the wait with a cancellation; the finally block always
            // removes the entry.
            return await decision.Task.WaitAsync(turn.Cts.Token);
        }
        finally
        {
            _approvals.TryRemove(callId, out _);
        }
    }

    private static string Instructions(ToolContext ctx)
    {
        var sb = new StringBuilder(SystemPrompt.Default);
        // Adds today's date, the symbol being viewed, whether a strategy is linked, the purpose
        // and the full editor code to the fixed system prompt.
        sb.Append("\n\n# Ngữ cảnh hiện tại\n- Hôm nay: ").Append(DateTime.Now.ToString("dd/MM/yyyy"));
        if (ctx.ActiveSymbol is { Length: > 0 }) sb.Append("\n- Mã người dùng đang xem: ").Append(ctx.ActiveSymbol);
        if (ctx.StrategyId is not null) sb.Append("\n- Hội thoại gắn với chiến lược đã lưu (save_strategy sẽ thêm phiên bản mới).");
        if (ctx.Purpose is { Length: > 0 }) sb.Append("\n- Mục đích code: ").Append(ctx.Purpose);
        sb.Append(ctx.EditorCode.Trim().Length == 0
            ? "\n- Editor đang trống."
            : "\n- Code hiện có trong editor của người dùng (dòng đánh số từ 1):\n<editor>\n" + ctx.EditorCode + "\n</editor>");
        return sb.ToString();
    }

    /// <summary>The stored messages as model input: user text with attachments, assistant text, tool calls with their outputs.</summary>
    internal static List<LlmItem> History(IEnumerable<ChatMessageModel> messages)
    {
        // Each user message becomes one input item, with attachments appended in fences. Other
        // messages add their text parts and their tool parts as call and output pairs. Reasoning
        // parts, empty text parts and tool parts without an output, such as a tool stopped midway,
        // are left out.
        var items = new List<LlmItem>();
        foreach (var m in messages)
        {
            if (m.Role == "user")
            {
                var sb = new StringBuilder();
                foreach (var part in m.Parts)
                {
                    if (part.Type == "text") sb.Append(part.Text);
                    else if (part.Type == "attachment") sb.Append("\n\nTệp đính kèm \"").Append(part.Name).Append("\":\n```\n").Append(part.Text).Append("\n```");
                }
                items.Add(LlmItem.User(sb.ToString().Trim()));
                continue;
            }
            foreach (var part in m.Parts)
            {
                if (part.Type == "text" && !string.IsNullOrEmpty(part.Text)) items.Add(LlmItem.Assistant(part.Text));
                else if (part.Type == "tool" && part.CallId is not null && part.Output is not null)
                {
                    items.Add(LlmItem.FunctionCall(part.CallId, part.Name ?? "", part.Arguments ?? "{}"));
                    items.Add(LlmItem.FunctionOutput(part.CallId, part.Output));
                }
            }
        }
        return items;
    }

    private void Emit(Turn turn, string type, Action<AiStreamEventModel> fill)
    {
        // Every event carries the conversation, turn and message ids, so the client can route it.
        var e = new AiStreamEventModel { Type = type, ConversationId = turn.ConversationId, TurnId = turn.Id, MessageId = turn.MessageId };
        fill(e);
        // A subscriber failure is only logged, so the turn goes on.
        try { Stream?.Invoke(e); }
        catch (Exception ex) { _log.LogWarning(ex, "Không đẩy được sự kiện {Type}", type); }
    }

    /// <summary>
    /// Keeps the first 12 hex digits of a new GUID.
    /// </summary>
    private static string NewId() => Guid.NewGuid().ToString("N")[..12];

    /// <summary>Streams the model's deltas as events and collects them into the parts of the assistant message.</summary>
    private sealed class Sink(StudioAgent agent, Turn turn, ChatMessageModel message) : ILlmStreamSink
    {
        /// <summary>
        /// Set by any delta or tool start and reset by CompleteAsync before each attempt; it tells
        /// the retry logic whether output has already reached the client.
        /// </summary>
        public bool Streamed { get; set; }

        public void OnTextDelta(string delta) => Append("text", "text.delta", delta);

        public void OnReasoningDelta(string delta) => Append("reasoning", "reasoning.delta", delta);

        public void OnToolCallStarted(string callId, string name)
        {
            Streamed = true;
            message.Parts.Add(new MessagePartModel { Type = "tool", CallId = callId, Name = name, Status = "running" });
            agent.Emit(turn, "tool.started", e => { e.CallId = callId; e.Name = name; e.Title = AgentTools.TitleOf(name); });
        }

        public void OnToolCallArgumentsDelta(string callId, string delta)
        {
            Streamed = true;
            agent.Emit(turn, "tool.arguments", e => { e.CallId = callId; e.Delta = delta; });
        }

        /// <summary>
        /// Finds the part created when the call was streamed. If the client never reported a start,
        /// it creates one now (which also emits tool.started) and takes the part just added at the
        /// end.
        /// </summary>
        public MessagePartModel ToolPart(LlmToolCall call)
        {
            var part = message.Parts.FirstOrDefault(p => p.Type == "tool" && p.CallId == call.CallId);
            if (part is null)
            {
                OnToolCallStarted(call.CallId, call.Name);
                part = message.Parts[^1];
            }
            part.Arguments = call.Arguments;
            return part;
        }

        private void Append(string type, string eventType, string delta)
        {
            // Empty deltas are ignored, so they neither mark the call as streamed nor create a
            // part.
            if (delta.Length == 0) return;
            Streamed = true;
            // Consecutive deltas of the same type are merged into the last part. For example, text
            // "Hel" then "lo" gives one part "Hello", while a reasoning delta in between starts a
            // new part.
            if (message.Parts.Count > 0 && message.Parts[^1].Type == type) message.Parts[^1].Text += delta;
            else message.Parts.Add(new MessagePartModel { Type = type, Text = delta });
            agent.Emit(turn, eventType, e => e.Delta = delta);
        }
    }
}
