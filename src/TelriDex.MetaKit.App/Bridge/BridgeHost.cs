using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using TelriDex.MetaKit.Core.Common;
using Microsoft.Extensions.Logging;
using Microsoft.Web.WebView2.Core;

namespace TelriDex.MetaKit.App.Bridge;

/// <summary>
/// Giao kênh JSON-RPC 2.0 qua <c>postMessage</c> giữa React và .NET bên trong WebView2.
/// Các method được đăng ký qua <see cref="MapAsync{TParams}"/> / <see cref="Map{TParams}"/> /
/// <see cref="MapAsync{TParams}"/> / <see cref="Map{TParams}"/>. Trả lời bằng envelope
/// <c>{ "kind": "res", "id", "ok", "result" | "error" }</c>, sự kiện đẩy bằng envelope <c>{ "kind": "evt", "topic", "payload" }</c>.
/// </summary>
public sealed class BridgeHost
{
    /// <summary>Host ảo duy nhất phục vụ tài nguyên React trong production.</summary>
    public const string AppHostName = "app.metakit.local";
    /// <summary>Origin gốc của frontend đã đóng gói.</summary>
    public const string AppOrigin = "https://app.metakit.local";

    private readonly Dispatcher _dispatcher;
    private readonly ILogger _log;
    private readonly string? _devOrigin;
    private readonly Dictionary<string, Func<JsonElement, Task<object?>>> _methods =
        new(StringComparer.Ordinal);
    private readonly StreamCoalescer _coalescer;
    private CoreWebView2? _web;

    public BridgeHost(Dispatcher dispatcher, string? devOrigin, ILogger log)
    {
        _dispatcher = dispatcher;
        // Trailing slashes are trimmed so that the "/" appended in IsTrustedSource gives exactly
        // one separator.
        _devOrigin = devOrigin?.TrimEnd('/');
        _log = log;
        _coalescer = new StreamCoalescer(e => EmitNow("ai.stream", e));
    }

    /// <summary>True sau khi <see cref="Attach"/> và chưa <see cref="Detach"/>.</summary>
    public bool IsAttached => _web != null;

    // ---- Đăng ký method -------------------------------------------------

    /// <summary>Đăng ký handler bất đồng bộ có tham số JSON.</summary>
    public void MapRaw(string method, Func<JsonElement, Task<object?>> handler)
        => _methods[method] = handler;

    /// <summary>Đăng ký handler bất đồng bộ có tham số kiểu <typeparamref name="TParams"/>.</summary>
    public void MapAsync<TParams>(string method, Func<TParams, Task<object?>> handler)
        where TParams : new()
        => _methods[method] = p => handler(Parse<TParams>(p));

    /// <summary>Đăng ký handler đồng bộ có tham số kiểu <typeparamref name="TParams"/>.</summary>
    public void Map<TParams>(string method, Func<TParams, object?> handler) where TParams : new()
        => _methods[method] = p => Task.FromResult(handler(Parse<TParams>(p)));

    /// <summary>Đăng ký handler bất đồng bộ không tham số.</summary>
    public void MapAsync(string method, Func<Task<object?>> handler)
        => _methods[method] = _ => handler();

    /// <summary>Đăng ký handler đồng bộ không tham số.</summary>
    public void Map(string method, Func<object?> handler) => _methods[method] = _ => Task.FromResult(handler());

    /// <summary>Danh sách method đã đăng ký.</summary>
    public IReadOnlyCollection<string> Methods => _methods.Keys;

    /// <summary>
    /// Missing or null params give a default-constructed T. A deserialization failure becomes
    /// bridge.invalidParams.
    /// </summary>
    private static T Parse<T>(JsonElement p) where T : new()
    {
        if (p.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            return new T();
        try
        {
            return p.Deserialize<T>(JsonDefaults.Web) ?? new T();
        }
        catch (JsonException ex)
        {
            throw new BridgeException("bridge.invalidParams", "Tham số không hợp lệ: " + ex.Message);
        }
    }

    // ---- Gắn WebView2 ---------------------------------------------------

    /// <summary>Gắn bridge vào WebView2 và bắt đầu lắng nghe message.</summary>
    public void Attach(CoreWebView2 web)
    {
        _web = web;
        web.WebMessageReceived += OnWebMessage;
    }

    /// <summary>Tháo bridge khỏi WebView2.</summary>
    public void Detach()
    {
        if (_web != null) _web.WebMessageReceived -= OnWebMessage;
        _web = null;
    }

    /// <summary>
    /// Chỉ chấp nhận bridge từ frontend đã đóng gói trong ứng dụng hoặc từ máy chủ dev do người dùng
    /// cấu hình. Nội dung web/plugin bên trong WebView không được phép tự thông báo nguồn hợp lệ.
    /// </summary>
    /// <param name="source">Origin của nguồn phát message.</param>
    /// <returns>True nếu nguồn được tin cậy.</returns>
    public bool IsTrustedSource(string? source)
    {
        if (string.IsNullOrEmpty(source)) return false;
        // Matching the origin plus "/" keeps a longer host that only begins with the same text
        // from passing. A source with nothing after the origin does not match.
        return source.StartsWith(AppOrigin + "/", StringComparison.OrdinalIgnoreCase)
               || (_devOrigin != null && source.StartsWith(_devOrigin + "/", StringComparison.OrdinalIgnoreCase));
    }

    private void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        if (!IsTrustedSource(e.Source))
        {
            _log.LogWarning("Bỏ qua message từ nguồn không tin cậy: {Source}", e.Source);
            return;
        }

        string json;
        try { json = e.WebMessageAsJson; }
        catch { return; }

        // Handlers run on the thread pool so the thread raising WebMessageReceived is not held up.
        // Replies return to the dispatcher through Post.
        _ = Task.Run(() => HandleAsync(json));
    }

    private async Task HandleAsync(string json)
    {
        string? id = null;
        string method = "";
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            JsonDocument? inner = null;
            // A page may post the envelope as a JSON string instead of an object, so that string
            // is parsed a second time.
            if (root.ValueKind == JsonValueKind.String)
            {
                inner = JsonDocument.Parse(root.GetString() ?? "{}");
                root = inner.RootElement;
            }
            // inner is null when there was no second parse. Disposal of a null using variable is
            // skipped.
            using var innerDoc = inner;

            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("kind", out var k) ||
                k.GetString() != "req")
                return;

            id = root.TryGetProperty("id", out var idEl) ? idEl.GetString() : null;
            method = root.TryGetProperty("method", out var methodEl) ? methodEl.GetString() ?? "" : "";
            // Clone gives params its own storage, independent of the documents disposed when this
            // method ends. A missing params stays default, whose ValueKind is Undefined, which
            // Parse turns into new T().
            var pars = root.TryGetProperty("params", out var parsEl) ? parsEl.Clone() : default;

            // Messages without an id never get a reply, not even for errors.
            if (id == null) return; // sự kiện gửi tới host — không hỗ trợ
            if (!_methods.TryGetValue(method, out var handler))
            {
                Respond(id, false, null, new { code = "bridge.unknownMethod", message = $"Phương thức '{method}' chưa được hỗ trợ." });
                return;
            }

            // The continuation may stay off the UI thread because Post marshals the reply itself.
            var result = await handler(pars).ConfigureAwait(false);
            Respond(id, true, result, null);
        }
        catch (Exception ex)
        {
            var (code, message) = MapError(ex);
            // Only exceptions that fall through to "internal" are logged as errors with their
            // stack.
            if (code == "internal") _log.LogError(ex, "Bridge {Method} lỗi", method);
            else _log.LogInformation("Bridge {Method}: {Code} {Message}", method, code, message);
            if (id != null) Respond(id, false, null, new { code, message });
        }
    }

    /// <summary>
    /// Arms are tested in order and the first match wins. A derived type such as
    /// TaskCanceledException lands in its base arm, for example "cancelled".
    /// </summary>
    internal static (string code, string message) MapError(Exception ex) => ex switch
    {
        BridgeException be => (be.Code, be.Message),
        AI.Studio.StudioException se => (se.Code, se.Message),
        Core.Auth.AuthException ae => (ae.Code, ae.Message),
        AI.Llm.LlmException le => ("ai." + le.Code, le.Message),
        Data.Indices.CustomIndexValidationException vx => ("indices.invalid", vx.Message),
        KeyNotFoundException knf => ("notFound", knf.Message),
        OperationCanceledException => ("cancelled", "Thao tác đã bị huỷ."),
        UnauthorizedAccessException ua => ("accessDenied", "Không có quyền truy cập: " + ua.Message),
        IOException io => ("io", "Lỗi đọc/ghi file: " + io.Message),
        _ => ("internal", "Đã có lỗi: " + ex.Message),
    };

    private void Respond(string id, bool ok, object? result, object? error)
    {
        string reply;
        try
        {
            reply = ok
                ? JsonSerializer.Serialize(new { kind = "res", id, ok = true, result }, JsonDefaults.Web)
                : JsonSerializer.Serialize(new { kind = "res", id, ok = false, error }, JsonDefaults.Web);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Không serialize được kết quả bridge");
            // A failed result serialization still answers the same id, so the pending request gets
            // a response.
            reply = JsonSerializer.Serialize(
                new { kind = "res", id, ok = false, error = new { code = "internal", message = "Không đóng gói được kết quả: " + ex.Message } },
                JsonDefaults.Web);
        }
        Post(reply);
    }

    // ---- Sự kiện từ host → React ---------------------------------------

    /// <summary>Đẩy sự kiện từ host sang React. Sự kiện luồng AI được gộp dòng chữ theo lô ~30 ms.</summary>
    public void Emit(string topic, object? payload)
    {
        // Only AiStreamEventModel payloads on "ai.stream" are batched. Any other payload goes out
        // at once.
        if (topic == "ai.stream" && payload is AI.Studio.AiStreamEventModel model)
        {
            _coalescer.Add(model);
            return;
        }

        EmitNow(topic, payload);
    }

    private void EmitNow(string topic, object? payload)
    {
        // Events emitted while detached are dropped, not queued.
        if (_web == null) return;
        string json;
        try
        {
            json = JsonSerializer.Serialize(new { kind = "evt", topic, payload }, JsonDefaults.Web);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Không serialize được sự kiện {Topic}", topic);
            return;
        }
        Post(json);
    }

    private void Post(string json)
    {
        _dispatcher.BeginInvoke(new Action(() =>
        {
            // _web is read again on the UI thread, so a post still queued when Detach runs is
            // dropped.
            try { _web?.PostWebMessageAsJson(json); }
            catch (Exception ex) { _log.LogDebug(ex, "PostWebMessageAsJson lỗi"); }
        }));
    }

    /// <summary>
    /// Gộp các sự kiện luồng AI theo lô ~30 ms: nội dung <c>text.delta</c>/<c>reasoning.delta</c> cùng luồng
    /// được nối dồn vào sự kiện cuối cùng trong hàng đợi (chuỗi nội dung giữ nguyên). Các sự kiện
    /// khác luôn được cấp phát mới để bảo toàn chuỗi sự kiện đa lượt.
    /// </summary>
    private sealed class StreamCoalescer
    {
        private readonly Action<AI.Studio.AiStreamEventModel> _flush;
        private readonly Timer _timer;
        private readonly object _gate = new();
        private readonly List<AI.Studio.AiStreamEventModel> _queue = new();
        private bool _scheduled;

        public StreamCoalescer(Action<AI.Studio.AiStreamEventModel> flush)
        {
            _flush = flush;
            _timer = new Timer(_ => Flush(), null, Timeout.Infinite, Timeout.Infinite);
        }

        public void Add(AI.Studio.AiStreamEventModel e)
        {
            lock (_gate)
            {
                // Deltas merge only into the last queued event of the same Type and TurnId. For
                // example, text "He" then "llo" in one turn become one text.delta "Hello". A
                // reasoning.delta in between starts a new entry, so interleaving order is kept.
                var last = _queue.Count > 0 ? _queue[^1] : null;
                if ((e.Type == "text.delta" || e.Type == "reasoning.delta")
                    && last != null && last.Type == e.Type && last.TurnId == e.TurnId)
                {
                    last.Delta += e.Delta;
                }
                else
                {
                    // Cấp phát mới (tránh gộp lifecycle event giữa các lượt kế tiếp — không thể tái sử dụng instance gốc).
                    _queue.Add(new AI.Studio.AiStreamEventModel
                    {
                        Type = e.Type, ConversationId = e.ConversationId, TurnId = e.TurnId,
                        MessageId = e.MessageId, Delta = e.Delta, CallId = e.CallId, Name = e.Name, Title = e.Title,
                        Message = e.Message, Description = e.Description, Kind = e.Kind, Status = e.Status,
                        Summary = e.Summary, RunId = e.RunId, Code = e.Code, PreviousCode = e.PreviousCode,
                        VersionId = e.VersionId, StrategyId = e.StrategyId, LinesChanged = e.LinesChanged,
                        Usage = e.Usage, Error = e.Error,
                    });
                }

                // The one-shot timer is armed only by the first Add of a batch. Later Adds do not
                // push it back, so a queued event waits about 30 ms at most.
                if (!_scheduled)
                {
                    _scheduled = true;
                    _timer.Change(30, Timeout.Infinite);
                }
            }
        }

        private void Flush()
        {
            List<AI.Studio.AiStreamEventModel> snapshot;
            lock (_gate)
            {
                // The snapshot is taken under the lock and delivered outside it, so serialization
                // and dispatch never hold _gate. Adds made during delivery start a new batch.
                snapshot = new List<AI.Studio.AiStreamEventModel>(_queue);
                _queue.Clear();
                _scheduled = false;
            }

            foreach (var e in snapshot)
                _flush(e);
        }
    }
}
