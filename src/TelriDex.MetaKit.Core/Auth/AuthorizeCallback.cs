/*
 * Carries the loopback redirect's values: an authorization code with state, or an error with an
 * optional description.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using TelriDex.MetaKit.Contracts.Licensing;

namespace TelriDex.MetaKit.Core.Auth;

public sealed class AuthorizeCallback
{
    public string? Code { get; init; }
    public string? State { get; init; }
    public string? Error { get; init; }
    public string? ErrorDescription { get; init; }
}
