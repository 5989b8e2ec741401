/*
 * Holds one symbol's descriptive and fundamental fields. SymbolInfoCatalog indexes these records
 * by Symbol and by Symbol plus Type, and RecentInfoBuilder copies the EPS, dividend, yield and
 * 52-week values into the native record, with null becoming 0.
 */
using System;

namespace TelriDex.MetaKit.Contracts
{
    [Serializable]
    public sealed class SymbolInfo
    {
        /// <summary>
        /// The catalog skips records with a null or empty Symbol, and its matching is
        /// case-sensitive.
        /// </summary>
        public string Symbol { get; set; }

        /// <summary>
        /// Second half of the catalog's composite key; a null Type and an empty Type produce the
        /// same key.
        /// </summary>
        public string Type { get; set; }

        public DateTime? Date { get; set; }

        public string ShortName { get; set; }

        public string AliasName { get; set; }

        public string WebID { get; set; }

        public string FullName { get; set; }

        public string Address { get; set; }

        public string Country { get; set; }

        public string Currency { get; set; }

        public DateTime? LastSplitDate { get; set; }

        public DateTime? DividendPayDate { get; set; }

        public DateTime? ExDividendDate { get; set; }

        public float? SharesFloat { get; set; }

        public float? SharesOut { get; set; }

        /// <summary>
        /// Copied to the native Dividend field; DividendYield goes to DivYield.
        /// </summary>
        public float? DividendPerShare { get; set; }

        public float? DividendYield { get; set; }

        public float? BookValuePerShare { get; set; }

        public float? PEGRatio { get; set; }

        public float? ProfitMargin { get; set; }

        public float? OperatingMargin { get; set; }

        public float? OneYearTargetPrice { get; set; }

        public float? ReturnOnAssets { get; set; }

        public float? ReturnOnEquity { get; set; }

        public float? QtrlyRevenueGrowth { get; set; }

        public float? GrossProfitPerShare { get; set; }

        public float? SalesPerShare { get; set; }

        public float? EBITDAPerShare { get; set; }

        public float? QtrlyEarningsGrowth { get; set; }

        public float? InsiderHoldPercent { get; set; }

        public float? InstitutionHoldPercent { get; set; }

        public float? SharesShort { get; set; }

        public float? SharesShortPrevMonth { get; set; }

        public float? ForwardEPS { get; set; }

        public float? EPS { get; set; }

        public float? EPSEstCurrentYear { get; set; }

        public float? EPSEstNextYear { get; set; }

        public float? EPSEstNextQuarter { get; set; }

        public float? ForwardDividendPerShare { get; set; }

        public float? Beta { get; set; }

        public float? OperatingCashFlow { get; set; }

        public float? LeveredFreeCashFlow { get; set; }

        /// <summary>
        /// The 52-week high and low are copied as prices; null becomes 0.
        /// </summary>
        public float? High52Week { get; set; }

        public float? Low52Week { get; set; }

        /// <summary>
        /// Converted to YYYYMMDD integers with the time of day dropped; null becomes 0.
        /// </summary>
        public DateTime? HighDate52Week { get; set; }

        public DateTime? LowDate52Week { get; set; }
    }
}
