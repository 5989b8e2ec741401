/*
 * Checks SettingsStore on disk: loading a settings file with unknown or out-of-range values and
 * repairing them, raising Changed on updates, saving settings and state, and recovering from
 * unreadable files. Each test uses a fresh AppPaths root, so the files it writes are the only ones
 * the store sees.
 */
using Microsoft.Extensions.Logging.Abstractions;
using TelriDex.MetaKit.Core.Common;
using TelriDex.MetaKit.Core.Settings;

namespace TelriDex.MetaKit.Tests.Core;

public class SettingsStoreTests
{
    [Fact]
    public void Loads_normalizes_updates_and_saves_settings_and_state()
    {
        var paths = new AppPaths(CoreTestKit.TempDir());
        // Almost every value here is unknown, empty or out of range, so the asserts below show how
        // the store repairs each one on load.
        File.WriteAllText(paths.SettingsFile, """
            {"theme":"purple","mode":"aiOnly","dataDir":" D:\\Data\\ ","symbolTypes":{"custom":false,"bond":true,"stock":false},
             "ai":{"reasoningEffort":"max","model":""},"backtest":{"commissionPct":9,"roundLot":0,"positionSizePct":20}}
            """);

        var store = new SettingsStore(paths, NullLogger<SettingsStore>.Instance);
        var s = store.Current;
        // The unknown theme falls back to system while the valid mode stays; the data folder loses
        // its surrounding spaces and its trailing backslash.
        Assert.Equal(("system", "aiOnly", @"D:\Data"), (s.Theme, s.Mode, s.DataDir));
        Assert.Equal(("medium", "gpt-5.6-luna"), (s.Ai.ReasoningEffort, s.Ai.Model));
        // CommissionPct 9 is capped to 5, RoundLot 0 is raised to 1, PositionSizePct 20 is kept,
        // and InitialEquity, absent from the file, takes its default of 1e9.
        Assert.Equal((5, 1, 20, 1e9), (s.Backtest.CommissionPct, s.Backtest.RoundLot, s.Backtest.PositionSizePct, s.Backtest.InitialEquity));
        // The custom entry is dropped from the map yet custom still counts as enabled; explicit
        // entries are honoured, index, absent from the file, is on, and cw is off.
        Assert.False(s.SymbolTypes.ContainsKey("custom"));
        Assert.True(s.IsSymbolTypeEnabled("custom"));
        Assert.True(s.IsSymbolTypeEnabled("bond"));
        Assert.False(s.IsSymbolTypeEnabled("stock"));
        Assert.True(s.IsSymbolTypeEnabled("index"));
        Assert.False(s.IsSymbolTypeEnabled("cw"));

        (AppSettings Old, AppSettings New)? changed = null;
        store.Changed += (o, n) => changed = (o, n);
        s.Theme = "light"; // Current is a copy
        // Update applies the edit, repairs it (MaxOpenPositions 0 becomes 1), raises Changed with
        // old and new values, and returns the result; the old theme being system shows the edit to
        // s never reached the store.
        var saved = store.Update(x => { x.Theme = "dark"; x.Backtest.MaxOpenPositions = 0; });
        Assert.Equal(("system", "dark"), (changed?.Old.Theme, changed?.New.Theme));
        Assert.Equal(1, saved.Backtest.MaxOpenPositions);
        store.UpdateState(x => x.LastCalculatedIndicesAt = "2024-01-05T15:00:00");

        // A second store over the same folder can only see what the first one wrote to disk.
        var reloaded = new SettingsStore(paths, NullLogger<SettingsStore>.Instance);
        Assert.Equal(("dark", "aiOnly", 1), (reloaded.Current.Theme, reloaded.Current.Mode, reloaded.Current.Backtest.MaxOpenPositions));
        Assert.Equal("2024-01-05T15:00:00", reloaded.State.LastCalculatedIndicesAt);
        Assert.True(File.Exists(Path.Combine(paths.Root, "state.json")));
    }

    [Fact]
    public void Corrupt_files_fall_back_to_defaults_and_are_kept_aside()
    {
        var paths = new AppPaths(CoreTestKit.TempDir());
        // Both files are unreadable: settings holds truncated JSON and state holds null bytes.
        File.WriteAllText(paths.SettingsFile, "{ \"theme\": ");
        File.WriteAllText(Path.Combine(paths.Root, "state.json"), "\0\0\0");

        var store = new SettingsStore(paths, NullLogger<SettingsStore>.Instance);

        Assert.Equal(("system", "full", 100), (store.Current.Theme, store.Current.Mode, store.Current.Backtest.RoundLot));
        Assert.False(store.State.ForceLoginPrompt);
        // The broken file is kept beside the new one under a corrupt- name with its content
        // unchanged, so loading defaults does not lose what was there.
        Assert.Equal("{ \"theme\": ", File.ReadAllText(Assert.Single(Directory.GetFiles(paths.Root, "settings.json.corrupt-*"))));
        Assert.Single(Directory.GetFiles(paths.Root, "state.json.corrupt-*"));
    }
}
