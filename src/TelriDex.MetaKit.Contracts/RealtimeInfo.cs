/*
 * Carries one symbol's quote as parsed from the realtime API's JSON array; nullable members stay
 * null when the JSON omits them, and RecentInfoBuilder turns the ones it copies into 0.
 */
using System;

namespace TelriDex.MetaKit.Contracts
{
    [Serializable]
    public sealed class RealtimeInfo
    {
        /// <summary>
        /// Snapshot key in RealtimeService, matched case-insensitively there.
        /// </summary>
        public string Symbol { get; set; }

        public string Type { get; set; }

        /// <summary>
        /// Non-nullable, so a missing value deserializes as 0.
        /// </summary>
        public int Unit { get; set; }

        public DateTime? Date { get; set; }

        public float? Floor { get; set; }

        public float? Ceiling { get; set; }

        public float? Open { get; set; }

        public float? High { get; set; }

        public float? Low { get; set; }

        public float? Last { get; set; }

        public float? Prev { get; set; }

        public float? Change { get; set; }

        public float? PercentChange { get; set; }

        /// <summary>
        /// RecentInfoBuilder writes Bid and Ask values at or below 0 as 0.
        /// </summary>
        public float? Bid { get; set; }

        public int? BidSize { get; set; }

        public float? Ask { get; set; }

        public int? AskSize { get; set; }

        public float? Bid2 { get; set; }

        public int? BidSize2 { get; set; }

        public float? Ask2 { get; set; }

        public int? AskSize2 { get; set; }

        public float? Bid3 { get; set; }

        public int? BidSize3 { get; set; }

        public float? Ask3 { get; set; }

        public int? AskSize3 { get; set; }

        public float? TradeVol { get; set; }

        public float? TotalVol { get; set; }
    }
}
