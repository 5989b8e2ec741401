/*
 * Checks UpdateFeed against an in-memory server, and SemVersion parsing and ordering. FakeHandler
 * answers by request path: the manifest names the installer by a relative url, and the installer
 * is only served next to the manifest, so a successful download shows the url is resolved against
 * the feed address.
 */
using System.Net;
using System.Security.Cryptography;
using TelriDex.MetaKit.Core.Http;
using TelriDex.MetaKit.Core.Updates;

namespace TelriDex.MetaKit.Tests.Core;

public class UpdateFeedTests
{
    /// <summary>
    /// Turns a parse failure into a FormatException carrying the text, so a bad literal fails the
    /// test at once.
    /// </summary>
    static SemVersion V(string text) => SemVersion.TryParse(text, out var v) ? v! : throw new FormatException(text);

    [Fact]
    public async Task Reads_the_feed_and_downloads_the_installer()
    {
        var setup = RandomNumberGenerator.GetBytes(200_000);
        var version = "6.2.0-beta.1";
        // The lambda reads version when each request arrives, so changing version later changes
        // the next manifest without a new handler.
        var handler = new FakeHandler((req, _) => req.RequestUri!.AbsolutePath switch
        {
            "/updates/metakit6/latest.json" => FakeHandler.Json($$"""
                {"version":"{{version}}","url":"MetaKit6-Setup.exe","size":{{setup.Length}},
                 "sha256":"{{Convert.ToHexString(SHA256.HashData(setup))}}","notes":"Sửa lỗi"}
                """),
            "/updates/metakit6/MetaKit6-Setup.exe" => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(setup) },
            _ => new HttpResponseMessage(HttpStatusCode.NotFound),
        });
        var feed = new UpdateFeed(new HttpClient(handler), TelriDexEndpoints.ForServer("http://127.0.0.1:5999").UpdateFeedUrl);

        var manifest = await feed.GetManifestAsync(CancellationToken.None);
        // 6.2.0-beta.1 is newer than 6.1.9 because the minor number 2 beats 1 before any
        // pre-release label is looked at.
        Assert.True(manifest.ParsedVersion.CompareTo(V("6.1.9")) > 0);
        Assert.Equal("Sửa lỗi", manifest.Notes);

        var progress = new List<double>();
        var file = await feed.DownloadAsync(manifest, CoreTestKit.TempDir(), new Progress(progress), CancellationToken.None);
        Assert.Equal(setup, File.ReadAllBytes(file));
        Assert.Equal(".exe", Path.GetExtension(file));
        // Progress ends at exactly 1 and arrives more than twice, so it is reported during the
        // download and not only at its start and end.
        Assert.Equal(1, progress[^1]);
        Assert.True(progress.Count > 2);

        version = "latest";
        // A version that does not parse makes the whole manifest invalid.
        await Assert.ThrowsAsync<InvalidDataException>(() => feed.GetManifestAsync(CancellationToken.None));
        // A relative feed address is rejected when the feed is constructed.
        Assert.Throws<ArgumentException>(() => new UpdateFeed(new HttpClient(handler), "updates/latest.json"));
    }

    [Fact]
    public void Versions_compare_by_number_then_prerelease()
    {
        // Each neighbour must compare lower: beta.2 before beta.10 shows numeric labels compare as
        // numbers, the release comes after all its pre-releases, and 6.10.0 after 6.2.0 by number.
        string[] ordered = ["6.0.9", "6.1.0", "6.1.1", "6.2.0-beta.2", "6.2.0-beta.10", "6.2.0-rc.1", "6.2.0", "6.10.0"];
        for (var i = 1; i < ordered.Length; i++)
            Assert.True(V(ordered[i - 1]).CompareTo(V(ordered[i])) < 0, ordered[i - 1] + " < " + ordered[i]);

        // A leading v, build metadata and a fourth zero part are all ignored when comparing.
        Assert.Equal(0, V("v6.2.0+build.7").CompareTo(V("6.2.0.0")));
        Assert.Equal("6.2.0-rc.1", V("6.2.0-rc.1+abc").ToString());
        Assert.All(new[] { "", "abc", "6..1", "6.1.0-", "6.-1" }, s => Assert.False(SemVersion.TryParse(s, out _)));
    }

    /// <summary>
    /// Adds each value to the list at once, unlike Progress&lt;T&gt;, which posts reports through a
    /// synchronization context; so the list is complete when DownloadAsync returns.
    /// </summary>
    sealed class Progress(List<double> values) : IProgress<double>
    {
        public void Report(double value) => values.Add(value);
    }
}
