/*
 * Checks a static update feed on a timer or on demand, downloads a newer installer, verifies its
 * size, SHA-256 and Authenticode publisher, and later launches it elevated and silent. Start runs
 * a background loop calling CheckAsync; CheckNowAsync uses the same path, and a semaphore allows
 * one check at a time. A verified download is staged in _ready/_readyFile under _gate, and
 * LaunchInstaller, directly or through ApplyOnExit, re-verifies and runs it. Every change goes
 * through SetStatus, which raises Changed with a copy.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using TelriDex.MetaKit.Core.Common;
using TelriDex.MetaKit.Core.Updates;
using Microsoft.Extensions.Logging;

namespace TelriDex.MetaKit.App.Services;

/// <summary>Snapshot of the updater state for the UI.</summary>
public sealed class UpdateStatusView
{
    public string State { get; set; } = "idle"; // idle | checking | downloading | ready | error | disabled
    public string CurrentVersion { get; set; } = "";
    public string? AvailableVersion { get; set; }
    public string? Notes { get; set; }
    /// <summary>
    /// Rounded to three decimals during download and set to 1 once an installer is staged.
    /// </summary>
    public double? Progress { get; set; }       // 0..1 while downloading
    public string? Message { get; set; }
    public DateTimeOffset? LastCheckedAt { get; set; }
}

/// <summary>Silent auto-update over a static feed. Downloads the installer in the background and applies it
/// when the app exits or the user asks. The installer runs elevated with <c>/SILENT /MKUPDATE=1</c>.</summary>
public sealed class UpdateService : IDisposable
{
    private readonly UpdateFeed? _feed;
    private readonly SemVersion? _current;
    private readonly string _downloadDir;
    private readonly string _setupLog;
    private readonly INotifier _notifier;
    private readonly ILogger _log;
    private readonly HttpClient _http;
    private readonly CancellationTokenSource _cts = new();

    /// <summary>
    /// Used with a zero timeout, so a second concurrent check returns the current status instead of
    /// queueing.
    /// </summary>
    private readonly SemaphoreSlim _checkGate = new(1, 1);
    /// <summary>
    /// Guards _status, _ready, _readyFile and _launched across the background loop, UI calls and
    /// the exit path.
    /// </summary>
    private readonly object _gate = new();

    private UpdateStatusView _status;
    private UpdateManifest? _ready;
    private string? _readyFile;
    /// <summary>
    /// Version last announced through the notifier, so later checks that find the same version do
    /// not notify again.
    /// </summary>
    private string? _notifiedVersion;
    /// <summary>
    /// Starts at -1 so the first report of a download, even 0, passes the one-percent threshold.
    /// </summary>
    private double _lastProgress = -1;
    /// <summary>
    /// Set once Setup has actually started; later LaunchInstaller calls return true without
    /// starting it again.
    /// </summary>
    private bool _launched;

    /// <summary>
    /// WaitForElevatedSetup looks for this name under both the Local\ and Global\ prefixes.
    /// </summary>
    private const string SetupMutexName = "TelriDex.MetaKit6.Setup";

    private static readonly TimeSpan FirstCheckDelay = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);

    public UpdateService(string feedUrl, string currentVersion, string downloadDir,
                         string setupLog, INotifier notifier, ILogger log)
    {
        _downloadDir = downloadDir;
        _setupLog = setupLog;
        _notifier = notifier;
        _log = log;

        // The connect timeout is short, while the 30-minute overall timeout leaves room for large
        // installer downloads.
        _http = new HttpClient(new SocketsHttpHandler
        {
            AutomaticDecompression = DecompressionMethods.All,
            ConnectTimeout = TimeSpan.FromSeconds(20),
        })
        {
            Timeout = TimeSpan.FromMinutes(30),
        };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("TelriDex-MetaKit/" + currentVersion);

        // A bad feed URL is only logged; _feed stays null, which disables updating instead of
        // failing construction.
        try
        {
            _feed = new UpdateFeed(_http, feedUrl);
        }
        catch (ArgumentException ex)
        {
            _log.LogWarning("Địa chỉ cập nhật không hợp lệ: {Message}", ex.Message);
        }

        // An unparsable version leaves _current null, which also disables updating.
        SemVersion.TryParse(currentVersion, out _current);

        // Requires a valid feed, a parsable current version and a copy installed by Setup.
        Enabled = _feed is not null && _current is not null && IsInstalledBySetup();
        _status = new UpdateStatusView
        {
            State = Enabled ? "idle" : "disabled",
            CurrentVersion = currentVersion,
            Message = Enabled ? null : "Bản chạy thử (không cài bằng bộ cài) nên không tự cập nhật.",
        };
    }

    /// <summary>Fires (background thread) whenever the status changes.</summary>
    public event Action<UpdateStatusView>? Changed;

    public bool Enabled { get; }

    /// <summary>True when running from an Inno install: the setup places unins*.exe next to the app.</summary>
    public static bool IsInstalledBySetup()
    {
        try
        {
            var dir = AppContext.BaseDirectory;
            // Both the uninstaller executable and its data file must exist; any I/O error counts
            // as not installed.
            return Directory.EnumerateFiles(dir, "unins*.exe").Any()
                   && Directory.EnumerateFiles(dir, "unins*.dat").Any();
        }
        catch (Exception)
        {
            return false;
        }
    }

    public UpdateStatusView GetStatus()
    {
        lock (_gate)
        {
            return Clone(_status);
        }
    }

    public void Start()
    {
        if (!Enabled)
        {
            _log.LogInformation("Không cài bằng bộ cài — bỏ qua cập nhật tự động");
            return;
        }

        // Nothing is staged yet, so every leftover download from earlier runs is deleted.
        CleanupDownloads(keep: null);

        var ct = _cts.Token;
        // Fire-and-forget loop; Dispose's cancellation ends the delays, and the
        // OperationCanceledException is swallowed below. CheckAsync catches its own failures, so
        // one bad check does not stop the loop.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(FirstCheckDelay, ct).ConfigureAwait(false);
                while (!ct.IsCancellationRequested)
                {
                    await CheckAsync(userInitiated: false, ct).ConfigureAwait(false);
                    await Task.Delay(CheckInterval, ct).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
            }
        }, ct);
    }

    /// <summary>User clicked "Kiểm tra cập nhật".</summary>
    public Task<UpdateStatusView> CheckNowAsync()
        => CheckAsync(userInitiated: true, _cts.Token);

    /// <summary>
    /// Fetches the manifest, compares it with the running version, then downloads, verifies and
    /// stages a newer installer and notifies once per version; every path returns a status
    /// snapshot.
    /// </summary>
    private async Task<UpdateStatusView> CheckAsync(bool userInitiated, CancellationToken ct)
    {
        if (!Enabled || _feed is null || _current is null)
        {
            return GetStatus();
        }

        // One check at a time; a concurrent click just returns the current status.
        if (!await _checkGate.WaitAsync(0, ct).ConfigureAwait(false))
        {
            return GetStatus();
        }

        try
        {
            SetStatus(s =>
            {
                s.State = "checking";
                s.Message = null;
                s.Progress = null;
            });

            var manifest = await _feed.GetManifestAsync(ct).ConfigureAwait(false);
            var checkedAt = DateTimeOffset.Now;

            // Same or older version: any staged installer is forgotten (its file stays until a
            // later cleanup) and the status reports up to date.
            if (manifest.ParsedVersion.CompareTo(_current) <= 0)
            {
                lock (_gate)
                {
                    _ready = null;
                    _readyFile = null;
                }

                SetStatus(s =>
                {
                    s.State = "idle";
                    s.AvailableVersion = null;
                    s.Notes = null;
                    s.Progress = null;
                    s.LastCheckedAt = checkedAt;
                    s.Message = "Bạn đang dùng bản mới nhất.";
                });
                return GetStatus();
            }

            SetStatus(s =>
            {
                s.State = "downloading";
                s.AvailableVersion = manifest.Version;
                s.Notes = manifest.Notes;
                s.Progress = 0;
                s.LastCheckedAt = checkedAt;
            });

            // Reset so the first progress report of this download is always published.
            _lastProgress = -1;
            var progress = new SyncProgress(p =>
            {
                // Publishes only steps of at least one percentage point, plus the final 1; e.g.
                // reports 0.004, 0.012, 0.015 publish 0.004 and 0.015.
                if (p - _lastProgress >= 0.01 || p >= 1)
                {
                    _lastProgress = p;
                    SetStatus(s => s.Progress = Math.Round(p, 3));
                }
            });

            var file = await _feed.DownloadAsync(manifest, _downloadDir, progress, ct)
                .ConfigureAwait(false);

            // Integrity: manifest SHA-256/size + Authenticode (must match our own app's signer).
            var problem = VerifyInstaller(file, manifest);
            // A failed check deletes the download and throws InvalidDataException, whose message
            // Friendly passes to the UI unchanged.
            if (problem is not null)
            {
                TryDelete(file);
                throw new InvalidDataException(problem);
            }

            lock (_gate)
            {
                _ready = manifest;
                _readyFile = file;
            }

            // Runs only after staging, so the verified file survives while other files in the
            // folder are removed.
            CleanupDownloads(keep: file);
            SetStatus(s =>
            {
                s.State = "ready";
                s.Progress = 1;
                s.Message = null;
            });
            _log.LogInformation("Đã tải bộ cài {Version}: {File}", manifest.Version, file);

            // Compared before assignment, giving one notification per new version for the life of
            // the process.
            if (_notifiedVersion != manifest.Version)
            {
                _notifiedVersion = manifest.Version;
                _notifier.Info(
                    "Có bản cập nhật MetaKit " + manifest.Version,
                    "Bản mới sẽ được cài khi bạn thoát TelriDex MetaKit (Windows hỏi quyền quản trị). " +
                    "Muốn cài ngay: Cài đặt › Hệ thống › Cài bản cập nhật.");
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // A failure with a staged installer still on disk keeps the state "ready", so a failed
            // re-check does not hide an installable update.
            _log.LogInformation("Kiểm tra cập nhật thất bại: {Message}", ex.Message);
            bool hasReady;
            lock (_gate)
            {
                hasReady = _ready is not null && _readyFile is not null && File.Exists(_readyFile);
            }

            SetStatus(s =>
            {
                s.State = hasReady ? "ready" : "error";
                s.Progress = hasReady ? 1 : null;
                s.LastCheckedAt = DateTimeOffset.Now;
                s.Message = Friendly(ex);
            });
        }
        finally
        {
            // Runs only after the gate was taken; the early returns above happen before the try.
            _checkGate.Release();
        }

        return GetStatus();
    }

    /// <summary>SHA-256/size from the manifest plus an Authenticode signer match against the running app.
    /// Returns a human reason when the installer must NOT be run.</summary>
    private static string? VerifyInstaller(string file, UpdateManifest manifest)
    {
        // Size is compared first, so thanks to the short-circuit || the hash is computed only on a
        // size match; lowercase hex is compared case-insensitively with the manifest value.
        using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            if (stream.Length != manifest.Size
                || !string.Equals(Convert.ToHexStringLower(SHA256.HashData(stream)), manifest.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                return "Bộ cài tải về không khớp SHA-256 công bố.";
            }
        }

        // When the running executable is signed, the installer must carry the same publisher.
        // Unsigned runs skip the signer check.
        var ourSigner = Authenticode.GetTrustedPublisher(Environment.ProcessPath);
        if (ourSigner is not null)
        {
            // A signed app refuses an installer that is unsigned or signed by another publisher,
            // and the message names that publisher.
            var setupSigner = Authenticode.GetTrustedPublisher(file);
            if (setupSigner is null)
            {
                return "Bộ cài tải về không có chữ ký số hợp lệ.";
            }

            if (!Authenticode.SamePublisher(ourSigner, setupSigner))
            {
                return "Bộ cài tải về được ký bởi đơn vị khác (" + setupSigner + ").";
            }
        }

        return null;
    }

    // ----------------------------- install -----------------------------

    /// <summary>Run the staged installer (elevated, silent). <paramref name="relaunch"/> reopens MetaKit
    /// after install (the user asked to update now); otherwise the tray keeps running. Returns false when
    /// there is nothing to install or the user declined the UAC prompt.</summary>
    public bool LaunchInstaller(bool relaunch)
    {
        UpdateManifest manifest;
        string file;
        lock (_gate)
        {
            // After a successful launch, repeated calls report success without starting Setup
            // again.
            if (_launched)
            {
                return true;
            }

            // The null-forgiving reads are checked just below: a null manifest or file, or a
            // deleted file, returns false.
            manifest = _ready!;
            file = _readyFile!;
        }

        if (manifest is null || file is null || !File.Exists(file))
        {
            return false;
        }

        FileStream? lockStream = null;

        try
        {
            // Re-check right before launch: hold the file open without write sharing so it cannot be
            // replaced, and verify again in case it changed on disk.
            lockStream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
            // VerifyInstaller opens its own read stream, which the lock stream's FileShare.Read
            // permits.
            var problem = VerifyInstaller(file, manifest);
            if (problem is not null)
            {
                _log.LogWarning("Không chạy bộ cài cập nhật: {Problem}", problem);
                SetStatus(s =>
                {
                    s.State = "error";
                    s.Message = problem;
                });
                return false;
            }

            // The setup log path is quoted so paths with spaces survive as one argument.
            var args = "/SILENT /SUPPRESSMSGBOXES /NORESTART /NOCANCEL /MKUPDATE=1 " +
                       $"/MKPID={Environment.ProcessId} /LOG=\"{_setupLog}\"";
            if (relaunch)
            {
                args += " /MKRELAUNCH=1";
            }

            // Free the single-instance gate for the installer's relaunched run; take it back whenever
            // Setup does not start.
            InstallerMutex.Release();
            // Shell execution lets Windows show the UAC elevation prompt; a declined prompt
            // surfaces as the Win32Exception caught below.
            var startInfo = new ProcessStartInfo(file, args)
            {
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(file),
            };

            using var loader = Process.Start(startInfo);
            // A null process means nothing started, so the single-instance gate is taken back.
            if (loader is null)
            {
                InstallerMutex.Acquire();
                return false;
            }

            // Only the relaunch path waits for Setup to confirm elevation; with relaunch false the
            // method succeeds as soon as the loader starts.
            if (relaunch && !WaitForElevatedSetup(loader, TimeSpan.FromMinutes(3)))
            {
                // UAC declined or a setup blocker: do NOT quit, so the user's work stays safe and the
                // downloaded installer stays on disk for a later attempt.
                InstallerMutex.Acquire();
                _log.LogInformation(
                    "Bộ cài cập nhật thoát trước khi chạy (mã {Code}) — có thể người dùng từ chối UAC",
                    loader.HasExited ? loader.ExitCode : -1);
                SetStatus(s => s.Message =
                    "Bản cập nhật chưa được cài (bạn đã huỷ yêu cầu quyền quản trị?). Thử lại khi sẵn sàng.");
                return false;
            }

            // Recorded only after a confirmed start, so failed attempts can be retried.
            lock (_gate)
            {
                _launched = true;
            }

            _log.LogInformation("Đã chạy bộ cài {Version} (mở lại app: {Relaunch})", manifest.Version, relaunch);
            return true;
        }
        catch (Win32Exception w) when (w.NativeErrorCode == 1223) // ERROR_CANCELLED: UAC declined
        {
            InstallerMutex.Acquire();
            _log.LogInformation("Người dùng từ chối quyền quản trị cho bộ cài cập nhật");
            SetStatus(s => s.Message = "Bạn đã huỷ yêu cầu quyền quản trị — bản cập nhật chưa được cài.");
            return false;
        }
        catch (Exception ex)
        {
            InstallerMutex.Acquire();
            _log.LogWarning(ex, "Không chạy được bộ cài cập nhật");
            SetStatus(s => s.Message = "Không chạy được bộ cài cập nhật: " + ex.Message);
            return false;
        }
        finally
        {
            // The installer file stays locked against replacement until Setup has started or the
            // launch has failed.
            lockStream?.Dispose();
        }
    }

    /// <summary>Waits until the elevated Setup signals its mutex. Returns false if the loader exits first
    /// (e.g. the UAC prompt was cancelled); on timeout, true while the loader is still running.</summary>
    private static bool WaitForElevatedSetup(Process setupLoader, TimeSpan timeout)
    {
        // Each pass checks both mutex namespaces, then waits up to 300 ms for the loader to exit;
        // a 3-minute timeout allows roughly 600 passes.
        var deadline = Stopwatch.StartNew();
        while (deadline.Elapsed < timeout)
        {
            if (MutexExists(@"Local\" + SetupMutexName) || MutexExists(@"Global\" + SetupMutexName))
            {
                return true;
            }

            if (setupLoader.WaitForExit(300))
            {
                return false;
            }
        }

        // On timeout the result depends only on whether the loader is still alive.
        return !setupLoader.HasExited;
    }

    private static bool MutexExists(string name)
    {
        try
        {
            if (Mutex.TryOpenExisting(name, out var mutex))
            {
                // The handle is only a probe and is released at once.
                mutex.Dispose();
                return true;
            }

            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return true; // exists, but owned by another session/account
        }
        catch (Exception)
        {
            // Any other error counts as absent.
            return false;
        }
    }

    /// <summary>Auto-apply on normal exit (caller already asked the user to confirm).</summary>
    public void ApplyOnExit()
    {
        bool pending;
        lock (_gate)
        {
            // Launches only when an installer is staged and none has started yet;
            // LaunchInstaller's result is ignored here.
            pending = !_launched && _ready is not null;
        }

        if (pending)
        {
            LaunchInstaller(relaunch: false);
        }
    }

    private void CleanupDownloads(string? keep)
    {
        try
        {
            if (!Directory.Exists(_downloadDir))
            {
                return;
            }

            foreach (var file in Directory.EnumerateFiles(_downloadDir))
            {
                // Full paths are compared case-insensitively, so differently written paths to the
                // kept file still match; with keep null every file goes. Subdirectories are not
                // touched.
                if (keep is null || !string.Equals(Path.GetFullPath(file), Path.GetFullPath(keep), StringComparison.OrdinalIgnoreCase))
                {
                    TryDelete(file);
                }
            }
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Không dọn được thư mục cập nhật");
        }
    }

    /// <summary>
    /// Order matters: the 404 arm must come before the general HttpRequestException arm.
    /// TaskCanceledException here is an HttpClient timeout, since cancellation by the service's own
    /// token is filtered out earlier in CheckAsync.
    /// </summary>
    private static string Friendly(Exception ex) => ex switch
    {
        HttpRequestException http when http.StatusCode == HttpStatusCode.NotFound =>
            "Máy chủ chưa có thông tin bản cập nhật.",
        HttpRequestException =>
            "Không kết nối được máy chủ cập nhật. Kiểm tra Internet rồi thử lại.",
        TaskCanceledException =>
            "Máy chủ cập nhật phản hồi quá chậm. Thử lại sau.",
        InvalidDataException => ex.Message,
        IOException or UnauthorizedAccessException => "Không lưu được bộ cài: " + ex.Message,
        _ => "Kiểm tra cập nhật thất bại: " + ex.Message,
    };

    /// <summary>
    /// Mutates the shared status under the lock but raises Changed outside it with a copy, so
    /// handlers run without holding the lock; handler exceptions are logged and swallowed.
    /// </summary>
    private void SetStatus(Action<UpdateStatusView> change)
    {
        UpdateStatusView copy;
        lock (_gate)
        {
            change(_status);
            copy = Clone(_status);
        }

        try
        {
            Changed?.Invoke(copy);
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Lỗi khi báo trạng thái cập nhật");
        }
    }

    /// <summary>
    /// Copies field by field, so any new UpdateStatusView property must be added here or snapshots
    /// will drop it.
    /// </summary>
    private static UpdateStatusView Clone(UpdateStatusView s) => new()
    {
        State = s.State,
        CurrentVersion = s.CurrentVersion,
        AvailableVersion = s.AvailableVersion,
        Notes = s.Notes,
        Progress = s.Progress,
        Message = s.Message,
        LastCheckedAt = s.LastCheckedAt,
    };

    private static void TryDelete(string path)
    {
        try
        {
            // Errors are ignored; a leftover file is retried by a later CleanupDownloads.
            File.Delete(path);
        }
        catch (Exception)
        {
        }
    }

    public void Dispose()
    {
        // Cancellation ends the background loop's delays and any in-flight check; the HTTP client
        // is disposed afterwards.
        _cts.Cancel();
        _cts.Dispose();
        _http.Dispose();
    }

    /// <summary>IProgress that raises on the calling thread (no SynchronizationContext capture).</summary>
    private sealed class SyncProgress : IProgress<double>
    {
        private readonly Action<double> _report;

        public SyncProgress(Action<double> report) => _report = report;

        /// <summary>
        /// Calls the callback synchronously on the reporting thread, unlike Progress&lt;T&gt;,
        /// which posts to a captured context or the thread pool.
        /// </summary>
        public void Report(double value) => _report(value);
    }
}
