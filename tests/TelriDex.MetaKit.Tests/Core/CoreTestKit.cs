using System.Net;
using System.Text;
using TelriDex.MetaKit.Core.Integration;

namespace TelriDex.MetaKit.Tests.Core;

/// <summary>Answers HTTP requests in memory and records them with their bodies.</summary>
sealed class FakeHandler(Func<HttpRequestMessage, string, HttpResponseMessage> respond) : HttpMessageHandler
{
    public List<(HttpRequestMessage Request, string Body)> Requests { get; } = new();

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct);
        lock (Requests) Requests.Add((request, body));
        return respond(request, body);
    }

    public static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
}

static class CoreTestKit
{
    public static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "metakit-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>DPAPI and the registry exist only on Windows: elsewhere the call stops there, after the state it sets.</summary>
    public static async Task WindowsOnlyTail(Func<Task> call)
    {
        try { await call(); }
        catch (Exception ex) when (!OperatingSystem.IsWindows()
                                   && (ex is PlatformNotSupportedException || ex.TargetSite?.DeclaringType == typeof(RegistryStore))) { }
    }
}
