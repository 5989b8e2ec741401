// Stand-in for the TelriDex AI model endpoint (the Responses API subset MetaKit streams, at /ai/v1/responses) and
// the account's AI usage (GET /ai/usage). Its reply is computed from the request: when the last user message carries
// a ```afl block it first calls edit_code with that code, then answers from the tool's output; otherwise it streams a
// short text answering that message. Token counts are ~4 characters a token and add up per account for /ai/usage.
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace TelriDex.Stubs.Server;

public sealed class AiUsage
{
    public const long MonthlyTokenLimit = 2_000_000;
    public ConcurrentDictionary<string, (long Tokens, int Requests)> ByAccount { get; } = new();

    public void Add(string user, long tokens) =>
        ByAccount.AddOrUpdate(user, (tokens, 1), (_, u) => (u.Tokens + tokens, u.Requests + 1));
}

public static partial class Ai
{
    [GeneratedRegex(@"```afl\s*\n(.*?)```", RegexOptions.Singleline | RegexOptions.IgnoreCase)]
    private static partial Regex AflBlock();

    public static void Map(WebApplication app)
    {
        app.MapGet("/ai/usage", (HttpContext http, Accounts accounts, AiUsage usage) =>
        {
            if (accounts.UserOf(http) is not { } user) return Results.Unauthorized();
            var (tokens, requests) = usage.ByAccount.GetValueOrDefault(user);
            var start = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            return Results.Json(new
            {
                level = 0, periodStart = start.ToString("yyyy-MM-dd"), periodEnd = start.AddMonths(1).AddDays(-1).ToString("yyyy-MM-dd"),
                tokensUsed = tokens, tokenLimit = AiUsage.MonthlyTokenLimit, requests,
            });
        });

        app.MapPost("/ai/v1/responses", async (HttpContext http, Accounts accounts, AiUsage usage) =>
        {
            if (accounts.UserOf(http) is not { } user)
            {
                http.Response.StatusCode = 401;
                await http.Response.WriteAsJsonAsync(new { error = new { message = "invalid token", code = "unauthorized" } });
                return;
            }
            var body = (await JsonNode.ParseAsync(http.Request.Body))!.AsObject();
            var input = body["input"] as JsonArray ?? [];
            if (input.Count == 0 || body["model"] is null)
            {
                http.Response.StatusCode = 400;
                await http.Response.WriteAsJsonAsync(new { error = new { message = "model and input are required", code = "invalid_request" } });
                return;
            }

            http.Response.ContentType = "text/event-stream";
            var stream = new EventStream(http.Response, "resp_" + Guid.NewGuid().ToString("N")[..16]);
            int inputTokens = Tokens(body["instructions"]?.ToString() ?? "") + Tokens(input.ToJsonString());
            int? maxOutput = (int?)body["max_output_tokens"];
            await stream.Send("response.created", new JsonObject { ["response"] = new JsonObject { ["id"] = stream.Id, ["status"] = "in_progress" } });

            int lastUser = input.Select((item, i) => (item, i)).LastOrDefault(x => (string?)x.item?["role"] == "user").i;
            string userText = string.Concat((input[lastUser]?["content"] as JsonArray ?? []).Select(c => (string?)c?["text"]));
            var since = input.Skip(lastUser + 1).ToList();
            var last = input[^1]!;
            bool offersEdit = (body["tools"] as JsonArray ?? []).Any(t => (string?)t?["name"] == "edit_code");
            var afl = AflBlock().Match(userText);

            string reasoning = "Đọc yêu cầu của người dùng";
            int outputTokens = 0;
            await stream.Reasoning(reasoning);
            string status = "completed";
            if (afl.Success && offersEdit && !since.Any(i => (string?)i?["name"] == "edit_code"))
            {
                string args = new JsonObject { ["code"] = afl.Groups[1].Value.TrimEnd() }.ToJsonString();
                outputTokens = Tokens(args);
                await stream.FunctionCall("call_" + Guid.NewGuid().ToString("N")[..12], "edit_code", args);
            }
            else
            {
                string text = (string?)last["type"] == "function_call_output"
                    ? $"Công cụ `{since.LastOrDefault(i => (string?)i?["type"] == "function_call")?["name"]}` đã chạy xong. Kết quả: {Shorten((string?)last["output"] ?? "", 300)}"
                    : $"Bạn hỏi: «{Shorten(userText, 120)}» ({userText.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length} từ). "
                      + "Đây là trả lời của máy chủ thay thế: hãy mô tả điều kiện lọc hoặc dán code AFL trong khối ```afl để mình ghi vào editor.";
                outputTokens = Tokens(text);
                if (maxOutput is int max && outputTokens > max)
                {
                    text = text[..Math.Min(text.Length, max * 4)];
                    outputTokens = max;
                    status = "incomplete";
                }
                await stream.Message(text);
            }

            int reasoningTokens = Tokens(reasoning);
            usage.Add(user, inputTokens + outputTokens + reasoningTokens);
            await stream.Send("response." + status, new JsonObject
            {
                ["response"] = new JsonObject
                {
                    ["id"] = stream.Id, ["status"] = status,
                    ["incomplete_details"] = status == "incomplete" ? new JsonObject { ["reason"] = "max_output_tokens" } : null,
                    ["usage"] = new JsonObject
                    {
                        ["input_tokens"] = inputTokens, ["input_tokens_details"] = new JsonObject { ["cached_tokens"] = 0 },
                        ["output_tokens"] = outputTokens + reasoningTokens,
                        ["output_tokens_details"] = new JsonObject { ["reasoning_tokens"] = reasoningTokens },
                        ["total_tokens"] = inputTokens + outputTokens + reasoningTokens,
                    },
                },
            });
        });
    }

    private static int Tokens(string s) => (s.Length + 3) / 4;

    private static string Shorten(string s, int max)
    {
        s = s.ReplaceLineEndings(" ").Trim();
        return s.Length <= max ? s : s[..max] + "…";
    }

    /// <summary>Server-sent events with the Responses API event names.</summary>
    private sealed class EventStream(HttpResponse response, string id)
    {
        private int _index;
        public string Id => id;

        public async Task Send(string type, JsonObject data)
        {
            data["type"] = type;
            await response.WriteAsync($"event: {type}\ndata: {data.ToJsonString()}\n\n");
            await response.Body.FlushAsync();
        }

        public async Task Reasoning(string text)
        {
            var item = new JsonObject { ["type"] = "reasoning", ["id"] = "rs_" + id, ["summary"] = new JsonArray() };
            await Send("response.output_item.added", new JsonObject { ["item"] = item.DeepClone() });
            await Send("response.reasoning_summary_text.delta", new JsonObject { ["item_id"] = "rs_" + id, ["delta"] = text });
            item["summary"] = new JsonArray(new JsonObject { ["type"] = "summary_text", ["text"] = text });
            await Send("response.output_item.done", new JsonObject { ["output_index"] = _index++, ["item"] = item });
        }

        public async Task Message(string text)
        {
            string itemId = "msg_" + id;
            await Send("response.output_item.added", new JsonObject { ["item"] = new JsonObject { ["type"] = "message", ["id"] = itemId, ["role"] = "assistant" } });
            foreach (var piece in Regex.Split(text, @"(?<=\s)"))
                if (piece.Length > 0)
                    await Send("response.output_text.delta", new JsonObject { ["item_id"] = itemId, ["delta"] = piece });
            await Send("response.output_item.done", new JsonObject
            {
                ["output_index"] = _index++,
                ["item"] = new JsonObject
                {
                    ["type"] = "message", ["id"] = itemId, ["role"] = "assistant", ["status"] = "completed",
                    ["content"] = new JsonArray(new JsonObject { ["type"] = "output_text", ["text"] = text }),
                },
            });
        }

        public async Task FunctionCall(string callId, string name, string args)
        {
            string itemId = "fc_" + id;
            JsonObject Item(string a) => new() { ["type"] = "function_call", ["id"] = itemId, ["call_id"] = callId, ["name"] = name, ["arguments"] = a };
            await Send("response.output_item.added", new JsonObject { ["item"] = Item("") });
            for (int at = 0; at < args.Length; at += 40)
                await Send("response.function_call_arguments.delta", new JsonObject { ["item_id"] = itemId, ["delta"] = args.Substring(at, Math.Min(40, args.Length - at)) });
            await Send("response.function_call_arguments.done", new JsonObject { ["item_id"] = itemId, ["arguments"] = args });
            await Send("response.output_item.done", new JsonObject { ["output_index"] = _index++, ["item"] = Item(args) });
        }
    }
}
