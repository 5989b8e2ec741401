/*
 * Creates random PKCE verifiers and nonces and the S256 challenge, all as unpadded base64url text.
 */
using System.Security.Cryptography;
using System.Text;

namespace TelriDex.MetaKit.Core.Auth;

/// <summary>PKCE helpers for the browser login flow. Verifier is never persisted.</summary>
public static class Pkce
{
    public static string NewVerifier()
    {
        return Base64Url(RandomNumberGenerator.GetBytes(32));
    }

    public static string Challenge(string verifier)
    {
        var hash = SHA256.HashData(Encoding.ASCII.GetBytes(verifier));
        return Base64Url(hash);
    }

    public static string NewNonce()
    {
        return Base64Url(RandomNumberGenerator.GetBytes(16));
    }

    /// <summary>
    /// Standard base64 switched to the URL-safe alphabet without padding: 32 bytes give 43
    /// characters, 16 bytes give 22.
    /// </summary>
    public static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
