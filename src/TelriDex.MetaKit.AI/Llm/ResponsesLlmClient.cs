/*
 * Sends one model turn as a streamed POST and turns the server-sent event stream into an
 * LlmResult, passing live text, reasoning and tool-call fragments to the sink as they arrive.
 * CompleteAsync takes the access token, serializes the request through BuildBody, and on success
 * hands the body stream to ReadStreamAsync. Non-success statuses go through ErrorOf, which maps
 * them to LlmException codes. ReadStreamAsync groups data lines into events and passes each parsed
 * object to Apply, which dispatches on the event type and collects finished output items through
 * AddOutput. The per-call state lives in ReadStreamAsync, while the HttpClient is shared for the
 * instance's lifetime.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using TelriDex.MetaKit.Core.Auth;
using TelriDex.MetaKit.Core.Http;

namespace TelriDex.MetaKit.AI.Llm;

/// <summary>
/// <see cref="ILlmClient"/> over the Responses API at <see cref="TelriDexEndpoints.AiEndpoint"/>: POST <c>responses</c>
/// with <c>stream: true</c>, read as server-sent events, with the user's access token.
/// </summary>
public sealed class ResponsesLlmClient : ILlmClient
{
    private readonly TelriDexEndpoints _endpoints;
    private readonly AuthService _auth;
    private readonly ILogger<ResponsesLlmClient> _log;
    private readonly HttpClient _http;

    public ResponsesLlmClient(TelriDexEndpoints endpoints, AuthService auth, ILogger<ResponsesLlmClient> log)
    {
        _endpoints = endpoints;
        _auth = auth;
        _log = log;
        // The 15-second limit covers only opening the connection. The overall Timeout is infinite
        // because a streamed answer can run as long as the model keeps generating, and a fixed
        // limit would cut it off. Stopping a turn is left to the CancellationToken.
        _http = new HttpClient(new SocketsHttpHandler { ConnectTimeout = TimeSpan.FromSeconds(15) }) { Timeout = Timeout.InfiniteTimeSpan };
    }

    public async Task<LlmResult> CompleteAsync(LlmRequest request, ILlmStreamSink sink, CancellationToken ct)
    {
        // A missing token fails before any network work, with code notLoggedIn and no retry flag.
        string token = _auth.AccessToken ?? throw new LlmException("notLoggedIn", "Cần đăng nhập TelriDex để dùng Quant AI.");
        using var message = new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri(_endpoints.AiEndpoint), "responses"))
        {
            Content = new StringContent(BuildBody(request).ToJsonString(), Encoding.UTF8, "application/json"),
        };
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));

        HttpResponseMessage response;
        try
        {
            // ResponseHeadersRead returns as soon as the headers arrive, so the event stream can
            // be read incrementally instead of buffered. Only HttpRequestException becomes the
            // retryable network error, and cancellation propagates unchanged.
            response = await _http.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, ct);
        }
        catch (HttpRequestException ex)
        {
            throw new LlmException("network", "Không kết nối được máy chủ AI: " + ex.Message, retryable: true);
        }

        // The using also covers the error path, because ErrorOf reads the body before the response
        // is disposed.
        using (response)
        {
            if (!response.IsSuccessStatusCode)
                throw await ErrorOf(response, ct);
            using var stream = await response.Content.ReadAsStreamAsync(ct);
            return await ReadStreamAsync(stream, sink, ct);
        }
    }

    internal static JsonObject BuildBody(LlmRequest r)
    {
        var input = new JsonArray();
        foreach (var item in r.Input)
        {
            // User and assistant text become message items, and tool calls and their outputs
            // become function_call and function_call_output items. Any other kind, such as a
            // reasoning item from an earlier turn, is replayed from Raw. Raw is deep-cloned
            // because a JsonNode can belong to only one parent. A null Raw adds a null element.
            input.Add(item.Kind switch
            {
                LlmItemKind.User => Message("user", "input_text", item.Text),
                LlmItemKind.Assistant => Message("assistant", "output_text", item.Text),
                LlmItemKind.FunctionCall => new JsonObject { ["type"] = "function_call", ["call_id"] = item.CallId, ["name"] = item.Name, ["arguments"] = item.Arguments },
                LlmItemKind.FunctionOutput => new JsonObject { ["type"] = "function_call_output", ["call_id"] = item.CallId, ["output"] = item.Output },
                _ => item.Raw?.DeepClone(),
            });
        }

        var tools = new JsonArray();
        foreach (var t in r.Tools)
            tools.Add(new JsonObject { ["type"] = "function", ["name"] = t.Name, ["description"] = t.Description, ["parameters"] = t.Parameters.DeepClone(), ["strict"] = false });

        // store is false, so the server keeps no conversation state. Requesting
        // reasoning.encrypted_content returns reasoning items that AddOutput keeps raw and
        // BuildBody replays through the default branch on the next request.
        var body = new JsonObject
        {
            ["model"] = r.Model,
            ["instructions"] = r.Instructions,
            ["input"] = input,
            ["reasoning"] = new JsonObject { ["effort"] = r.ReasoningEffort, ["summary"] = "auto" },
            ["parallel_tool_calls"] = r.ParallelToolCalls,
            ["store"] = false,
            ["include"] = new JsonArray("reasoning.encrypted_content"),
            ["stream"] = true,
        };
        // The tools key is left out when no tools are offered, and max_output_tokens is sent only
        // when the request sets a limit.
        if (tools.Count > 0) body["tools"] = tools;
        if (r.MaxOutputTokens is int max) body["max_output_tokens"] = max;
        return body;

        // A null text is sent as an empty string, so every message carries exactly one content
        // part.
        static JsonObject Message(string role, string type, string? text) => new()
        {
            ["type"] = "message", ["role"] = role,
            ["content"] = new JsonArray(new JsonObject { ["type"] = type, ["text"] = text ?? "" }),
        };
    }

    internal static async Task<LlmResult> ReadStreamAsync(Stream stream, ILlmStreamSink sink, CancellationToken ct)
    {
        var result = new LlmResult();
        var callIds = new Dictionary<string, string>();   // output item id → call_id
        bool finished = false;
        using var reader = new StreamReader(stream, Encoding.UTF8);
        var data = new StringBuilder();
        // Each data: line is appended, without a separator, to the pending payload. Other lines
        // such as event: are skipped, and a blank line dispatches the payload. For example,
        // "event: x", "data: {...}" and "" parse one JSON object. Data left pending when the
        // stream ends without a blank line is dropped.
        while (await reader.ReadLineAsync(ct) is { } line)
        {
            if (line.StartsWith("data:", StringComparison.Ordinal))
            {
                data.Append(line.AsSpan(5).TrimStart());
                continue;
            }
            if (line.Length > 0 || data.Length == 0) continue;
            string payload = data.ToString();
            data.Clear();
            if (payload == "[DONE]") break;
            finished |= Apply(JsonNode.Parse(payload)!.AsObject(), result, callIds, sink);
        }
        // Only a completed, incomplete or failed response event sets finished. End of stream or
        // [DONE] before one of them is treated as a retryable break, so partial output is never
        // returned as a full answer.
        if (!finished)
            throw new LlmException("stream", "Luồng trả lời của AI bị ngắt giữa chừng.", retryable: true);
        return result;
    }

    /// <summary>Applies one event; true when it ends the response.</summary>
    private static bool Apply(JsonObject e, LlmResult result, Dictionary<string, string> callIds, ILlmStreamSink sink)
    {
        switch ((string?)e["type"])
        {
            case "response.output_text.delta":
                sink.OnTextDelta((string?)e["delta"] ?? "");
                return false;
            case "response.reasoning_summary_text.delta":
            case "response.reasoning_text.delta":
                sink.OnReasoningDelta((string?)e["delta"] ?? "");
                return false;
            // Argument delta events name only the output item id. This map lets them be reported
            // under the call_id the sink saw in OnToolCallStarted, and it falls back to the
            // call_id as the key when the item has no id.
            case "response.output_item.added" when e["item"] is JsonObject { } item && (string?)item["type"] == "function_call":
                string callId = (string?)item["call_id"] ?? "";
                callIds[(string?)item["id"] ?? callId] = callId;
                sink.OnToolCallStarted(callId, (string?)item["name"] ?? "");
                return false;
            case "response.function_call_arguments.delta":
                string itemId = (string?)e["item_id"] ?? "";
                // An item id that was never mapped is passed through as the call id.
                sink.OnToolCallArgumentsDelta(callIds.GetValueOrDefault(itemId, itemId), (string?)e["delta"] ?? "");
                return false;
            case "response.output_item.done" when e["item"] is JsonObject { } done:
                AddOutput(done, result);
                return false;
            // The when clause applies to all three types, so an event without a response object
            // falls to default and does not finish the stream. An incomplete status still returns
            // true and records its reason. A failed status throws, and only a server_error code is
            // marked retryable.
            case "response.completed" or "response.incomplete" or "response.failed" when e["response"] is JsonObject { } response:
                result.Status = (string?)response["status"] ?? "completed";
                result.IncompleteReason = (string?)response["incomplete_details"]?["reason"];
                result.Usage = UsageOf(response["usage"]);
                if (result.Status == "failed")
                    throw new LlmException((string?)response["error"]?["code"] ?? "failed",
                        (string?)response["error"]?["message"] ?? "Mô hình AI báo lỗi.", retryable: (string?)response["error"]?["code"] == "server_error");
                return true;
            // A stream-level error event is never marked retryable.
            case "error":
                throw new LlmException((string?)e["code"] ?? "error", (string?)e["message"] ?? "Máy chủ AI báo lỗi.");
            default:
                return false;
        }
    }

    /// <summary>
    /// A message item concatenates only its output_text parts, and a null text joins as empty. A
    /// function call goes both into Output, for replay, and into ToolCalls, with its arguments
    /// defaulting to "{}". Reasoning is kept as a raw clone, and other item types are ignored.
    /// </summary>
    private static void AddOutput(JsonObject item, LlmResult result)
    {
        switch ((string?)item["type"])
        {
            case "message":
                string text = string.Concat((item["content"] as JsonArray ?? [])
                    .Where(c => (string?)c?["type"] == "output_text").Select(c => (string?)c?["text"]));
                result.Output.Add(LlmItem.Assistant(text));
                break;
            case "function_call":
                var call = new LlmToolCall((string?)item["call_id"] ?? "", (string?)item["name"] ?? "", (string?)item["arguments"] ?? "{}");
                result.Output.Add(LlmItem.FunctionCall(call.CallId, call.Name, call.Arguments));
                result.ToolCalls.Add(call);
                break;
            case "reasoning":
                result.Output.Add(new LlmItem { Kind = LlmItemKind.Reasoning, Raw = (JsonObject)item.DeepClone() });
                break;
        }
    }

    /// <summary>
    /// Any missing usage field, or a missing usage object, counts as 0.
    /// </summary>
    private static LlmUsage UsageOf(JsonNode? u) => new()
    {
        Input = (int?)u?["input_tokens"] ?? 0,
        CachedInput = (int?)u?["input_tokens_details"]?["cached_tokens"] ?? 0,
        Output = (int?)u?["output_tokens"] ?? 0,
        Reasoning = (int?)u?["output_tokens_details"]?["reasoning_tokens"] ?? 0,
        Total = (int?)u?["total_tokens"] ?? 0,
    };

    /// <summary>
    /// The server's error.message is taken when the body parses as JSON, and a non-JSON body is
    /// logged as is. Retry-After is read as a delta, or as its date minus the current time. A 401
    /// also notifies AuthService and ignores the server detail. Statuses 403, 429 and other client
    /// errors prefer the server detail over the default text, while 5xx shows only the status
    /// number. Only 429 and 5xx are marked retryable.
    /// </summary>
    private async Task<LlmException> ErrorOf(HttpResponseMessage response, CancellationToken ct)
    {
        string body = await response.Content.ReadAsStringAsync(ct);
        string? detail = null;
        try { detail = (string?)JsonNode.Parse(body)?["error"]?["message"]; } catch (JsonException) { }
        int status = (int)response.StatusCode;
        TimeSpan? retryAfter = response.Headers.RetryAfter?.Delta
                               ?? (response.Headers.RetryAfter?.Date is { } at ? at - DateTimeOffset.UtcNow : null);
        _log.LogInformation("AI trả {Status}: {Detail}", status, detail ?? body);
        switch (response.StatusCode)
        {
            case HttpStatusCode.Unauthorized:
                _auth.ReportUnauthorized();
                return new LlmException("unauthorized", "Phiên đăng nhập đã hết hạn — đăng nhập lại để dùng Quant AI.", status: status);
            case HttpStatusCode.Forbidden:
                return new LlmException("forbidden", detail ?? "Gói tài khoản chưa có Quant AI.", status: status);
            case HttpStatusCode.TooManyRequests:
                return new LlmException("rateLimited", detail ?? "Đã dùng hết hạn mức AI hoặc gửi quá nhanh — thử lại sau.", retryable: true, status: status, retryAfter: retryAfter);
            case >= HttpStatusCode.InternalServerError:
                return new LlmException("server", string.Format(CultureInfo.InvariantCulture, "Máy chủ AI đang lỗi ({0}).", status), retryable: true, status: status, retryAfter: retryAfter);
            default:
                return new LlmException("badRequest", detail ?? "Yêu cầu AI không hợp lệ.", status: status);
        }
    }
}
