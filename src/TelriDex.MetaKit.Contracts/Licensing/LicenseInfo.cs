/*
 * Holds license state. Free yields version 0, no MAC address and an expiry of DateTime.MaxValue,
 * which is also a new instance's default expiry.
 */
using System;

namespace TelriDex.MetaKit.Contracts.Licensing
{
    public sealed class LicenseInfo
    {
        public DateTime ExpiredDate { get; set; } = DateTime.MaxValue;
        public string MACAddress { get; set; }
        public int Version { get; set; }

        public static LicenseInfo Free() => new LicenseInfo
        {
            MACAddress = null,
            Version = 0,
            ExpiredDate = DateTime.MaxValue
        };
    }
}
