/*
 * Outcome of an install step: an Ok flag, a user-facing message and, only on success, an optional
 * path that was written.
 */
namespace TelriDex.MetaKit.AmiBroker;

public sealed class OperationResultView
{
    public bool Ok { get; set; }
    public string Message { get; set; } = "";
    public string? Path { get; set; }

    public static OperationResultView Success(string message, string? path = null) =>
        new() { Ok = true, Message = message, Path = path };

    public static OperationResultView Fail(string message) => new() { Ok = false, Message = message };
}
