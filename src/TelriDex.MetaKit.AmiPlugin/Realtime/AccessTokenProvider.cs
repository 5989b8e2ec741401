/*
 * Reads the access token from the current user's registry, preferring the DPAPI-protected value
 * and falling back to the plain legacy string. Failures give null and are logged at most once
 * every 30 minutes per log key.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using TelriDex.MetaKit.AmiPlugin.Diagnostics;
using TelriDex.MetaKit.AmiPlugin.Integration;
using TelriDex.MetaKit.Contracts.Integration;

namespace TelriDex.MetaKit.AmiPlugin.Realtime
{
    internal static class AccessTokenProvider
    {
        public static string Read()
        {
            try
            {
                if (RegistrySettings.ReadValue(MetaKitRegistry.ProtectedAccessToken) is byte[] blob && blob.Length > 0)
                {
                    // A blob that fails to decrypt, or decodes to an empty token, falls through to
                    // the legacy value.
                    var token = Unprotect(blob);
                    if (!string.IsNullOrEmpty(token)) return token;
                }
                if (RegistrySettings.ReadValue(MetaKitRegistry.LegacyAccessToken) is string legacy)
                    return Normalize(legacy);
            }
            catch (Exception ex) { PluginLog.WarnThrottled("token-read", TimeSpan.FromMinutes(30), "Không đọc được access token từ registry", ex); }
            return null;
        }

        internal static string Unprotect(byte[] blob)
        {
            try
            {
                // With CurrentUser scope only the same Windows user can decrypt, and the entropy
                // must match the one used when the value was written.
                var bytes = ProtectedData.Unprotect(blob, MetaKitRegistry.TokenEntropy, DataProtectionScope.CurrentUser);
                return Normalize(Encoding.UTF8.GetString(bytes));
            }
            catch (CryptographicException ex)
            {
                PluginLog.WarnThrottled("token-dpapi", TimeSpan.FromMinutes(30), "Không giải mã được AccessToken.v6 (DPAPI)", ex);
                return null;
            }
        }

        private static string Normalize(string token)
        {
            if (token == null) return null;
            // Trims whitespace, then NUL padding, then whitespace again, and drops a "Bearer "
            // prefix in any casing. For example, "  bearer abc\0" becomes "abc", and an empty
            // result is null.
            token = token.Trim().Trim('\0').Trim();
            if (token.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                token = token.Substring(7).Trim();
            return token.Length == 0 ? null : token;
        }
    }
}
