namespace TelriDex.MetaKit.Core.Common;

/// <summary>Nút kèm thông báo: mở địa chỉ <see cref="Url"/>.</summary>
public sealed class NotifyAction
{
    public string Label { get; set; } = "";
    public string? Url { get; set; }
}

/// <summary>
/// Level is free text, and the extensions below only ever set "info" or "warning".
/// </summary>
public sealed class NotifyPayload
{
    /// <summary>info | warning</summary>
    public string Level { get; set; } = "info";
    public string Title { get; set; } = "";
    public string Message { get; set; } = "";
    public NotifyAction? Action { get; set; }
}

public static class NotifierExtensions
{
    /// <summary>
    /// Both helpers build a fresh payload per call. Action stays null unless passed.
    /// </summary>
    public static void Info(this INotifier notifier, string title, string message, NotifyAction? action = null) =>
        notifier.Notify(new NotifyPayload { Level = "info", Title = title, Message = message, Action = action });

    public static void Warning(this INotifier notifier, string title, string message, NotifyAction? action = null) =>
        notifier.Notify(new NotifyPayload { Level = "warning", Title = title, Message = message, Action = action });
}
