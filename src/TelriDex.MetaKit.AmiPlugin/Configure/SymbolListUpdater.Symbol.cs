/*
 * Writes one symbol's record into AmiBroker's native StockInfo through the pointer InfoSite
 * returns: name, group, market and industry indices, the ICB bits and, when a company-info entry
 * exists, text fields, dates and fundamentals. The exchange dictionary grows in place, so a caller
 * that passes the same one for every symbol gets stable market indices and registers each exchange
 * name once.
 */
using System;
using System.Collections.Generic;
using TelriDex.MetaKit.AmiPlugin.Native;
using TelriDex.MetaKit.Contracts;

namespace TelriDex.MetaKit.AmiPlugin.Configure
{
    internal sealed partial class SymbolListUpdater
    {
        /// <summary>
        /// Thêm một mã qua InfoSite rồi ghi vào StockInfo của AmiBroker: tên, nhóm (loại mã), sàn
        /// (thêm danh mục sàn khi gặp lần đầu), ngành cấp 3 và mã ICB, cùng các chỉ tiêu cơ bản.
        /// </summary>
        private unsafe void UpdateSymbol(SymbolItem item, SymbolType type, int groupIndex,
            Dictionary<string, int> exchangeIndexes, Dictionary<string, int> industryIndices)
        {
            IntPtr ptr = _site.AddStockNew(item.Symbol);
            // Every write below goes straight through this pointer, so a zero pointer must be
            // stopped before any dereference.
            if (ptr == IntPtr.Zero) throw new InvalidOperationException("AmiBroker không thêm được mã");
            StockInfo* si = (StockInfo*)ptr;

            AnsiText.WriteUnsigned(si->FullName, 128, item.Name);
            si->GroupID = groupIndex;

            string exchange = item.Exchange ?? string.Empty;
            int market;
            if (!exchangeIndexes.TryGetValue(exchange, out market))
            {
                // Indices follow first sight: starting from an empty dictionary, exchanges met in
                // the order A, B, A get 0, 1, then 0 again. Only a new one is named under category
                // 0 through InfoSite, and a null exchange is stored as the empty-string key.
                market = exchangeIndexes.Count;
                exchangeIndexes.Add(exchange, market);
                _site.SetCategoryName(0, market, Unsigned(exchange));
            }
            si->MarketID = market;

            int industry;
            string industryCode = GetUpperIndustryCode(item.ICBIndustry, 3);
            // Industry 0 is used when no level-3 code can be derived or when that code is missing
            // from the industry map.
            si->IndustryID = industryCode != null && industryIndices.TryGetValue(industryCode, out industry) ? industry : 0;
            si->GICS = _icb.BitsFor(item.ICBIndustry);

            // The entry matching both symbol and type is preferred, and the symbol-only lookup is
            // the fallback. Without either, only the fields above are written.
            SymbolInfo info = _info.Find(item.Symbol, item.Type) ?? _info.Find(item.Symbol);
            if (info == null) return;

            AnsiText.WriteUnsigned(si->AliasName, 48, info.AliasName);
            AnsiText.WriteUnsigned(si->WebID, 48, info.WebID);
            AnsiText.WriteUnsigned(si->Address, 128, info.Address);
            AnsiText.WriteUnsigned(si->Country, 64, info.Country);
            AnsiText.WriteUnsigned(si->Currency, 4, info.Currency);
            si->LastSplitDate = PackDate(info.LastSplitDate);
            si->DividendPayDate = PackDate(info.DividendPayDate);
            si->ExDividendDate = PackDate(info.ExDividendDate);
            // Missing fundamentals are stored as 0, so in AmiBroker a blank value looks the same
            // as a real zero.
            si->SharesFloat = info.SharesFloat ?? 0;
            si->SharesOut = info.SharesOut ?? 0;
            si->DividendPerShare = info.DividendPerShare ?? 0;
            si->BookValuePerShare = info.BookValuePerShare ?? 0;
            si->PEGRatio = info.PEGRatio ?? 0;
            si->ProfitMargin = info.ProfitMargin ?? 0;
            si->OperatingMargin = info.OperatingMargin ?? 0;
            si->OneYearTargetPrice = info.OneYearTargetPrice ?? 0;
            si->ReturnOnAssets = info.ReturnOnAssets ?? 0;
            si->ReturnOnEquity = info.ReturnOnEquity ?? 0;
            si->QtrlyRevenueGrowth = info.QtrlyRevenueGrowth ?? 0;
            si->GrossProfitPerShare = info.GrossProfitPerShare ?? 0;
            si->SalesPerShare = info.SalesPerShare ?? 0;
            si->EBITDAPerShare = info.EBITDAPerShare ?? 0;
            si->QtrlyEarningsGrowth = info.QtrlyEarningsGrowth ?? 0;
            si->InsiderHoldPercent = info.InsiderHoldPercent ?? 0;
            si->InstitutionHoldPercent = info.InstitutionHoldPercent ?? 0;
            si->SharesShort = info.SharesShort ?? 0;
            si->SharesShortPrevMonth = info.SharesShortPrevMonth ?? 0;
            si->ForwardEPS = info.ForwardEPS ?? 0;
            si->EPS = info.EPS ?? 0;
            si->EPSEstCurrentYear = info.EPSEstCurrentYear ?? 0;
            si->EPSEstNextYear = info.EPSEstNextYear ?? 0;
            si->EPSEstNextQuarter = info.EPSEstNextQuarter ?? 0;
            si->ForwardDividendPerShare = info.ForwardDividendPerShare ?? 0;
            si->Beta = info.Beta ?? 0;
            si->OperatingCashFlow = info.OperatingCashFlow ?? 0;
            si->LeveredFreeCashFlow = info.LeveredFreeCashFlow ?? 0;
        }

        private static ulong PackDate(DateTime? value)
        {
            // A missing date packs to 0; a present one goes through ToLocal before AmiDate packs
            // it.
            return value.HasValue ? AmiDate.FromDateTime(ToLocal(value.Value)) : 0;
        }
    }
}
