/*
 * Defines two exceptions for API failures: a rejected token, with a fixed message, and an
 * unavailable API, which carries the caller's message and an optional inner exception.
 */
using System.Text.Json;
using TelriDex.MetaKit.Contracts;
using TelriDex.MetaKit.Core.Common;
using Microsoft.Extensions.Logging;

namespace TelriDex.MetaKit.Data.Api;

/// <summary>Bị từ chối token (HTTP 401).</summary>
public sealed class UnauthorizedApiException : Exception
{
    public UnauthorizedApiException() : base("Token bị từ chối (401)") { }
}

/// <summary>API không khả dụng.</summary>
public sealed class ApiUnavailableException : Exception
{
    public ApiUnavailableException(string message, Exception? inner = null) : base(message, inner) { }
}
