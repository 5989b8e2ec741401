/*
 * Turns stored quotes into native Quotation records sorted oldest first, filling missing prices
 * from the close.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelriDex.MetaKit.Contracts;
using TelriDex.MetaKit.AmiPlugin.Native;

namespace TelriDex.MetaKit.AmiPlugin.Data
{
    internal static class QuoteConverter
    {
        public static Quotation[] Convert(List<Quote> quotes)
        {
            if (quotes.Count == 0) return Array.Empty<Quotation>();
            // Sorts by Date, then Time, into a new list and leaves the input unchanged; the sort
            // is stable, so equal timestamps keep their input order.
            var ordered = quotes.OrderBy(q => q.Date).ThenBy(q => q.Time).ToList();
            var result = new Quotation[ordered.Count];
            for (int i = 0; i < ordered.Count; i++)
            {
                Quote q = ordered[i];
                // A zero High, Low or Open counts as missing and is replaced by Close, so Open 0
                // with Close 25.5 gives Open 25.5. Volume and OpenInt pass through even when zero.
                result[i] = new Quotation
                {
                    AuxData1 = 0,
                    AuxData2 = 0,
                    DateTime = AmiDate.FromDateNumbers(q.Date, q.Time),
                    High = q.High == 0 ? q.Close : q.High,
                    Low = q.Low == 0 ? q.Close : q.Low,
                    Open = q.Open == 0 ? q.Close : q.Open,
                    OpenInterest = q.OpenInt,
                    Price = q.Close,
                    Volume = q.Volume
                };
            }
            return result;
        }
    }
}
