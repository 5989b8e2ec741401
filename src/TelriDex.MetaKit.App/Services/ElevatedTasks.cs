using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;
using TelriDex.MetaKit.AmiBroker;
using TelriDex.MetaKit.App.Bridge;
using TelriDex.MetaKit.Core.Common;
using TelriDex.MetaKit.Data.Storage;

namespace TelriDex.MetaKit.App.Services;

/// <summary>Việc cần quyền quản trị: registerMetaLib | installPlugin | extractScripts | registerAmiBrokerOle.</summary>
public sealed class ElevatedTask
{
    public string Kind { get; set; } = "";
    public string? AmiDir { get; set; }
    public int Bitness { get; set; }
    /// <summary>File đã tải về (TelriDex.dll cho installPlugin, Formulas.zip cho extractScripts).</summary>
    public string? SourceFile { get; set; }
}

/// <summary>
/// Chạy <see cref="ElevatedTask"/> trong một bản sao của app với quyền quản trị (UAC, <c>--elevated &lt;file&gt;</c>):
/// việc ghi vào một file JSON tạm, kết quả đọc lại từ <c>&lt;file&gt;.result</c>.
/// </summary>
public static class ElevatedTasks
{
    private const int ErrorCancelled = 1223;

    public static async Task<OperationResultDto> RunAsync(ElevatedTask task)
    {
        var file = Path.Combine(Path.GetTempPath(), "TelriDex-MetaKit-elevated-" + Guid.NewGuid().ToString("N") + ".json");
        var resultFile = file + ".result";
        try
        {
            await File.WriteAllTextAsync(file, JsonSerializer.Serialize(task, JsonDefaults.Web));
            using var process = Process.Start(new ProcessStartInfo(Environment.ProcessPath!, $"--elevated \"{file}\"")
            {
                UseShellExecute = true,
                Verb = "runas",
            }) ?? throw new InvalidOperationException("Không chạy được tiến trình quản trị.");
            await process.WaitForExitAsync();
            return File.Exists(resultFile)
                ? JsonSerializer.Deserialize<OperationResultDto>(await File.ReadAllTextAsync(resultFile), JsonDefaults.Web)!
                : new OperationResultDto(false, $"Tác vụ quản trị kết thúc mà không có kết quả (mã {process.ExitCode}).");
        }
        catch (Win32Exception w) when (w.NativeErrorCode == ErrorCancelled)
        {
            return new OperationResultDto(false, "Bạn đã huỷ yêu cầu quyền quản trị.");
        }
        finally
        {
            foreach (var f in new[] { file, resultFile })
                try { File.Delete(f); } catch { }
        }
    }

    /// <summary>Nhánh <c>--elevated</c> của Program.Main: làm việc, ghi kết quả; 0 = thành công.</summary>
    public static int RunElevated(string file)
    {
        OperationResultView result;
        try
        {
            var task = JsonSerializer.Deserialize<ElevatedTask>(File.ReadAllText(file), JsonDefaults.Web)
                       ?? throw new InvalidDataException("Tác vụ trống.");
            result = Execute(task);
        }
        catch (Exception ex)
        {
            result = OperationResultView.Fail(ex.Message);
        }

        try
        {
            File.WriteAllText(file + ".result",
                JsonSerializer.Serialize(new OperationResultDto(result.Ok, result.Message, result.Path), JsonDefaults.Web));
        }
        catch { return 2; }
        return result.Ok ? 0 : 1;
    }

    private static OperationResultView Execute(ElevatedTask task)
    {
        var amiDir = task.AmiDir ?? "";
        switch (task.Kind)
        {
            case "registerMetaLib":
                return RegisterMetaLib();
            case "installPlugin":
                var result = PluginInstaller.CopyDataPlugin(amiDir, task.Bitness);
                if (!result.Ok || string.IsNullOrEmpty(task.SourceFile)) return result;
                var afl = PluginInstaller.CopyAflPlugin(amiDir, task.SourceFile);
                return OperationResultView.Success(result.Message + (afl.Ok ? " " + afl.Message : " (" + afl.Message + ")"), result.Path);
            case "extractScripts":
                return PluginInstaller.ExtractScripts(amiDir, task.SourceFile ?? "");
            case "registerAmiBrokerOle":
                var broker = Path.Combine(amiDir, "Broker.exe");
                if (!File.Exists(broker)) return OperationResultView.Fail("Không có Broker.exe trong " + amiDir);
                Run(broker, "/regserver");
                return AmiBrokerSession.IsOleRegistered()
                    ? OperationResultView.Success("Đã đăng ký máy chủ OLE của AmiBroker.")
                    : OperationResultView.Fail("AmiBroker chưa đăng ký được máy chủ OLE.");
            default:
                return OperationResultView.Fail("Tác vụ không rõ: " + task.Kind);
        }
    }

    /// <summary>MetaLib 32-bit đi kèm cầu nối MetaStock: đăng ký bằng regsvr32 của SysWOW64.</summary>
    private static OperationResultView RegisterMetaLib()
    {
        var dir = Path.GetDirectoryName(MetaStockSink.BridgePath)!;
        var dll = Directory.Exists(dir) ? Directory.EnumerateFiles(dir, "*MetaLib*.dll").FirstOrDefault() : null;
        if (dll is null) return OperationResultView.Fail("Bản cài này không kèm thư viện MetaLib.");
        var regsvr = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SystemX86), "regsvr32.exe");
        var code = Run(regsvr, $"/s \"{dll}\"");
        return code == 0 && MetaLibRegistration.IsRegistered
            ? OperationResultView.Success("Đã đăng ký thư viện MetaLib.", dll)
            : OperationResultView.Fail($"Không đăng ký được MetaLib (mã {code}).");
    }

    private static int Run(string exe, string args)
    {
        using var p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true })!;
        if (!p.WaitForExit(60_000)) { p.Kill(); return -1; }
        return p.ExitCode;
    }
}
