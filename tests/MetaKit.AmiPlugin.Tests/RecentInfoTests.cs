using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using TelriDex.MetaKit.AmiPlugin;
using TelriDex.MetaKit.AmiPlugin.Native;
using TelriDex.MetaKit.AmiPlugin.Realtime;
using TelriDex.MetaKit.Contracts.Integration;

namespace MetaKit.AmiPlugin.Tests
{
    /// <summary>Runs against the stub TelriDex server (stubs/TelriDexServer), started on a free port of 127.0.0.1.</summary>
    public class RecentInfoTests : IDisposable
    {
        private readonly Process _server;
        private readonly string _url;

        public RecentInfoTests()
        {
            Plugin.Release();
            var root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "MetaKit.sln"))) root = Path.GetDirectoryName(root);
            var stub = Path.Combine(root, "stubs", "TelriDexServer");
            var name = Path.GetFileNameWithoutExtension(Directory.GetFiles(stub, "*.csproj").Single());
            var dll = Directory.GetFiles(Path.Combine(stub, "bin"), name + ".dll", SearchOption.AllDirectories).First();
            int port = AmiBroker.FreePort();
            _url = "http://127.0.0.1:" + port;
            _server = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" --urls " + _url)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            _server.OutputDataReceived += (s, e) => { };
            _server.BeginOutputReadLine();
            var wait = Stopwatch.StartNew();
            while (true)
            {
                try { using (new TcpClient("127.0.0.1", port)) break; }
                catch (SocketException) when (wait.Elapsed < TimeSpan.FromSeconds(60)) { Thread.Sleep(200); }
            }
        }

        public void Dispose()
        {
            Plugin.Release();
            Environment.SetEnvironmentVariable(RealtimeService.BaseAddressVariable, null);
            DataFolder.SetRegistry(MetaKitRegistry.ProtectedAccessToken, null);
            _server.Kill();
            _server.WaitForExit(5000);
            _server.Dispose();
        }

        [Fact]
        public void GetRecentInfoSubscribesTheSymbolAndFillsItFromTheRealtimeSnapshotAndSymbolInfo()
        {
            // The app's access token, kept with DPAPI in the registry.
            Environment.SetEnvironmentVariable(RealtimeService.BaseAddressVariable, _url);
            DataFolder.SetRegistry(MetaKitRegistry.ProtectedAccessToken, ProtectedData.Protect(
                Encoding.UTF8.GetBytes("Bearer stub-access-token"), MetaKitRegistry.TokenEntropy, DataProtectionScope.CurrentUser));
            using (DataFolder.Standard())
            {
                Plugin.Init();
                AmiBroker.LoadDatabase();
                AmiBroker.GetRecentInfo("VNINDEX");
                var wait = Stopwatch.StartNew();
                while (RealtimeService.Current.Get("VNINDEX") == null && wait.Elapsed < TimeSpan.FromSeconds(20))
                    Thread.Sleep(50);

                var rt = RealtimeService.Current.Get("VNINDEX");
                var ri = AmiBroker.GetRecentInfo("VNINDEX").Value;
                Assert.Equal(RealtimeState.Ok, RealtimeService.Current.State);
                Assert.True(rt.Last > 0);
                Assert.Equal(new[] { rt.Last, rt.Open, rt.High, rt.Low, rt.Prev, rt.Change, rt.Bid, rt.Ask, rt.TotalVol }.Select(v => v ?? 0),
                    new[] { ri.Last, ri.Open, ri.High, ri.Low, ri.Prev, ri.Change, ri.Bid, ri.Ask, ri.TotalVol });
                Assert.Equal(new[] { rt.BidSize ?? 0, rt.AskSize ?? 0 }, new[] { ri.BidSize, ri.AskSize });
                Assert.Equal(new[] { 2.5f, 1300f }, new[] { ri.EPS, ri.High52Week });
                Assert.Equal(20240205, ri.HighDate52Week);
                Assert.EndsWith(", realtime OK)", AmiBroker.GetStatus().Item3);
            }
        }
    }
}
