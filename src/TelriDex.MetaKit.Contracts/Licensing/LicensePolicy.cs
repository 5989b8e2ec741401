/*
 * Maps a license version to the symbol types it may load, and a level number to a display name.
 */
using System;

namespace TelriDex.MetaKit.Contracts.Licensing
{
    public static class LicensePolicy
    {
        private static readonly string[] FreeTypes = new string[] { "index" };
        private static readonly string[] BasicTypes = new string[] { "stock", "index", "supplydemand", "foreign" };

        /// <summary>
        /// Version 0 or below allows only "index", version 1 allows the four basic types, and 2 or
        /// higher allows any non-null type. Matching is case-sensitive.
        /// </summary>
        public static bool IsTypeAllowed(int version, string type)
        {
            if (type == null) return false;
            if (version <= 0) return Array.IndexOf(FreeTypes, type) >= 0;
            if (version == 1) return Array.IndexOf(BasicTypes, type) >= 0;
            return true;
        }

        public static string LevelName(int level)
        {
            switch (level)
            {
                case 0: return "FREE";
                case 1: return "BASIC";
                case 2: return "PROFESSIONAL";
                case 3: return "PREMIUM";
                // Negative levels show as FREE and levels above 3 as PREMIUM.
                default: return level > 3 ? "PREMIUM" : "FREE";
            }
        }
    }
}
