/*
 * Plain serializable quote bar; the legacy binder maps MetaKit.Entities.Quote onto it.
 */
using System;

namespace TelriDex.MetaKit.Contracts
{
    /// <summary>
    /// A single OHLCV bar / tick snapshot. Date is yyyyMMdd, Time is HHmmss.
    /// </summary>
    [Serializable]
    public sealed class Quote
    {
        public string Symbol { get; set; }
        public int Date { get; set; }
        public int Time { get; set; }
        public float Close { get; set; }
        public float Open { get; set; }
        public float High { get; set; }
        public float Low { get; set; }
        public float Volume { get; set; }
        public float OpenInt { get; set; }
        /// <summary>
        /// Shallow copy. Every member is a value type or an immutable string, so the copy shares
        /// nothing mutable.
        /// </summary>
        public Quote Clone() { return (Quote)MemberwiseClone(); }
        /// <summary>
        /// D8 and D6 zero-pad, so Time 93000 prints as 093000.
        /// </summary>
        public override string ToString() { return string.Format("{0} {1:D8} {2:D6} O={3} H={4} L={5} C={6} V={7} OI={8}", Symbol, Date, Time, Open, High, Low, Close, Volume, OpenInt); }
    }
}
