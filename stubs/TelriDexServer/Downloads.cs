// Stand-in for the TelriDex download server, AmiBroker part: what PluginInstaller fetches from
// AmiPluginsBaseUrl (TelriDex.dll, x64/TelriDex.dll) and AmiScriptsBaseUrl (Formulas.zip, x64/Formulas.zip).
// TelriDex.dll here is NOT the AFL function plugin: it is a placeholder payload that says so, carrying only
// the "MZ" mark and the size the installer checks. Formulas.zip is built in memory from AFL files composed below.
// The update feed (UpdateFeedUrl) announces the version the caller names in its User-Agent: there is no newer installer here.
using System.IO.Compression;
using System.Text;

namespace TelriDex.Stubs.Server;

public static class Downloads
{
    public static void Map(WebApplication app)
    {
        app.MapGet("/downloads/amibroker/plugins/{**file}", (string file) => file is "TelriDex.dll" or "x64/TelriDex.dll"
            ? Results.File(PluginPlaceholder(Bitness(file)), "application/octet-stream", "TelriDex.dll")
            : Results.NotFound());
        app.MapGet("/downloads/amibroker/scripts/{**file}", (string file) => file is "Formulas.zip" or "x64/Formulas.zip"
            ? Results.File(FormulasZip(Bitness(file)), "application/zip", "Formulas.zip")
            : Results.NotFound());
        app.MapGet("/updates/metakit6/latest.json", (HttpRequest req) =>
            req.Headers.UserAgent.ToString().Split(' ').FirstOrDefault(p => p.StartsWith("TelriDex-MetaKit/")) is { } agent
                ? Results.Json(new { version = agent["TelriDex-MetaKit/".Length..], url = "MetaKit6-Setup.exe", sha256 = "", size = 0 })
                : Results.BadRequest());
    }

    private static int Bitness(string file) => file.StartsWith("x64/", StringComparison.Ordinal) ? 64 : 32;

    /// <summary>"MZ", then a line naming the stand-in, padded to 4 KB.</summary>
    public static byte[] PluginPlaceholder(int bitness)
    {
        var bytes = new byte[4096];
        Encoding.ASCII.GetBytes($"MZ\r\nPLACEHOLDER for TelriDex.dll ({bitness}-bit) from the TelriDex stub server: "
                                + "not an AmiBroker plugin, only bytes for the installer to copy.\r\n").CopyTo(bytes, 0);
        return bytes;
    }

    public static byte[] FormulasZip(int bitness)
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            zip.CreateEntry("TelriDex/");
            foreach (var (name, afl) in Formulas(bitness))
            {
                using var w = new StreamWriter(zip.CreateEntry("TelriDex/" + name).Open(), new UTF8Encoding(false));
                w.Write($"// {name} - stub TelriDex formula pack ({bitness}-bit)\r\n" + afl);
            }
        }
        return ms.ToArray();
    }

    private static IEnumerable<(string Name, string Afl)> Formulas(int bitness)
    {
        foreach (var (flow, title) in new[] { ("NN", "Khoi ngoai"), ("TD", "Tu doanh") })
            yield return (title + ".afl",
                $"_SECTION_BEGIN(\"{title}\");\r\n" +
                $"varBuy = Nz(Foreign(Name() + \"_{flow}\", \"C\"), 0);\r\n" +
                $"varSell = Nz(Foreign(Name() + \"_{flow}\", \"O\"), 0);\r\n" +
                "Plot(varBuy - varSell, \"" + title + " rong\", colorBlue, styleHistogram);\r\n" +
                "_SECTION_END();\r\n");
        yield return ("MA Cross.afl",
            "varFast = MA(C, Param(\"Nhanh\", 10, 2, 100));\r\nvarSlow = MA(C, Param(\"Cham\", 30, 5, 300));\r\n" +
            "Buy = Cross(varFast, varSlow);\r\nSell = Cross(varSlow, varFast);\r\nFilter = Buy OR Sell;\r\n" +
            "AddColumn(C, \"Close\", 1.2);\r\n");
    }
}
