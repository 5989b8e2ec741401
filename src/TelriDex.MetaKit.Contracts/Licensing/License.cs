using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Globalization;

namespace TelriDex.MetaKit.Contracts.Licensing
{
    /// <summary>
    /// Encrypt and Decrypt reverse the ciphertext bytes in opposite directions. Changing one
    /// without the other breaks every stored license.
    /// </summary>
    public static class LegacyLicense
    {
        /// <summary>Payload is "{MacAddress};{Version};{yyyyMMdd or 0}".</summary>
        public static string Format(string macAddress, int version, DateTime? expiredDate) { return string.Format(CultureInfo.InvariantCulture, "{0};{1};{2}", macAddress, version, expiredDate == null ? "0" : expiredDate.Value.ToString("yyyyMMdd", CultureInfo.InvariantCulture)); }
        public static byte[] Encrypt(byte[] publicKeyBlob, string data) { if (string.IsNullOrEmpty(data)) return null; using (RSACryptoServiceProvider provider = new RSACryptoServiceProvider()) { provider.ImportCspBlob(publicKeyBlob); return provider.Encrypt(Encoding.ASCII.GetBytes(data), false).Reverse().ToArray(); } }
        public static string Decrypt(byte[] privateKeyBlob, byte[] data) { if (data == null) return null; using (RSACryptoServiceProvider provider = new RSACryptoServiceProvider()) { provider.ImportCspBlob(privateKeyBlob); return Encoding.ASCII.GetString(provider.Decrypt(data.Reverse().ToArray(), false)); } }

        /// <summary>
        /// A license is accepted when its MAC address matches one of the machine addresses; an expiry of 0 means
        /// the free, non expiring license, and a past expiry keeps the MAC address but downgrades to version 0.
        /// Anything malformed or foreign falls back to the free license.
        /// </summary>
        public static LicenseInfo Interpret(string license, IEnumerable<string> machineMacAddresses, DateTime now)
        {
            if (string.IsNullOrEmpty(license)) return LicenseInfo.Free();
            string[] parts = license.Split(';');
            if (parts.Length < 3) return LicenseInfo.Free();
            string mac = parts[0];
            int version;
            int expiry;
            if (!int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out version) || !int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out expiry)) return LicenseInfo.Free();
            DateTime expiredDate;
            // An expiry of 0 forces version 0, whatever version the payload states.
            if (expiry == 0) { version = 0; expiredDate = DateTime.MaxValue; }
            else if (!DateTime.TryParseExact(expiry.ToString(CultureInfo.InvariantCulture).PadLeft(6, '0'), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out expiredDate)) return LicenseInfo.Free();
            // The MAC is checked only after parsing, so a malformed license and a foreign one both
            // yield Free().
            if (!machineMacAddresses.Contains(mac)) return LicenseInfo.Free();
            // An expired license keeps its MAC address but loses its version, and it is given no
            // expiry.
            if (expiredDate < now) return new LicenseInfo { MACAddress = mac, Version = 0, ExpiredDate = DateTime.MaxValue };
            return new LicenseInfo { MACAddress = mac, Version = version, ExpiredDate = expiredDate };
        }
    }
}
