/*
 * Checks how the plugin turns status-menu choices into pipe messages for the app. It also checks
 * how the plugin starts the app from the registry path when no app pipe answers. The launch test
 * runs a shell script in place of the app, so the exact argument list can be read back from a
 * file. It then clears the path to see the not-found result.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using TelriDex.MetaKit.AmiPlugin.Integration;
using TelriDex.MetaKit.Contracts.Integration;

namespace MetaKit.AmiPlugin.Tests
{
    public class AppCommandTests
    {
        [Fact]
        public void MenuCommandsBecomePipeMessages()
        {
            // Item 3 carries both symbol and path. Item 2 drops the symbol it was given, and
            // serialized messages leave out fields that are null.
            var ask = StatusMenu.ToMessage(3, "FPT", "/db/VN");
            Assert.Equal("{\"Command\":\"askAboutSymbol\",\"Symbol\":\"FPT\",\"Path\":\"/db/VN\",\"Source\":\"amibroker-plugin\"}", AppLauncher.Serialize(ask));
            var open = StatusMenu.ToMessage(2, "FPT", "");
            Assert.Equal("{\"Command\":\"openAiStudio\",\"Source\":\"amibroker-plugin\"}", AppLauncher.Serialize(open));
            Assert.Equal(AppPipe.OpenDataCenter, StatusMenu.ToMessage(4, null, null).Command);
            Assert.Equal(AppPipe.Activate, StatusMenu.ToMessage(1, null, null).Command);
            // Item 0 maps to no message at all.
            Assert.Null(StatusMenu.ToMessage(0, "FPT", null));
        }

        [Fact]
        public void WithoutTheAppsPipeTheAppIsLaunchedWithASafeCommandLine()
        {
            var dir = Path.Combine(Path.GetTempPath(), "metakit-app-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var app = Path.Combine(dir, "TelriDex.MetaKit.sh");
            var args = Path.Combine(dir, "args.txt");
            // The script writes its argument count and its arguments to args.txt, so the test sees
            // how the launcher split and filtered them.
            File.WriteAllText(app, "#!/bin/sh\necho \"$#:$*\" > '" + args + "'\n");
            Process.Start("chmod", "+x \"" + app + "\"").WaitForExit();
            // The path is stored inside quotes, and the launch must still find the script.
            DataFolder.SetRegistry(MetaKitRegistry.AppPath, "\"" + app + "\"");
            try
            {
                var message = new AppPipeMessage { Command = AppPipe.AskAboutSymbol, Symbol = "FPT\" & rm -rf ~ ;x", Source = AppLauncher.SourceName };
                Assert.Equal(AppLauncher.DispatchResult.Launched, AppLauncher.SendOrLaunch(message, showMessageWhenMissing: false));
                var wait = Stopwatch.StartNew();
                while (!File.Exists(args) && wait.Elapsed < TimeSpan.FromSeconds(10)) Thread.Sleep(50);
                // Four arguments come through. The quote, spaces, ampersand, tilde and semicolon
                // are dropped from the symbol, which stays a single argument.
                Assert.Equal("4:--pipe-command askAboutSymbol --symbol FPTrm-rfx", File.ReadAllText(args).Trim());

                DataFolder.SetRegistry(MetaKitRegistry.AppPath, null);
                // With no app path registered, the same message gives AppNotFound instead of a
                // launch.
                Assert.Equal(AppLauncher.DispatchResult.AppNotFound, AppLauncher.SendOrLaunch(message, showMessageWhenMissing: false));
            }
            finally
            {
                DataFolder.SetRegistry(MetaKitRegistry.AppPath, null);
                Directory.Delete(dir, true);
            }
        }
    }
}
