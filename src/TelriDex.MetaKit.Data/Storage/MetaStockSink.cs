/*
 * Drives an external bridge process that writes MetaStock data. The bridge is started with this
 * process id and a per-user pipe name, then reached over a named pipe where each request is one
 * JSON line and each reply is the next line read back. StartAsync performs a hello handshake and
 * sets the base directory before reporting ready. _gate admits one operation at a time, which is
 * what pairs each reply with its request. A transport failure sets State to error and tears
 * everything down; caller cancellation sets it to off, tears down and rethrows.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using TelriDex.MetaKit.Contracts;
using TelriDex.MetaKit.Contracts.Integration;
using TelriDex.MetaKit.Core.Common;
using Microsoft.Extensions.Logging;

namespace TelriDex.MetaKit.Data.Storage;

/// <summary>
/// Ghi sang MetaStock MetaLib 32-bit qua cầu nối x86 riêng (named pipe + JSON lines).
/// </summary>
public sealed class MetaStockSink : IAsyncDisposable
{
    private readonly ILogger<MetaStockSink> _log;
    private Process? _process;
    private NamedPipeClientStream? _pipe;
    private StreamReader? _reader;
    private StreamWriter? _writer;
    /// <summary>
    /// Stamped onto each request, but replies are paired by order under _gate, not by comparing
    /// this id.
    /// </summary>
    private long _nextId;
    /// <summary>
    /// Makes StartAsync a no-op for the same directory; StopCoreAsync clears it, which forces a
    /// full restart next time.
    /// </summary>
    private string? _baseDirectory;
    /// <summary>
    /// Held for a whole request/reply exchange, so two callers can never read each other's reply
    /// line.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>Trạng thái: off | starting | ready | unsupported | error.</summary>
    public string State { get; private set; } = "off";

    /// <summary>Thông báo gần nhất kèm trạng thái <see cref="State"/> (vd lý do chuyển sang error/unsupported).</summary>
    public string? Message { get; private set; }

    public MetaStockSink(ILogger<MetaStockSink> log) => _log = log;

    public static string BridgePath => Path.Combine(AppContext.BaseDirectory, "metastock", "TelriDex.MetaKit.MetaStockBridge.exe");

    public static bool IsInstalled => File.Exists(BridgePath);

    public bool IsReady => State == "ready";

    /// <summary>Khởi động cầu nối (idempotent: không khởi động lại nếu đã sẵn sàng cùng thư mục).</summary>
    public async Task<bool> StartAsync(string metaStockDir, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            // A different directory, or any state other than ready, falls through to a full
            // restart of the bridge.
            if (State == "ready" && _baseDirectory == metaStockDir) return true;
            if (!IsInstalled)
            {
                State = "unsupported";
                Message = "Bản cài này không kèm cầu nối MetaStock.";
                return false;
            }

            State = "starting";
            Message = null;
            // Tears down any earlier bridge, pipe and process before a new one is launched.
            await StopCoreAsync();

            // The pipe name is keyed on the user's SID, or on the user name when no SID is
            // available, and the same name goes to the bridge on its command line.
            var pipeName = MetaStockBridge.PipeName(WindowsIdentity.GetCurrent().User?.Value ?? Environment.UserName);
            var psi = new ProcessStartInfo(BridgePath, $"--parent {Environment.ProcessId} --pipe \"{pipeName}\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(BridgePath)!,
            };
            _process = Process.Start(psi);

            var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            // When the 15-second limit fires and the caller's token is not cancelled, the
            // exception reaches the first catch below and the state becomes error.
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                timeout.CancelAfter(TimeSpan.FromSeconds(15));
                await pipe.ConnectAsync(timeout.Token);
            }

            _pipe = pipe;
            var utf8 = new UTF8Encoding(false);
            _reader = new StreamReader(pipe, utf8);
            // AutoFlush sends each request line immediately, "\n" fixes the line terminator, and
            // the UTF-8 encoding without BOM keeps a byte-order mark off the first line.
            _writer = new StreamWriter(pipe, utf8) { AutoFlush = true, NewLine = "\n" };

            // A reply with Ok false from either step throws, which lands in the error catch and
            // tears down the bridge.
            var hello = await SendCoreAsync(new MetaStockRequest { Op = "hello" }, ct);
            if (!hello.Ok) throw new InvalidOperationException(hello.Error ?? "Cầu nối MetaStock không phản hồi");

            var setDir = await SendCoreAsync(new MetaStockRequest { Op = "setBaseDirectory", BaseDirectory = metaStockDir }, ct);
            if (!setDir.Ok) throw new InvalidOperationException(setDir.Error ?? "Không đặt được thư mục MetaStock");

            _baseDirectory = metaStockDir;
            State = "ready";
            return true;
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _log.LogWarning(ex, "Không khởi động được cầu nối MetaStock");
            State = "error";
            // A COM "Class not registered" failure, detected by its text or by the code 80040154,
            // is replaced with a hint to register MetaLib again; any other failure keeps its raw
            // message.
            Message = ex.Message.Contains("Class not registered", StringComparison.OrdinalIgnoreCase)
                   || ex.Message.Contains("80040154", StringComparison.OrdinalIgnoreCase)
                ? "Thư viện MetaLib chưa được đăng ký. Bật lại tuỳ chọn MetaStock để đăng ký (cần quyền quản trị)."
                : ex.Message;
            await StopCoreAsync();
            return false;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Cancellation by the caller is not an error: the state returns to off, the bridge is
            // stopped, and the exception is rethrown.
            State = "off";
            await StopCoreAsync();
            throw;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Each write helper maps to a single bridge operation, and SendAsync returns false without
    /// sending anything unless the sink is ready.
    /// </summary>
    public Task<bool> WriteEodAsync(SymbolItem symbol, SymbolType type, List<Quote> quotes, bool sort, CancellationToken ct)
        => SendAsync(new MetaStockRequest { Op = "writeEod", Symbol = symbol, SymbolType = type, Quotes = quotes, Sort = sort }, ct);

    public Task<bool> UpdateLastEodAsync(SymbolItem symbol, SymbolType type, Quote quote, CancellationToken ct)
        => SendAsync(new MetaStockRequest { Op = "updateLastEod", Symbol = symbol, SymbolType = type, Quote = quote }, ct);

    public Task<bool> WriteIntradayAsync(SymbolItem symbol, SymbolType type, List<Quote> quotes, bool sort, CancellationToken ct)
        => SendAsync(new MetaStockRequest { Op = "writeIntraday", Symbol = symbol, SymbolType = type, Quotes = quotes, Sort = sort }, ct);

    public Task<bool> AppendIntradayAsync(SymbolItem symbol, SymbolType type, List<Quote> quotes, CancellationToken ct)
        => SendAsync(new MetaStockRequest { Op = "appendIntraday", Symbol = symbol, SymbolType = type, Quotes = quotes }, ct);

    /// <summary>Yêu cầu cầu nối tính các chỉ số tuỳ biến.</summary>
    public Task<bool> CalculateIndexesAsync(float baseValue, int baseDate, List<CustomIndex> indexes, SymbolType stockType, CancellationToken ct)
        => SendAsync(new MetaStockRequest
        {
            Op = "calculateIndexes",
            BaseValue = baseValue,
            BaseDate = baseDate,
            Indexes = indexes,
            SymbolType = stockType,
        }, ct);

    private async Task<bool> SendAsync(MetaStockRequest request, CancellationToken ct)
    {
        // Readiness is checked before waiting on the gate. If a teardown happens during the wait,
        // SendCoreAsync throws because the writer is null, and the catch below reports error.
        if (!IsReady) return false;
        await _gate.WaitAsync(ct);
        try
        {
            var response = await SendCoreAsync(request, ct);
            // A failure reported by the bridge is only logged and the connection is kept; only
            // exceptions tear it down.
            if (!response.Ok) _log.LogWarning("MetaStock {Op} lỗi: {Error}", request.Op, response.Error);
            return response.Ok;
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _log.LogWarning(ex, "Mất kết nối cầu nối MetaStock");
            State = "error";
            Message = "Mất kết nối cầu nối MetaStock: " + ex.Message;
            await StopCoreAsync();
            return false;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Lời đáp còn treo trên pipe: bỏ kết nối để lệnh sau không đọc nhầm lời đáp cũ.
            State = "off";
            await StopCoreAsync();
            throw;
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<MetaStockResponse> SendCoreAsync(MetaStockRequest request, CancellationToken ct)
    {
        if (_writer is null || _reader is null) throw new InvalidOperationException("Cầu nối MetaStock chưa kết nối");
        request.Id = Interlocked.Increment(ref _nextId);
        await _writer.WriteLineAsync(JsonSerializer.Serialize(request, JsonDefaults.Pascal).AsMemory(), ct);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // When this 5-minute read limit fires and ct is not cancelled, SendAsync treats it as a
        // lost connection.
        timeout.CancelAfter(TimeSpan.FromMinutes(5));
        var line = await _reader.ReadLineAsync(timeout.Token);
        // A null line means the bridge closed its end of the pipe.
        if (line is null) throw new IOException("Cầu nối MetaStock đã đóng");
        // A literal JSON null reply becomes a failed response instead of a null reference.
        return JsonSerializer.Deserialize<MetaStockResponse>(line, JsonDefaults.Pascal) ?? new MetaStockResponse { Ok = false, Error = "Phản hồi rỗng" };
    }

    public async Task StopAsync()
    {
        // Waits without a token, so it waits for any in-flight request to finish or time out
        // first.
        await _gate.WaitAsync();
        try
        {
            await StopCoreAsync();
            State = "off";
            Message = null;
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task StopCoreAsync()
    {
        try
        {
            // Best effort: the shutdown line is written, but no reply is read.
            if (_writer is not null)
                await _writer.WriteLineAsync(JsonSerializer.Serialize(new MetaStockRequest { Op = "shutdown" }, JsonDefaults.Pascal));
        }
        catch
        {
            // Bỏ qua — tiến trình sẽ thoát cùng cha dù pipe đóng.
        }

        // The writer is dropped without Dispose, since AutoFlush leaves nothing buffered; the pipe
        // itself is disposed on the next lines.
        _reader?.Dispose();
        _writer = null;
        _reader = null;
        _pipe?.Dispose();
        _pipe = null;
        _baseDirectory = null;

        var process = _process;
        if (process is not null && !process.HasExited)
        {
            try
            {
                // Gives the bridge two seconds to exit after the shutdown request, then kills it;
                // any failure here is ignored.
                if (!process.WaitForExit(2000)) process.Kill();
            }
            catch
            {
            }
        }

        _process?.Dispose();
        _process = null;
    }

    /// <summary>
    /// Disposal goes through StopAsync, so it also waits on the gate before tearing down.
    /// </summary>
    public async ValueTask DisposeAsync() => await StopAsync();
}
