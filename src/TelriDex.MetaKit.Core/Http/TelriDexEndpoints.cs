namespace TelriDex.MetaKit.Core.Http;

/// <summary>
/// Địa chỉ dịch vụ TelriDex. Biến môi trường <c>METAKIT_SERVER</c> (vd. <c>http://127.0.0.1:5080</c>) thay
/// mọi địa chỉ bằng cùng đường dẫn trên origin đó — để chạy và kiểm thử với máy chủ thay thế trên máy này.
/// </summary>
public sealed class TelriDexEndpoints
{
    /// <summary>
    /// An empty value counts as unset, the same as a missing variable.
    /// </summary>
    public const string ServerVariable = "METAKIT_SERVER";

    /// <summary>Cổng loopback đã đăng ký làm redirect_uri của client đăng nhập (38511–38513).</summary>
    public static IReadOnlyList<int> LoopbackPorts { get; } = [38511, 38512, 38513];

    TelriDexEndpoints(string? origin)
    {
        string At(string url) => origin is null ? url : origin.TrimEnd('/') + new Uri(url).PathAndQuery;

        // The root URL's path is "/", so RestApi keeps its trailing slash under an override too,
        // and relative paths like ProfilePath resolve beneath it.
        RestApi = At("https://ais.quotes.example/");
        AuthorizeEndpoint = At("https://id.quotes.example/connect/authorize");
        TokenEndpoint = At("https://id.quotes.example/connect/token");
        RevocationEndpoint = At("https://id.quotes.example/connect/revocation");
        RealtimeHub = At("https://ais.quotes.example/hubs/quotes");
        AiEndpoint = At("https://ai.quotes.example/ai/v1/");
        AmiPluginsBaseUrl = At("https://download.quotes.example/downloads/amibroker/plugins/");
        AmiScriptsBaseUrl = At("https://download.quotes.example/downloads/amibroker/scripts/");
        UpdateFeedUrl = At("https://download.quotes.example/updates/metakit6/latest.json");
        PurchaseUrl = At("https://quotes.example/metakit/purchase");
        HelpUrl = At("https://quotes.example/metakit/help");
        RegisterUrl = At("https://id.quotes.example/register");
    }

    /// <summary>Địa chỉ thật, hoặc của máy chủ mà <c>METAKIT_SERVER</c> chỉ định.</summary>
    public static TelriDexEndpoints FromEnvironment() =>
        new(Environment.GetEnvironmentVariable(ServerVariable) is { Length: > 0 } origin ? origin : null);

    /// <summary>
    /// The origin is used as given apart from trailing '/'. A path inside it is kept in front of
    /// every endpoint path.
    /// </summary>
    public static TelriDexEndpoints ForServer(string origin) => new(origin);

    /// <summary>Gốc REST API, kết thúc bằng '/'.</summary>
    public string RestApi { get; }
    public string AuthorizeEndpoint { get; }
    public string TokenEndpoint { get; }
    public string RevocationEndpoint { get; }
    /// <summary>Hồ sơ tài khoản, tương đối với <see cref="RestApi"/>.</summary>
    public string ProfilePath { get; } = "me/profile";
    /// <summary>SignalR hub báo giá realtime.</summary>
    public string RealtimeHub { get; }
    /// <summary>Gốc Responses API của mô hình AI, kết thúc bằng '/'.</summary>
    public string AiEndpoint { get; }
    public string AmiPluginsBaseUrl { get; }
    public string AmiScriptsBaseUrl { get; }
    public string UpdateFeedUrl { get; }
    public string PurchaseUrl { get; }
    public string HelpUrl { get; }
    public string RegisterUrl { get; }
}
