using System.Runtime.InteropServices;
using TelriDex.MetaKit.AmiBroker.Com;
using Microsoft.Extensions.Logging;

namespace TelriDex.MetaKit.AmiBroker;

/// <summary>
/// The native <c>Broker.Application</c> COM object, driven ONLY over its STA dispatcher.
///
/// This class talks to AmiBroker the way any OLE automation client would — it creates
/// the object, holds the reference, calls methods/properties, and releases it.
/// </summary>
public sealed class AmiBrokerSession : IDisposable
{
    // RPC_S_SERVER_UNAVAILABLE / RPC_E_DISCONNECTED / RPC_S_CALL_FAILED
    private const int RpcServerUnavailable = unchecked((int)0x800706BA);
    private const int RpcDisconnected = unchecked((int)0x80010108);
    private const int RpcCallFailed = unchecked((int)0x800706BE);

    public const string ProgId = "Broker.Application";

    private readonly StaWorker _sta = new("AmiBroker OLE");
    private readonly ILogger<AmiBrokerSession> _log;
    private object? _app;

    public AmiBrokerSession(ILogger<AmiBrokerSession> log) => _log = log;

    // ------------------------------------------------------------- pausing

    private int _suspended;

    /// <summary>
    /// Release the AmiBroker reference for the duration of the block. While suspended no
    /// OLE call reconnects; once the returned handle is disposed the next OLE call does.
    /// </summary>
    public async Task<IDisposable> SuspendAsync()
    {
        // Counted before releasing, so no call reconnects between the release and the return.
        // Nested suspends each hold one count.
        Interlocked.Increment(ref _suspended);
        try
        {
            // Only the wait gives up after 5 s. A long OLE call may still hold the STA, and the
            // queued Release is not cancelled.
            await _sta.InvokeAsync(Release).WaitAsync(TimeSpan.FromSeconds(5));
        }
        catch (TimeoutException)
        {
            _log.LogInformation("Lệnh OLE đang chờ AmiBroker — nhả kết nối sau");
        }
        return new Resume(this);
    }

    private sealed class Resume(AmiBrokerSession owner) : IDisposable
    {
        private int _done;

        // Nothing is reopened here: the next OLE call reconnects.
        public void Dispose()
        {
            // Dispose is idempotent; a second Dispose does not decrement again.
            if (Interlocked.Exchange(ref _done, 1) == 0)
                Interlocked.Decrement(ref owner._suspended);
        }
    }

    private bool Suspended => Volatile.Read(ref _suspended) > 0;

    // ----------------------------------------------------------- connection

    public Task<AmiConnectionInfo> ProbeAsync(bool launch) => _sta.InvokeAsync(() =>
    {
        var info = new AmiConnectionInfo { Running = AmiBrokerLocator.IsAnyRunning() };

        // A non-launching probe attaches to nothing when AmiBroker is not running or the session
        // is suspended. A launching probe while suspended reaches Ensure, which throws, and is
        // reported as not connected.
        if ((!info.Running && !launch) || (Suspended && !launch))
        {
            Release();
            return info;
        }

        // Plain status probes (launch == false) only attach when an AmiBroker window is
        // actually open.
        if (!launch && !AmiBrokerProcesses.AnyOpenWindow())
        {
            Release();
            return info;
        }

        try
        {
            dynamic app = Ensure();
            info.Connected = true;
            info.Running = true;

            try
            {
                // Version and ActiveSymbol are optional, so their failures are ignored.
                info.Version = (string)app.Version;
            }
            catch
            {
            }

            // Unlike Version, a failure here fails the whole probe and drops the reference.
            info.DatabasePath = (string)app.DatabasePath;

            try
            {
                var active = app.ActiveDocument;
                if (active != null)
                    info.ActiveSymbol = (string)active.Name;
            }
            catch
            {
            }
        }
        catch (Exception ex)
        {
            info.Connected = false;
            info.Error = Describe(ex);
            _log.LogDebug(ex, "Không kết nối được AmiBroker");
            Release();
        }
        return info;
    });

    // -------------------------------------------------------------- charting

    public Task OpenChartAsync(string symbol) => _sta.InvokeAsync(() => Retry(() =>
    {
        dynamic app = Ensure();
        app.Visible = true;

        // If there is an active document, retarget it to the symbol.
        dynamic? active = null;
        // A failing ActiveDocument read is treated as no document.
        try { active = app.ActiveDocument; } catch {}

        if (active != null)
        {
            // Setting Name retargets the open chart instead of opening a new one.
            active.Name = symbol;
            return true;
        }

        // No window yet, nothing to retarget. Open it.
        app.Documents.Open(symbol);
        return true;
    }));

    // --------------------------------------------------------------- refresh

    public Task RefreshAllAsync() => _sta.InvokeAsync(() => Retry(() =>
    {
        dynamic app = Ensure();
        app.RefreshAll();
        return true;
    }));

    // -------------------------------------------------------------- analysis

    /// <summary>
    /// Run an AFL through the application's Analysis object and export the result to the
    /// spec's export path.
    /// </summary>
    public Task RunLegacyAsync(LegacyRunSpec spec) =>
        _sta.InvokeAsync(() => Retry(() => 
        {
            dynamic app = Ensure();

            app.Visible = true;

            // An empty DatabasePath means no database is open.
            if (string.IsNullOrEmpty((string)app.DatabasePath))
                throw new InvalidOperationException("AmiBroker chưa mở database. Hãy mở database dùng dữ liệu MetaKit rồi thử lại.");

            // Catches the "Formula Error" dialog while the formula runs.
            using var watcher = AmiDialogWatcher.Start(spec.OnDialog);

            try
            {
                dynamic analysis = app.Analysis;

                analysis.LoadFormula(spec.FormulaPath);
                // Failure to clear filters is ignored; the run goes on.
                try { analysis.ClearFilters(); } catch { }
                analysis.ApplyTo = spec.ApplyTo;

                // Range modes 1 and 2 take a bar count, mode 3 takes a from/to date pair.
                analysis.RangeMode = spec.RangeMode;
                if (spec.RangeMode is 1 or 2)
                    analysis.RangeN = Math.Max(1, spec.RangeN);
                // Without both dates, mode 3 keeps whatever dates the Analysis already had.
                if (spec.RangeMode == 3 && spec.From is { } f && spec.To is { } t)
                {
                    analysis.RangeFromDate = f;
                    analysis.RangeToDate = t;
                }

                switch (spec.Action)
                {
                    case AnalysisAction.Scan: analysis.Scan(); break;
                    case AnalysisAction.Explore: analysis.Explore(); break;
                    case AnalysisAction.Backtest: analysis.Backtest(0); break;
                    case AnalysisAction.Optimize: analysis.Optimize(0); break;
                }
                // Checked before exporting, so a failed formula never produces an export file.
                watcher.ThrowIfFormulaError();

                // Removing the old file keeps a leftover export from being read as this run's
                // result.
                if (File.Exists(spec.ExportPath))
                    File.Delete(spec.ExportPath);

                analysis.Export(spec.ExportPath);
            }
            catch (Exception ex) when (ex is not AmiFormulaException && watcher.HasFormulaError)
            {
                // OLE can throw a second COMException after a bad formula.
                // Surface the formula error first.
                _log.LogDebug(ex, "Lời gọi OLE lỗi sau khi AmiBroker báo lỗi công thức");
                // The recorded formula error takes precedence; the COM error is rethrown only if
                // nothing was recorded.
                watcher.ThrowIfFormulaError();
                throw;
            }

            watcher.ThrowIfFormulaError();
            return true;
        }));

    /// <summary>
    /// Open a .apx analysis document, run an action on it and wait until it finishes;
    /// optionally export the result and close the document.
    /// </summary>
    public Task<bool> RunAnalysisDocAsync(
        string apxPath,
        AnalysisAction action,
        string? exportPath = null,
        bool closeWhenDone = false,
        CancellationToken ct = default,
        Action<AmiDialog>? onDialog = null) =>
        _sta.InvokeAsync(() => Retry(() =>
        {
            dynamic app = Ensure();
            app.Visible = true;

            // Same dialog watcher as RunLegacyAsync.
            using var watcher = AmiDialogWatcher.Start(onDialog);

            dynamic doc = app.AnalysisDocs.Open(apxPath);

            if (doc == null)
                throw new InvalidOperationException("AmiBroker không mở được file phân tích (.apx).");

            // Run returns at once: poll IsBusy until the document has finished.
            doc.Run((int)action);

            // The two-hour limit is counted from here.
            var started = DateTime.UtcNow;
            while (doc.IsBusy)
            {
                if (ct.IsCancellationRequested || watcher.HasFormulaError)
                {
                    // Abort failures are ignored so the formula or cancel error is what surfaces.
                    try { doc.Abort(); } catch { }
                    watcher.ThrowIfFormulaError();
                    throw new OperationCanceledException(ct);
                }
                if (DateTime.UtcNow - started > TimeSpan.FromHours(2))
                {
                    try { doc.Abort(); } catch { }
                    throw new TimeoutException("Phân tích chạy quá lâu.");
                }
                // Sleeping blocks the STA thread, so no other OLE call runs while the document is
                // busy.
                Thread.Sleep(300);
            }

            watcher.ThrowIfFormulaError();

            if (exportPath != null)
            {
                if (File.Exists(exportPath))
                    File.Delete(exportPath);
                doc.Export(exportPath);
            }

            // Closing happens only after the export, which needs the open document.
            if (closeWhenDone)
                doc.Close();

            return true;
        }));

    // ----------------------------------------------------------- connection

    private object Ensure()
    {
        // Refusing here also makes Retry's second attempt fail while suspended.
        if (Suspended)
        {
            Release();
            throw new InvalidOperationException("MetaKit đang cài plugin cho AmiBroker — thử lại sau ít giây.");
        }

        if (_app != null)
        {
            try
            {
                // A property read is the cheapest health check.
                _ = ((dynamic)_app).DatabasePath;
                // A cheap property read checks that the held reference still answers.
                return _app;
            }
            catch (COMException ex) when (IsDisconnected(ex))
            {
                // Only disconnect codes drop the reference; other COM errors propagate and keep
                // it.
                Release();
            }
        }

        // A missing ProgId registration raises AmiOleNotRegisteredException.
        var type = Type.GetTypeFromProgID(ProgId, throwOnError: false)
            ?? throw new AmiOleNotRegisteredException();

        // Creating Broker.Application launches AmiBroker if it is not running.
        _app = Activator.CreateInstance(type)
            ?? throw new InvalidOperationException("Không khởi tạo được AmiBroker.");

        return _app;
    }

    /// <summary>
    /// Reconnects once; a second disconnect propagates. The whole action reruns, so steps done
    /// before the disconnect are repeated.
    /// </summary>
    private T Retry<T>(Func<T> action)
    {
        try
        {
            return action();
        }
        catch (COMException ex) when (IsDisconnected(ex))
        {
            // AmiBroker was closed (or restarted) between calls. Reconnect once — this
            // relaunches it through the same COM activation.
            _log.LogInformation("Mất kết nối OLE với AmiBroker — kết nối lại");
            Release();
            return action();
        }
    }

    private static bool IsDisconnected(COMException ex) =>
        ex.HResult is RpcDisconnected or RpcServerUnavailable or RpcCallFailed;

    private void Release()
    {
        if (_app != null)
        {
            // Release errors are ignored; the reference is cleared regardless.
            try { Marshal.FinalReleaseComObject(_app); }
            catch { }
            _app = null;
        }
    }

    // ----------------------------------------------------------- helpers

    /// <summary>
    /// Whether an AmiBroker OLE server is registered on this machine.
    /// </summary>
    public static bool IsOleRegistered() =>
        Type.GetTypeFromProgID(ProgId, throwOnError: false) != null;

    /// <summary>
    /// 0x80040154 is "class not registered" and 0x80010001 is "call rejected" (server busy).
    /// </summary>
    public static string Describe(Exception ex) => ex switch
    {
        AmiOleNotRegisteredException => ex.Message,
        AmiFormulaException => ex.Message,
        COMException com when com.HResult == unchecked((int)0x80040154) =>
            AmiOleNotRegisteredException.Text,
        COMException com when IsDisconnected(com) =>
            "AmiBroker vừa đóng hoặc không phản hồi.",
        COMException com when com.HResult == unchecked((int)0x80010001) =>
            "AmiBroker đang bận (có hộp thoại đang mở?). Thử lại sau.",
        InvalidOperationException => ex.Message,
        _ => ex.Message
    };

    public void Dispose()
    {
        // Released on the STA thread that owns the object. Waits at most 3 s, then disposes the
        // worker regardless.
        _sta.InvokeAsync(Release).Wait(TimeSpan.FromSeconds(3));
        _sta.Dispose();
    }
}
