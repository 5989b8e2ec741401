/*
 * Reads values from the current user's registry key, opened read-only. A missing key, a missing
 * value or a value of another type comes back as null rather than an error.
 */
using Microsoft.Win32;
using TelriDex.MetaKit.Contracts.Integration;

namespace TelriDex.MetaKit.AmiPlugin.Integration
{
    internal static class RegistrySettings
    {
        private static RegistryKey Open() => Registry.CurrentUser.OpenSubKey(MetaKitRegistry.KeyPath, false);

        public static string ReadDataDir()
        {
            using (var key = Open())
            {
                var value = key?.GetValue(MetaKitRegistry.DataDir) as string;
                // Whitespace-only strings count as unset; other values are returned trimmed.
                return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            }
        }

        public static byte[] ReadLicense()
        {
            using (var key = Open())
                return key?.GetValue(MetaKitRegistry.License) as byte[];
        }

        public static string ReadAppPath()
        {
            using (var key = Open())
            {
                var value = key?.GetValue(MetaKitRegistry.AppPath) as string;
                // Surrounding double quotes are also removed, so a quoted path comes back bare.
                return string.IsNullOrWhiteSpace(value) ? null : value.Trim().Trim('"');
            }
        }

        public static object ReadValue(string name)
        {
            using (var key = Open())
                return key?.GetValue(name);
        }
    }
}
