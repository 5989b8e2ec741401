/*
 * Installs into the temp AmiBroker folder from AmiHost. It replaces an outdated data plugin with
 * the packaged one, installs the AFL plugin and formula pack downloaded from the stub server, and
 * saves a formula. It checks the install status before and after. A second test runs a process
 * named Broker from that folder and checks that copying is refused and that CloseAsync ends it.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging.Abstractions;
using TelriDex.MetaKit.AmiBroker;
using TelriDex.MetaKit.Tests.Data;

namespace TelriDex.MetaKit.Tests.AmiBroker;

/// <summary>Installing into an AmiBroker folder: the plugin package, TelriDex.dll and the formula pack from the
/// download server (the stub), a formula saved from the studio; and the install's status before and after.</summary>
public class InstallTests(StubServerFixture server) : IClassFixture<StubServerFixture>
{
    [Fact]
    public async Task Outdated_plugin_is_replaced_and_downloads_are_installed()
    {
        var host = new AmiHost();
        var package = PluginInstaller.PluginPackageDir(64);     // shipped beside the app
        Directory.CreateDirectory(package);
        // The package and installed copies are different assemblies, so the installed plugin reads
        // as outdated.
        File.Copy(typeof(FactAttribute).Assembly.Location, Path.Combine(package, "MetaKit.dll"), true);
        Directory.CreateDirectory(Path.Combine(host.AmiDir, "Plugins"));
        File.Copy(typeof(AmiBrokerSession).Assembly.Location, Path.Combine(host.AmiDir, "Plugins", "MetaKit.dll"));

        var before = host.Locator.FindInstalls().Single();
        Assert.Equal((host.AmiDir, 64, "outdated", true, false), (before.Path, before.Bitness, before.PluginStatus, before.Preferred, before.AflPlugin));
        host.Settings.Update(s => s.Amibroker.PreferredPath = "");
        // With the preferred path cleared, the folder is still found through SearchDirs but is not
        // marked preferred.
        Assert.False(new AmiBrokerLocator(host.Settings) { SearchDirs = [host.AmiDir] }.FindInstalls().Single().Preferred);
        host.Settings.Update(s => s.Amibroker.PreferredPath = host.AmiDir);

        var installer = new PluginInstaller(server.Endpoints, NullLogger<PluginInstaller>.Instance);
        var dll = await installer.DownloadAflPluginAsync(64);
        Assert.True(PluginInstaller.CopyDataPlugin(host.AmiDir, 64).Ok);
        Assert.True(PluginInstaller.CopyAflPlugin(host.AmiDir, dll).Ok);
        var status = new AmiStatusCache(host.Locator, host.Session, NullLogger<AmiStatusCache>.Instance);
        var after = (await status.GetAsync()).Installs.Single();
        Assert.Equal(("installed", true), (after.PluginStatus, after.AflPlugin));
        // A second GetAsync returns the same cached status object as Last.
        Assert.Same(status.Last, await status.GetAsync());
        Assert.False(status.Last!.OleRegistered || status.Last.Connection.Connected);
        Assert.StartsWith("MZ\r\nPLACEHOLDER", File.ReadAllText(Path.Combine(host.AmiDir, "Plugins", "TelriDex.dll")));

        var scripts = PluginInstaller.ExtractScripts(host.AmiDir, await installer.DownloadScriptsAsync(32));
        Assert.True(scripts.Ok, scripts.Message);
        // The downloaded formula pack for 32-bit is extracted into Formulas/TelriDex.
        Assert.Equal(["Khoi ngoai.afl", "MA Cross.afl", "Tu doanh.afl"],
            Directory.GetFiles(Path.Combine(host.AmiDir, "Formulas", "TelriDex")).Select(Path.GetFileName).Order());

        var saved = await new AmiActions(host.Runner, host.Locator).SaveFormulaAsync("Chiến lược RSI", "Buy = 1;\nSell = 0;");
        Assert.True(saved.Ok, saved.Message);
        // The file name drops the diacritics of the given name, and saved formulas go to the
        // "TelriDex AI" folder.
        Assert.Equal(Path.Combine(host.AmiDir, "Formulas", "TelriDex AI", "Chien luoc RSI.afl"), saved.Path);
        // The saved text uses CRLF line endings.
        Assert.Equal("Buy = 1;\r\nSell = 0;", File.ReadAllText(saved.Path!));
    }

    [Fact]
    public async Task Plugin_is_refused_while_that_AmiBroker_runs_until_it_is_closed()
    {
        // Returns early where /bin/sleep is absent.
        if (!File.Exists("/bin/sleep")) return;               // a stand-in Broker process needs a program to run
        var host = new AmiHost();
        var broker = Path.Combine(host.AmiDir, "Broker");
        // Copied as "Broker" so the running process looks like AmiBroker from this folder.
        File.Copy("/bin/sleep", broker);
        File.SetUnixFileMode(broker, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        using var running = Process.Start(broker, "60");

        Assert.True(AmiBrokerLocator.IsAnyRunning());
        // Only the AmiBroker folder itself matches; its parent Root does not.
        Assert.False(AmiBrokerProcesses.IsRunning(host.Root));
        Assert.Equal("AmiBroker đang chạy. Đóng AmiBroker rồi thử lại.", PluginInstaller.CopyAflPlugin(host.AmiDir, broker).Message);
        // The process sleeps 60 seconds, so waiting 300 ms for it to exit returns false.
        Assert.False(await AmiBrokerProcesses.WaitForBackgroundExitAsync(host.AmiDir, TimeSpan.FromMilliseconds(300)));

        // force: true ends the process within the 5-second limit.
        Assert.Equal(AmiCloseOutcome.Closed, await AmiBrokerProcesses.CloseAsync(host.AmiDir, force: true, TimeSpan.FromSeconds(5)));
        Assert.False(AmiBrokerProcesses.IsRunning(host.AmiDir));
    }
}
