/*
 * Serializable symbol-type record with a priority and EOD and intraday flags; Type defaults to
 * empty, Name to null.
 */
using System;

namespace TelriDex.MetaKit.Contracts
{
    [Serializable]
    public sealed class SymbolType
    {
        public const string Custom = "custom";

        public string Type { get; set; } = "";
        public int Priority { get; set; }
        public string Name { get; set; }
        public bool HasEOD { get; set; }
        public bool HasIntraday { get; set; }
    }
}
