/*
 * Fetches the signed-in user's AI quota with one authenticated GET and turns each failure into an
 * LlmException with its own code: no token, 401, or any other non-success status.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using TelriDex.MetaKit.AI.Llm;
using TelriDex.MetaKit.Core.Auth;
using TelriDex.MetaKit.Core.Common;
using TelriDex.MetaKit.Core.Http;

namespace TelriDex.MetaKit.AI.Studio;

/// <summary>The account's AI quota: GET <c>ai/usage</c> on the REST API with the user's access token.</summary>
public sealed class UsageService(TelriDexEndpoints endpoints, AuthService auth)
{
    public const string Path = "ai/usage";

    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public async Task<UsageModel> GetAsync(CancellationToken ct)
    {
        string token = auth.AccessToken ?? throw new LlmException("notLoggedIn", "Cần đăng nhập TelriDex để xem hạn mức Quant AI.");
        // Path is relative, so it is resolved against the RestApi base URI; standard Uri
        // resolution replaces the base's last segment when the base has no trailing slash.
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(new Uri(endpoints.RestApi), Path));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await _http.SendAsync(request, ct);
        // A 401 is reported to AuthService before throwing, so the session state is updated even
        // though the call fails.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            auth.ReportUnauthorized();
            throw new LlmException("unauthorized", "Phiên đăng nhập đã hết hạn — đăng nhập lại.", status: 401);
        }
        if (!response.IsSuccessStatusCode)
            throw new LlmException("usage", "Không lấy được hạn mức Quant AI (" + (int)response.StatusCode + ").", retryable: true, status: (int)response.StatusCode);
        // A JSON null body yields an empty UsageModel rather than null.
        return await response.Content.ReadFromJsonAsync<UsageModel>(JsonDefaults.Web, ct) ?? new UsageModel();
    }
}
