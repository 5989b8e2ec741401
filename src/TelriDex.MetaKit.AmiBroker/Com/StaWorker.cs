using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace TelriDex.MetaKit.AmiBroker.Com;

/// <summary>
/// One STA thread that runs every OLE call in turn. The thread registers an OLE message filter so
/// calls that AmiBroker rejects while it is busy are retried for a while instead of failing at once.
/// The thread starts with the first call.
/// </summary>
public sealed class StaWorker : IDisposable
{
    private readonly string _name;
    /// <summary>
    /// A single consumer thread keeps calls in the order they were queued.
    /// </summary>
    private readonly BlockingCollection<Action> _queue = new();
    private readonly object _gate = new();
    private Thread? _thread;

    public StaWorker(string name) => _name = name;

    public Task InvokeAsync(Action action) => InvokeAsync(() =>
    {
        action();
        return true;
    });

    public Task<T> InvokeAsync<T>(Func<T> func)
    {
        // Continuations must not run on the STA thread, where an awaiting caller would hold up the
        // queue.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        EnsureStarted();
        _queue.Add(() =>
        {
            // A failing call faults its own task. The worker thread keeps running.
            try { tcs.SetResult(func()); }
            catch (Exception ex) { tcs.SetException(ex); }
        });
        return tcs.Task;
    }

    private void EnsureStarted()
    {
        lock (_gate)
        {
            if (_thread != null) return;
            var thread = new Thread(Run) { Name = _name, IsBackground = true };
            // The apartment must be set before Start. It cannot be changed afterwards.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            _thread = thread;
        }
    }

    private void Run()
    {
        // The filter applies per thread, so it is registered here before any queued OLE call runs.
        CoRegisterMessageFilter(new MessageFilter(), out _);
        try
        {
            // The loop ends only after CompleteAdding and once every queued item has run.
            foreach (var work in _queue.GetConsumingEnumerable())
                work();
        }
        finally
        {
            CoRegisterMessageFilter(null, out _);
        }
    }

    public void Dispose()
    {
        // Queued work still runs after this, but the wait is capped at 3 s. InvokeAsync after
        // Dispose throws from Add.
        _queue.CompleteAdding();
        _thread?.Join(TimeSpan.FromSeconds(3));
    }

    [DllImport("ole32.dll")]
    private static extern int CoRegisterMessageFilter(IOleMessageFilter? newFilter, out IOleMessageFilter? oldFilter);

    /// <summary>Retries calls AmiBroker rejects as busy (SERVERCALL_RETRYLATER) for up to 30 seconds.</summary>
    private sealed class MessageFilter : IOleMessageFilter
    {
        private const int ServerCallIsHandled = 0;
        private const int ServerCallRetryLater = 2;
        private const int PendingMsgWaitDefProcess = 2;

        public int HandleInComingCall(int dwCallType, nint hTaskCaller, int dwTickCount, nint lpInterfaceInfo) =>
            ServerCallIsHandled;

        public int RetryRejectedCall(nint hTaskCallee, int dwTickCount, int dwRejectType) =>
            dwRejectType == ServerCallRetryLater && dwTickCount < 30_000 ? 150 : -1;

        public int MessagePending(nint hTaskCallee, int dwTickCount, int dwPendingType) =>
            PendingMsgWaitDefProcess;
    }
}
