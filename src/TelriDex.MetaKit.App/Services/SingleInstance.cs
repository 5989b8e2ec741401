using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using TelriDex.MetaKit.Contracts.Integration;
using TelriDex.MetaKit.Core.Common;

namespace TelriDex.MetaKit.App.Services;

/// <summary>
/// Một bản chạy cho mỗi người dùng Windows. Bản đầu tiên giữ mutex và named pipe <see cref="AppPipe.Name"/>;
/// bản thứ hai và AppLauncher của plugin AmiBroker gửi một <see cref="AppPipeMessage"/> (một dòng JSON) qua pipe.
/// </summary>
public sealed class SingleInstance : IDisposable
{
    private readonly string _pipeName;
    private readonly Mutex _mutex;
    private readonly CancellationTokenSource _cts = new();

    public SingleInstance(string userSid)
    {
        _pipeName = AppPipe.Name(userSid);
        _mutex = new Mutex(false, @"Local\" + _pipeName, out bool created);
        IsFirst = created;
    }

    public bool IsFirst { get; }

    /// <summary>Lệnh nhận được (luồng nền).</summary>
    public event Action<AppPipeMessage>? MessageReceived;

    /// <summary>Bắt đầu nhận lệnh — chỉ bản đầu tiên.</summary>
    public void Listen()
    {
        var ct = _cts.Token;
        _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    await using var server = new NamedPipeServerStream(_pipeName, PipeDirection.InOut,
                        NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                    await server.WaitForConnectionAsync(ct).ConfigureAwait(false);
                    using var reader = new StreamReader(server, new UTF8Encoding(false));
                    var message = Parse(await reader.ReadLineAsync(ct).ConfigureAwait(false));
                    if (message is not null) MessageReceived?.Invoke(message);
                }
                catch (OperationCanceledException) { break; }
                catch (IOException) { } // bên gửi đóng sớm
                catch (Exception) when (!ct.IsCancellationRequested) { await Task.Delay(1000).ConfigureAwait(false); }
            }
        }, ct);
    }

    internal static AppPipeMessage? Parse(string? line)
    {
        if (string.IsNullOrWhiteSpace(line)) return null;
        try
        {
            var message = JsonSerializer.Deserialize<AppPipeMessage>(line, JsonDefaults.Web);
            return string.IsNullOrWhiteSpace(message?.Command) ? null : message;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>Gửi lệnh cho bản đang chạy; false nếu không có bản nào nhận trong <paramref name="timeoutMs"/>.</summary>
    public static bool Send(string userSid, AppPipeMessage message, int timeoutMs)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", AppPipe.Name(userSid), PipeDirection.InOut, PipeOptions.CurrentUserOnly);
            pipe.Connect(timeoutMs);
            var bytes = new UTF8Encoding(false).GetBytes(JsonSerializer.Serialize(message, JsonDefaults.Web) + "\n");
            pipe.Write(bytes, 0, bytes.Length);
            pipe.Flush();
            return true;
        }
        catch (TimeoutException) { return false; }
        catch (IOException) { return false; }
    }

    public void Dispose()
    {
        _cts.Cancel();
        _mutex.Dispose();
    }
}
