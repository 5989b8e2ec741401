namespace TelriDex.MetaKit.App.Bridge;

/// <summary>A handler failure carrying a stable code the UI maps to a localized, friendly message.</summary>
public sealed class BridgeException : Exception
{
    public BridgeException(string code, string message) : base(message)
    {
        Code = code;
    }

    /// <summary>
    /// Matched by the UI to pick a message, such as "file.tooLarge", so existing codes must stay
    /// unchanged.
    /// </summary>
    public string Code { get; }
}
