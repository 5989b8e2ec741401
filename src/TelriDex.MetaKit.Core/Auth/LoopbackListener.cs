using System.Net;
using System.Net.Sockets;
using System.Text;

namespace TelriDex.MetaKit.Core.Auth;

/// <summary>
/// Tự động nhận câu trả lời đăng nhập Keycloak (OAuth 2.0 + PKCE) qua loopback redirect.
///
/// MetaKit mở trình duyệt tới trang authorize với redirect_uri=http://127.0.0.1:{port}/callback
/// rồi nghe ở đây. Khi kết quả nằm ở fragment (/callback#…), trang /callback có JavaScript chuyển
/// fragment sang query (/callback?…) để listener đọc được.
///
/// Tương thích trường hợp Keycloak trả query ngay: điều hướng thẳng /callback?code=…&state=….
/// Listener ngừng nhận sau khi có callback đủ state hoặc khi huỷ đăng nhập.
/// Chỉ lắng nghe IPAddress.Loopback (127.0.0.1) — không lắng nghe mạng.
/// </summary>
public sealed class LoopbackListener : IDisposable
{
    /// <summary>
    /// The head is checked against this cap before each 4096-byte read. After four full reads
    /// without a blank line, 16384 bytes, the request is rejected.
    /// </summary>
    const int MaxRequestBytes = 16384;

    const string Style =
        "body{margin:0;font-family:'Segoe UI',system-ui,sans-serif;background:#f4f7fb;color:#0f172a;"
        + "display:flex;align-items:center;justify-content:center;min-height:100vh}"
        + "main{background:#fff;border:1px solid #e2e8f0;border-radius:16px;padding:36px 40px;max-width:440px;"
        + "text-align:center;box-shadow:0 10px 30px rgba(15,23,42,.08)}"
        + "h1{font-size:20px;margin:14px 0 8px}p{margin:0;color:#475569;font-size:15px;line-height:1.5}"
        + ".i{width:48px;height:48px;border-radius:50%;display:inline-flex;align-items:center;justify-content:center;"
        + "font-size:26px;color:#fff}";

    readonly TcpListener _listener;

    LoopbackListener(TcpListener listener)
    {
        _listener = listener;
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public int Port { get; }

    /// <summary>
    /// This must match the IPv4 loopback address the listener binds and the redirect sent in both
    /// requests.
    /// </summary>
    public string RedirectUri => $"http://127.0.0.1:{Port}/callback";

    /// <summary>
    /// Thử mở lần lượt các cổng cho tới khi mở được — redirect_uri phải cố định cho từng profile
    /// (loopback cổng cố định 38511–38513), nên không chọn cổng ngẫu nhiên.
    /// </summary>
    public static LoopbackListener Start(IEnumerable<int> ports)
    {
        // Ports are tried in list order, so the first free one decides the redirect. An empty list
        // goes straight to the error.
        foreach (var port in ports)
        {
            var listener = new TcpListener(IPAddress.Loopback, port) { ExclusiveAddressUse = true };
            try
            {
                listener.Start();
                return new LoopbackListener(listener);
            }
            catch (SocketException)
            {
                // Cổng bận — thử cổng kế tiếp trong danh sách.
            }
        }

        throw new AuthException("auth.port", "Không mở được cổng nhận kết quả đăng nhập "
                                             + "(38511–38513 đang bận). Đóng bớt ứng dụng hoặc khởi động lại máy rồi thử lại.");
    }

    /// <summary>
    /// Chờ tới khi nhận được callback hợp lệ (có `code` hoặc `error`, kèm `state` khớp).
    /// Request rác (favicon, probe, sai state) được trả trang thường rồi nghe tiếp.
    /// </summary>
    public async Task<AuthorizeCallback> WaitAsync(string expectedState, CancellationToken ct)
    {
        // Continuations run asynchronously, so the login code never continues inline on an accept
        // or handler thread that completed this source.
        var result = new TaskCompletionSource<AuthorizeCallback>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var registration = ct.Register(() => result.TrySetCanceled(ct));

        // Chạy theo luồng pool (KHÔNG gắn vòng lặp vào Task hàm này): nếu listener dừng sớm hơn,
        // accept đang chờ chỉ ném ngoại lệ và vòng lặp thoát, không sập tiến trình.
        _ = Task.Run(async () =>
        {
            // Accepting stops after the first result. Later TrySetResult calls from handlers still
            // in flight are ignored.
            while (!result.Task.IsCompleted)
            {
                TcpClient client;
                try
                {
                    client = await _listener.AcceptTcpClientAsync(ct).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    break; // listener bị huỷ/dừng — vòng lặp thoát
                }

                // Each connection gets its own handler. A stalled connection, such as a browser
                // preconnect, then cannot block the real callback.
                _ = Task.Run(async () =>
                {
                    using (client)
                    {
                        var callback = await HandleAsync(client, expectedState, ct).ConfigureAwait(false);
                        if (callback != null)
                            result.TrySetResult(callback);
                    }
                });
            }
        });

        return await result.Task.ConfigureAwait(false);
    }

    static async Task<AuthorizeCallback?> HandleAsync(TcpClient client, string expectedState, CancellationToken ct)
    {
        try
        {
            // Handler timeout: request/header đọc không kết thúc
            // thì bỏ qua luôn — điều hướng kế tiếp mở kết nối mới
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Each connection gets 15 seconds to send its head and receive the reply.
            timeout.CancelAfter(TimeSpan.FromSeconds(15));

            var stream = client.GetStream();
            var head = await ReadHeadAsync(stream, timeout.Token).ConfigureAwait(false);
            if (head == null)
                return null;

            // "GET /callback?code=x&state=y HTTP/1.1" splits into method, target and version.
            var requestLine = head.Split("\r\n", 2)[0].Split(' ');
            if (requestLine.Length < 2 || requestLine[0] != "GET")
            {
                await RespondAsync(stream, "405 Method Not Allowed", "", timeout.Token).ConfigureAwait(false);
                return null;
            }

            var target = requestLine[1];
            var queryIndex = target.IndexOf('?');
            var path = queryIndex >= 0 ? target[..queryIndex] : target;

            // The path comparison is exact and case-sensitive, so "/callback/" gets 404.
            if (path != "/callback")
            {
                await RespondAsync(stream, "404 Not Found", "", timeout.Token).ConfigureAwait(false);
                return null;
            }

            if (queryIndex < 0)
            {
                // Không có query: kết quả (nếu có) nằm ở fragment — trang relay chuyển fragment sang query.
                await RespondAsync(stream, "200 OK", FragmentRelayPage, timeout.Token).ConfigureAwait(false);
                return null;
            }

            var query = ParseQuery(target[(queryIndex + 1)..]);

            if (!query.ContainsKey("code") && !query.ContainsKey("error"))
            {
                await RespondAsync(stream, "200 OK", FragmentRelayPage, timeout.Token).ConfigureAwait(false);
                return null;
            }

            // A mismatched or missing state answers 400 and keeps listening for the real callback.
            if (!string.Equals(query.GetValueOrDefault("state"), expectedState, StringComparison.Ordinal))
            {
                // Không chấp nhận code không có state khớp (chống nhận nhầm/replay)
                await RespondAsync(stream, "400 Bad Request",
                    Page("Liên kết đăng nhập không hợp lệ",
                        "Phiên đăng nhập này không phải do TelriDex MetaKit mở. Quay lại MetaKit để đăng nhập.", false),
                    timeout.Token).ConfigureAwait(false);
                return null;
            }

            var callback = new AuthorizeCallback
            {
                Code = query.GetValueOrDefault("code"),
                State = query.GetValueOrDefault("state"),
                Error = query.GetValueOrDefault("error"),
                ErrorDescription = query.GetValueOrDefault("error_description")
            };

            // The presence of error alone decides the failure page, even if a code is also
            // present.
            var ok = callback.Error == null;
            var body = ok
                ? Page("Đăng nhập thành công", "Bạn có thể đóng tab này và quay lại TelriDex MetaKit.", true)
                : Page("Đăng nhập chưa thành công",
                    (callback.ErrorDescription ?? callback.Error) + " — quay lại TelriDex MetaKit để thử lại.", false);

            await RespondAsync(stream, "200 OK", body, timeout.Token).ConfigureAwait(false);
            return callback;
        }
        catch (Exception)
        {
            return null; // timeout/đóng kết nối giữa chừng — bỏ qua, tiếp tục nghe
        }
    }

    static async Task<string?> ReadHeadAsync(NetworkStream stream, CancellationToken ct)
    {
        var buffer = new byte[4096];
        using var head = new MemoryStream();

        while (head.Length < MaxRequestBytes)
        {
            var read = await stream.ReadAsync(buffer, ct).ConfigureAwait(false);
            if (read == 0)
                break;

            head.Write(buffer, 0, read);
            // ASCII decoding is enough to find the header end, and the percent-encoded query stays
            // intact.
            var text = Encoding.ASCII.GetString(head.GetBuffer(), 0, (int)head.Length);
            if (text.Contains("\r\n\r\n", StringComparison.Ordinal))
                return text;
        }

        return null; // request line + header không vừa 16KB — từ chối
    }

    internal static Dictionary<string, string> ParseQuery(string query)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        // The first occurrence of a key wins, and a key without '=' gets an empty value.
        // "a=1&a=2&b" gives a=1 and b="".
        foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var sep = pair.IndexOf('=');
            var key = Unescape(sep >= 0 ? pair[..sep] : pair);
            var value = sep >= 0 ? Unescape(pair[(sep + 1)..]) : "";
            result.TryAdd(key, value);
        }

        return result;
    }

    /// <summary>
    /// '+' becomes a space before unescaping, so an encoded plus survives. "a+b%2Bc" gives "a b+c".
    /// </summary>
    static string Unescape(string s) => Uri.UnescapeDataString(s.Replace('+', ' '));

    static async Task RespondAsync(NetworkStream stream, string status, string html, CancellationToken ct)
    {
        var body = Encoding.UTF8.GetBytes(html);
        // Content-Length counts UTF-8 bytes, not characters, because the Vietnamese text encodes
        // to multiple bytes.
        var head = $"HTTP/1.1 {status}\r\n"
                   + "Content-Type: text/html; charset=utf-8\r\n"
                   + $"Content-Length: {body.Length}\r\n"
                   + "Cache-Control: no-store\r\n"
                   + "Referrer-Policy: no-referrer\r\n"
                   + "X-Content-Type-Options: nosniff\r\n"
                   + "Connection: close\r\n\r\n";

        await stream.WriteAsync(Encoding.ASCII.GetBytes(head), ct).ConfigureAwait(false);
        await stream.WriteAsync(body, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }

    static string Page(string title, string message, bool ok)
    {
        // Nội dung trả về trình duyệt đã mã hoá trước khi render (XSS defense-in-depth)
        return "<!doctype html><html lang=\"vi\"><head><meta charset=\"utf-8\"><title>TelriDex MetaKit</title>"
               + $"<style>{Style}</style></head><body><main>"
               + $"<div class=\"i\" style=\"background:{(ok ? "#16a34a" : "#dc2626")}\">{(ok ? "&#10003;" : "!")}</div>"
               + $"<h1>{WebUtility.HtmlEncode(title)}</h1><p>{WebUtility.HtmlEncode(message)}</p>"
               + "</main></body></html>";
    }

    /// <summary>
    /// Kết quả đăng nhập có thể nằm ở fragment (/callback#…).
    /// Loopback không thấy fragment, nên JS kéo lại query rồi GET /callback để C# xử lý bình thường.
    /// </summary>
    static readonly string FragmentRelayPage =
        "<!doctype html><html lang=\"vi\"><head><meta charset=\"utf-8\"><title>TelriDex MetaKit</title>"
        + $"<style>{Style}</style></head><body><main>"
        + "<h1>Đang hoàn tất đăng nhập…</h1><p id=\"m\">Vui lòng chờ trong giây lát.</p>"
        + "</main><script>var h=location.hash.substring(1);"
        + "if(h){location.replace('/callback?'+h);}else{document.getElementById('m').textContent="
        + "'Không nhận được kết quả đăng nhập. Quay lại TelriDex MetaKit để thử lại.';}</script>"
        + "</body></html>";

    public void Dispose()
    {
        // Chỉ Stop(), không Dispose listener: Stop() huỷ accept đang chờ, vòng lặp Accept bắt
        // ngoại lệ trong try/catch rồi thoát (→ break).
        try
        {
            _listener.Stop();
        }
        catch (Exception) { }
    }
}
