/*
 * Fills a native RecentInfo record for a ticker from cached realtime quotes and symbol
 * fundamentals, and returns a pointer to it. Build keeps one zeroed unmanaged buffer per ticker
 * and refills it on each call under a single lock, so the same pointer comes back every time for
 * that ticker. Fill writes every field it handles and uses 0 where data is missing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using TelriDex.MetaKit.AmiPlugin.Native;
using TelriDex.MetaKit.Contracts;

namespace TelriDex.MetaKit.AmiPlugin.Realtime
{
    internal static class RecentInfoBuilder
    {
        private static readonly object Sync = new object();
        /// <summary>
        /// Maps each ticker, compared case-sensitively, to its buffer of sizeof(RecentInfo) bytes.
        /// </summary>
        private static readonly Dictionary<string, IntPtr> Buffers =
            new Dictionary<string, IntPtr>(StringComparer.Ordinal);

        public const int ValidFields = 32735;

        public static unsafe IntPtr Build(string ticker, RealtimeInfo realtime, SymbolInfo symbolInfo, DateTime now)
        {
            lock (Sync)
            {
                IntPtr ptr;
                if (!Buffers.TryGetValue(ticker, out ptr))
                {
                    int size = sizeof(RecentInfo);
                    ptr = Marshal.AllocHGlobal(size);
                    byte* bytes = (byte*)ptr;
                    // Zeroed once at allocation, so fields that Fill does not set read as 0.
                    for (int i = 0; i < size; i++)
                    {
                        bytes[i] = 0;
                    }
                    Buffers.Add(ticker, ptr);
                }

                Fill((RecentInfo*)ptr, realtime, symbolInfo, now);
                return ptr;
            }
        }

        internal static unsafe void Fill(RecentInfo* ri, RealtimeInfo realtimeInfo, SymbolInfo symbolInfo, DateTime now)
        {
            ri->StructSize = sizeof(RecentInfo);
            ri->ValidFields = ValidFields;
            ri->Status = 1;
            // Dates pack as YYYYMMDD and times as HHMMSS (14:05:09 becomes 140509); Changed and
            // Updated both take the caller's now, in whatever time zone it is passed.
            ri->DateChanged = (10000 * now.Year) + (100 * now.Month) + now.Day;
            ri->TimeChanged = (10000 * now.Hour) + (100 * now.Minute) + now.Second;
            ri->DateUpdated = (10000 * now.Year) + (100 * now.Month) + now.Day;
            ri->TimeUpdated = (10000 * now.Hour) + (100 * now.Minute) + now.Second;

            if (realtimeInfo != null)
            {
                ri->Open = realtimeInfo.Open ?? 0;
                ri->High = realtimeInfo.High ?? 0;
                ri->Low = realtimeInfo.Low ?? 0;
                ri->Last = realtimeInfo.Last ?? 0;
                // Null or non-positive bids and asks become 0.
                ri->Ask = (realtimeInfo.Ask ?? 0) > 0 ? (realtimeInfo.Ask ?? 0) : 0;
                ri->AskSize = realtimeInfo.AskSize ?? 0;
                ri->Bid = (realtimeInfo.Bid ?? 0) > 0 ? (realtimeInfo.Bid ?? 0) : 0;
                ri->BidSize = realtimeInfo.BidSize ?? 0;
                ri->Change = realtimeInfo.Change ?? 0;
                ri->TradeVol = realtimeInfo.TradeVol ?? 0;
                ri->TotalVol = realtimeInfo.TotalVol ?? 0;
                // The volume is copied to int by rounding to nearest with ties to even, so 1234.5
                // becomes 1234 and 1235.5 becomes 1236; NaN or a value beyond Int32 throws inside
                // Convert and becomes 0.
                ri->TradeVolOld = ToInt32OrZero(ri->TradeVol);
                ri->TotalVolOld = ToInt32OrZero(ri->TotalVol);
                ri->Prev = realtimeInfo.Prev ?? 0;
            }
            else
            {
                // Every field set above is reset here, because the buffer is reused and would
                // otherwise keep the previous fill's values.
                ri->Open = 0;
                ri->High = 0;
                ri->Low = 0;
                ri->Last = 0;
                ri->Ask = 0;
                ri->AskSize = 0;
                ri->Bid = 0;
                ri->BidSize = 0;
                ri->Change = 0;
                ri->TradeVol = 0;
                ri->TotalVol = 0;
                ri->TradeVolOld = 0;
                ri->TotalVolOld = 0;
                ri->Prev = 0;
            }

            if (symbolInfo != null)
            {
                ri->EPS = symbolInfo.EPS ?? 0;
                ri->Dividend = symbolInfo.DividendPerShare ?? 0;
                ri->DivYield = symbolInfo.DividendYield ?? 0;
                ri->High52Week = symbolInfo.High52Week ?? 0;
                ri->Low52Week = symbolInfo.Low52Week ?? 0;
                // Only the calendar date is kept, packed as YYYYMMDD; a missing date gives 0.
                ri->HighDate52Week = symbolInfo.HighDate52Week.HasValue ? ToDateNumber(symbolInfo.HighDate52Week.Value) : 0;
                ri->LowDate52Week = symbolInfo.LowDate52Week.HasValue ? ToDateNumber(symbolInfo.LowDate52Week.Value) : 0;
            }
            else
            {
                // Same reset for fundamentals when no SymbolInfo is given.
                ri->EPS = 0;
                ri->Dividend = 0;
                ri->DivYield = 0;
                ri->High52Week = 0;
                ri->Low52Week = 0;
                ri->HighDate52Week = 0;
                ri->LowDate52Week = 0;
            }
        }

        private static int ToInt32OrZero(float value)
        {
            try
            {
                return Convert.ToInt32(value);
            }
            catch
            {
                return 0;
            }
        }

        private static int ToDateNumber(DateTime date)
        {
            return (date.Year * 10000) + (date.Month * 100) + date.Day;
        }
    }
}
