/*
 * Builds the status the settings page shows from the install search, the OLE registration check
 * and a connection probe, and keeps the last result. One semaphore serializes calls, so a caller
 * that waited behind a refresh gets that fresh view instead of starting another.
 */
using Microsoft.Extensions.Logging;

namespace TelriDex.MetaKit.AmiBroker;

/// <summary>AmiBroker as the settings page shows it.</summary>
public sealed class AmiStatusView
{
    public List<AmiInstallView> Installs { get; set; } = [];
    /// <summary>Broker.Application is registered, so MetaKit can drive AmiBroker.</summary>
    public bool OleRegistered { get; set; }
    public AmiConnectionInfo Connection { get; set; } = new();
    public DateTime CheckedAt { get; set; }
}

/// <summary>The last AmiBroker status, refreshed when older than half a minute or when asked.</summary>
public sealed class AmiStatusCache(AmiBrokerLocator locator, AmiBrokerSession session, ILogger<AmiStatusCache> log)
{
    private static readonly TimeSpan MaxAge = TimeSpan.FromSeconds(30);
    private readonly SemaphoreSlim _gate = new(1, 1);

    public AmiStatusView? Last { get; private set; }

    public async Task<AmiStatusView> GetAsync(bool forceRefresh = false)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // A view is reused while it is under 30 seconds old: checked at 10:00:00, a call at
            // 10:00:20 returns it and one at 10:00:31 rebuilds it; forceRefresh always rebuilds.
            if (!forceRefresh && Last is { } last && DateTime.Now - last.CheckedAt < MaxAge)
                return last;

            var view = new AmiStatusView
            {
                Installs = await Task.Run(locator.FindInstalls).ConfigureAwait(false),
                OleRegistered = AmiBrokerSession.IsOleRegistered(),
                CheckedAt = DateTime.Now,
            };
            try
            {
                view.Connection = await session.ProbeAsync(false).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                log.LogDebug(ex, "Không kiểm tra được kết nối AmiBroker");
                // A failed probe still yields a view, with Running taken from a process check and
                // Error from the exception.
                view.Connection = new AmiConnectionInfo { Running = AmiBrokerLocator.IsAnyRunning(), Error = AmiBrokerSession.Describe(ex) };
            }
            return Last = view;
        }
        finally
        {
            _gate.Release();
        }
    }
}
