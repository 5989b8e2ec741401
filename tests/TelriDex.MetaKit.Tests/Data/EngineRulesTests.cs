/*
 * Unit tests for two engine rules, with no server. The first covers SessionGuard when the server
 * reports another machine for the account, using a fake session and a settable clock; the second
 * covers how WriteQueue merges and orders quote batches. The fakes keep state across calls, so
 * each test's steps depend on running in the order written.
 */
using Microsoft.Extensions.Logging.Abstractions;
using TelriDex.MetaKit.Contracts;
using TelriDex.MetaKit.Contracts.Storage;
using TelriDex.MetaKit.Data.Engine;
using TelriDex.MetaKit.Data.Realtime;

namespace TelriDex.MetaKit.Tests.Data;

public sealed class EngineRulesTests
{
    /// <summary>
    /// Fake realtime session: the test changes ConnectedDuration between checks and reads
    /// ReRegistered to count re-register calls.
    /// </summary>
    private sealed class Session : IRealtimeSession
    {
        public string? ConnectionId { get; set; } = "me";
        public bool IsConnected => true;
        public TimeSpan? ConnectedDuration { get; set; } = TimeSpan.FromMinutes(1);
        public int ReRegistered;
        public Task ReRegisterAsync() { ReRegistered++; return Task.CompletedTask; }
    }

    /// <summary>
    /// A clock that moves only when the test adds to Now, so the cooldown can be passed without
    /// waiting.
    /// </summary>
    private sealed class Clock : TimeProvider
    {
        public DateTimeOffset Now = DateTimeOffset.UtcNow;
        public override DateTimeOffset GetUtcNow() => Now;
    }

    [Fact]
    public async Task One_machine_per_account_re_registers_once_then_reports_kicked()
    {
        var server = "me";
        var session = new Session();
        var clock = new Clock();
        // The callback reads the local server variable on each check, so assigning it later
        // changes what the guard sees. A MAC address equal to the session's ConnectionId counts as
        // this machine.
        var guard = new SessionGuard(_ => Task.FromResult<ServerConnection?>(new() { MACAddress = server }), session, clock, NullLogger.Instance);
        Assert.False(await guard.IsLoggedInOnAnotherMachineAsync(default));

        server = "other";
        session.ConnectedDuration = TimeSpan.FromSeconds(10); // too fresh to judge: counting starts over
        Assert.False(await guard.IsLoggedInOnAnotherMachineAsync(default));
        session.ConnectedDuration = TimeSpan.FromMinutes(1);
        Assert.False(await guard.IsLoggedInOnAnotherMachineAsync(default));
        Assert.False(await guard.IsLoggedInOnAnotherMachineAsync(default)); // 2nd mismatch → re-register
        Assert.Equal(1, session.ReRegistered);

        // After a re-register, the next mismatch is not reported yet; the one after it, still
        // inside the cooldown, is.
        Assert.False(await guard.IsLoggedInOnAnotherMachineAsync(default));
        Assert.True(await guard.IsLoggedInOnAnotherMachineAsync(default)); // still mismatched within the cooldown
        clock.Now += SessionGuard.ReRegisterCooldown + TimeSpan.FromSeconds(1);
        Assert.False(await guard.IsLoggedInOnAnotherMachineAsync(default)); // past the cooldown: one more re-register
        Assert.Equal(2, session.ReRegistered);
    }

    private static SymbolType Type(string type, int priority) => new() { Type = type, Priority = priority, HasEOD = true, HasIntraday = true };

    private static QuoteBatch Batch(SymbolType type, DataKind kind, bool overwrite, params Quote[] quotes) =>
        new() { SymbolType = type, Kind = kind, Overwrite = overwrite, Quotes = new() { ["AAA"] = quotes.ToList() } };

    [Fact]
    public void Write_queue_merges_batches_of_one_symbol_and_serves_by_priority_then_kind()
    {
        // The lookup knows only AAA, so the ZZZ batch below is dropped. That leaves three entries:
        // index EOD, stock Minute, and stock EOD merged from three batches.
        var queue = new WriteQueue((symbol, type) => symbol == "AAA" ? new SymbolItem { Symbol = symbol, Type = type } : null);
        SymbolType stock = Type("stock", 1), index = Type("index", 2);

        queue.Enqueue(Batch(index, DataKind.EOD, false, DataTestKit.Bar(20240102, 1)));
        queue.Enqueue(Batch(stock, DataKind.Minute, true, DataTestKit.Bar(20240102, 1, 90000)));
        queue.Enqueue(Batch(stock, DataKind.EOD, true, DataTestKit.Bar(20240103, 5)));             // realtime: append
        queue.Enqueue(Batch(stock, DataKind.EOD, false, DataTestKit.Bar(20240102, 2), DataTestKit.Bar(20240103, 3))); // download keeps the queued bar
        queue.Enqueue(Batch(stock, DataKind.EOD, true, DataTestKit.Bar(20240102, 4)));             // realtime replaces its date
        queue.Enqueue(new QuoteBatch { SymbolType = stock, Kind = DataKind.EOD, Overwrite = false, Quotes = new() { ["ZZZ"] = [DataTestKit.Bar(1, 1)] } });
        Assert.Equal(3, queue.Count);
        Assert.Equal(1, queue.CountsByTypeKind()[("stock", DataKind.EOD)]);

        // The predicate names keys to hold back; with every key held, nothing comes out.
        Assert.Null(queue.Dequeue(key => true));
        // Holding only the stock Minute key makes stock EOD come out first, ahead of index, since
        // stock has priority 1 and index has 2.
        var first = queue.Dequeue(key => key == DataPaths.DownloadKey("stock", DataKind.Minute))!;
        // The merged entry is not an append, though its first batch came from realtime.
        Assert.Equal((DataKind.EOD, "stock", false), (first.Kind, first.SymbolType.Type, first.Append));
        // Merge trace: 0103=5 is queued first. The download adds 0102=2, and its 0103=3 yields to
        // the queued 5. The last realtime bar then replaces 0102 with 4.
        Assert.Equal([(20240102, 4f), (20240103, 5f)], first.Quotes.Select(q => (q.Date, q.Close)));
        Assert.Equal(DataKind.Minute, queue.Dequeue(_ => false)!.Kind);
        Assert.Equal("index", queue.Dequeue(_ => false)!.SymbolType.Type);
    }
}
