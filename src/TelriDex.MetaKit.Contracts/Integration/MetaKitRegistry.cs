/*
 * Holds the registry key path and value names read under the current user hive, plus the DPAPI
 * entropy for the protected access token. The entropy bytes must stay identical wherever tokens
 * are written and read, or stored tokens can no longer be decrypted.
 */
using System.Text;

namespace TelriDex.MetaKit.Contracts.Integration
{
    public static class MetaKitRegistry
    {
        public const string KeyPath = "SOFTWARE\\TelriDex\\MetaKit";
        public const string DataDir = "DataDir";
        public const string LegacyAccessToken = "AccessToken";
        public const string LegacyRefreshToken = "RefreshToken";
        public const string License = "License";
        public const string ProtectedAccessToken = "AccessToken.v6";
        public const string AppPath = "MetaKit6.AppPath";
        public const string AppVersion = "MetaKit6.Version";

        public static readonly byte[] TokenEntropy = Encoding.ASCII.GetBytes("TelriDex.MetaKit.v6.access-token");
    }
}
