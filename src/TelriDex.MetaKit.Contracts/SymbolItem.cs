/*
 * Serializable symbol record; Symbol and Type default to empty, the other strings to null.
 */
using System;

namespace TelriDex.MetaKit.Contracts
{
    [Serializable]
    public sealed class SymbolItem
    {
        public string Symbol { get; set; } = "";
        public string Name { get; set; }
        public string Exchange { get; set; }
        public string ICBIndustry { get; set; }
        public string Type { get; set; } = "";
    }
}
