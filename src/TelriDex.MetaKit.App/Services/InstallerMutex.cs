namespace TelriDex.MetaKit.App.Services;

/// <summary>
/// Mutex mà bộ cài (Inno Setup, AppMutex) dò để biết MetaKit đang chạy. Chỉ cần tồn tại, không cần sở hữu,
/// nên giữ/nhả được từ bất kỳ luồng nào (UpdateService nhả trước khi chạy bộ cài và giữ lại nếu bộ cài không chạy).
/// </summary>
public static class InstallerMutex
{
    public const string Name = "TelriDex.MetaKit6";

    private static readonly object Gate = new();
    private static Mutex? _local;
    private static Mutex? _global;

    public static void Acquire()
    {
        lock (Gate)
        {
            _local ??= new Mutex(false, @"Local\" + Name);
            try { _global ??= new Mutex(false, @"Global\" + Name); }
            catch (UnauthorizedAccessException) { /* bản của phiên khác đã tạo */ }
        }
    }

    public static void Release()
    {
        lock (Gate)
        {
            _local?.Dispose();
            _global?.Dispose();
            _local = _global = null;
        }
    }
}
