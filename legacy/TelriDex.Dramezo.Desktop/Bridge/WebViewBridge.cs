/*
 * Carries one init-only flag telling whether a browser was opened.
 */
namespace TelriDex.MetaKit.App.Bridge;

public sealed class BrowserOpenedDto
{
    public bool Opened { get; init; }
}
