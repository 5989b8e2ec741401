using System.Net.Http.Json;
using System.Text.Json.Serialization;
using TelriDex.MetaKit.Core.Common;

namespace TelriDex.MetaKit.Core.Updates;

/// <summary>Bản mới nhất mà feed công bố.</summary>
public sealed class UpdateManifest
{
    public string Version { get; set; } = "";
    /// <summary>Bộ cài; tương đối thì tính từ địa chỉ feed.</summary>
    public string Url { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
    public string? Notes { get; set; }

    [JsonIgnore]
    public SemVersion ParsedVersion { get; set; } = null!;
}

/// <summary>
/// Feed cập nhật tĩnh: một tệp JSON camelCase <c>{ version, url, sha256, size, notes }</c>;
/// bộ cài được tải về thư mục tải xuống.
/// </summary>
public sealed class UpdateFeed
{
    readonly HttpClient _http;
    readonly Uri _feed;

    public UpdateFeed(HttpClient http, string feedUrl)
    {
        if (!Uri.TryCreate(feedUrl, UriKind.Absolute, out var feed) || feed.Scheme is not ("https" or "http"))
            throw new ArgumentException("Địa chỉ feed phải là URL http(s) tuyệt đối: " + feedUrl, nameof(feedUrl));
        _http = http;
        _feed = feed;
    }

    public async Task<UpdateManifest> GetManifestAsync(CancellationToken ct)
    {
        var manifest = await _http.GetFromJsonAsync<UpdateManifest>(_feed, JsonDefaults.Web, ct).ConfigureAwait(false)
                       ?? throw new InvalidDataException("Feed cập nhật rỗng.");
        if (!SemVersion.TryParse(manifest.Version, out var version) || string.IsNullOrWhiteSpace(manifest.Url))
            throw new InvalidDataException("Feed cập nhật không hợp lệ (phiên bản \"" + manifest.Version + "\").");
        manifest.ParsedVersion = version!;
        return manifest;
    }

    /// <summary>Tải bộ cài về <paramref name="dir"/>, báo tiến độ 0..1; trả đường dẫn tệp.</summary>
    public async Task<string> DownloadAsync(UpdateManifest manifest, string dir, IProgress<double> progress, CancellationToken ct)
    {
        Directory.CreateDirectory(dir);
        var url = new Uri(_feed, manifest.Url);
        var file = Path.Combine(dir, "MetaKit6-Setup-" + manifest.ParsedVersion + Path.GetExtension(url.AbsolutePath));
        var part = file + ".part";

        using (var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
        {
            response.EnsureSuccessStatusCode();
            var total = manifest.Size > 0 ? manifest.Size : response.Content.Headers.ContentLength ?? 0;
            await using var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            await using var target = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None);
            var buffer = new byte[81920];
            long done = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                done += read;
                if (total > 0) progress.Report(Math.Min(1, (double)done / total));
            }
        }

        File.Move(part, file, overwrite: true);
        progress.Report(1);
        return file;
    }
}
