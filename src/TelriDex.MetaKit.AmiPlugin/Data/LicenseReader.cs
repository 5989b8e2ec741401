/*
 * Reads the license blob from the per-user registry and decrypts it with a key embedded as an
 * assembly resource. It then interprets the result against this machine's MAC addresses and the
 * current local time. Any failure ends in the FREE license rather than an exception, so callers
 * always get a LicenseInfo.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using TelriDex.MetaKit.AmiPlugin.Diagnostics;
using TelriDex.MetaKit.AmiPlugin.Integration;
using TelriDex.MetaKit.Contracts.Licensing;

namespace TelriDex.MetaKit.AmiPlugin.Data
{
    internal static class LicenseReader
    {
        private const string KeyResource = "MetaKit.Keys.decryptKey.bin";

        private static byte[] _key;

        public static LicenseInfo Load()
        {
            // Allows up to five tries. Attempts 0 to 3 that fail with anything other than
            // CryptographicException or FormatException wait 100 ms and retry. A fifth failure, or
            // a decrypt or format error on any attempt, is logged and yields FREE.
            for (int attempt = 0; ; attempt++)
            {
                try { return LoadCore(); }
                catch (Exception ex) when (attempt < 4 && !(ex is CryptographicException) && !(ex is FormatException))
                {
                    Thread.Sleep(100);
                }
                catch (Exception ex)
                {
                    PluginLog.Warn("Không đọc được license, dùng gói FREE", ex);
                    return LicenseInfo.Free();
                }
            }
        }

        private static LicenseInfo LoadCore()
        {
            var data = RegistrySettings.ReadLicense();
            // A missing or empty stored value is not an error and maps straight to FREE.
            if (data == null || data.Length == 0) return LicenseInfo.Free();
            return LegacyLicense.Interpret(LegacyLicense.Decrypt(GetKey(), data), GetMacAddresses(), DateTime.Now);
        }

        internal static IEnumerable<string> GetMacAddresses()
        {
            var result = new List<string>();
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Each address becomes colon-separated uppercase hex pairs. An interface with no
                // address yields an empty string, and one that throws is skipped.
                try { result.Add(string.Join(":", nic.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")))); }
                catch { }
            }
            return result;
        }

        private static byte[] GetKey()
        {
            // The key is read from the resource once and cached in _key. A missing resource throws
            // InvalidOperationException, which Load retries and then turns into FREE.
            var cached = _key;
            if (cached != null) return cached;
            using (var stream = typeof(LicenseReader).Assembly.GetManifestResourceStream(KeyResource))
            {
                if (stream == null) throw new InvalidOperationException("Thiếu tài nguyên " + KeyResource);
                using (var copy = new MemoryStream())
                {
                    stream.CopyTo(copy);
                    return _key = copy.ToArray();
                }
            }
        }
    }
}
