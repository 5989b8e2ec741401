/*
 * Builds an open-interest-weighted index series from per-date quote lists, with one output Quote
 * per input date. Each date's prices are summed as price times OpenInt across its members and
 * divided by a running divisor, lastCorrectedPrice. That divisor is fixed on the earliest date so
 * the index closes at baseIndexValue. On each later date it is rescaled for weight changes,
 * removed symbols and added symbols, so that only price moves shift the index, while volume and
 * open interest are plain sums.
 */
using MetaKit.Entities;
using System.Collections.Generic;
using System.Linq;

namespace MetaKit.Lib
{
    public class CustomIndexCalculator
    {
        /// <summary>
        /// Returns an empty dictionary when quotes has no dates. Every date except the last must
        /// hold at most one Quote per symbol, since the previous-day lookup uses SingleOrDefault,
        /// which throws on duplicates.
        /// </summary>
        public static Dictionary<int, Quote> CalculateIndex(Dictionary<int, List<Quote>> quotes, float baseIndexValue, int baseIndexDate, CustomIndex index, SymbolType symbolType)
        {
            // Dates are processed in ascending order so each day is compared with the one before
            // it.
            var dateList = new List<int>(quotes.Keys);
            dateList.Sort();

            var returnQuotes = new Dictionary<int, Quote>();
            if (dateList.Count > 0)
            {
                var lastSymbols = new List<string>();
                var newlyAddedSymbols = new List<string>();

                var deletedSymbols = new List<string>();
                var newSymbols = new List<string>();

                float todayClose = 0, todayOpen = 0, todayHigh = 0, todayLow = 0, todayVolume = 0, todayOI = 0;

                var date = dateList[0];
                for (var j = 0; j < quotes[date].Count; j++)
                {
                    // Compute all the numbers TOGETHER !
                    todayClose += quotes[date][j].Close * quotes[date][j].OpenInt;
                    todayOpen += quotes[date][j].Open * quotes[date][j].OpenInt;
                    todayHigh += quotes[date][j].High * quotes[date][j].OpenInt;
                    todayLow += quotes[date][j].Low * quotes[date][j].OpenInt;
                    todayVolume += quotes[dateList[0]][j].Volume;
                    todayOI += quotes[dateList[0]][j].OpenInt;

                    lastSymbols.Add(quotes[dateList[0]][j].Symbol);
                }

                // The divisor is chosen so the first day's Close equals baseIndexValue: a summed
                // Close times OpenInt of 5000 with base 100 gives 50, and 5000 / 50 = 100.
                var lastCorrectedPrice = todayClose / baseIndexValue; // This holds the corrected price

                var oQuote = new Quote
                {
                    Date = date,
                    Symbol = index.Symbol,
                    High = todayHigh / lastCorrectedPrice,
                    Low = todayLow / lastCorrectedPrice,
                    Close = todayClose / lastCorrectedPrice,
                    Open = todayOpen / lastCorrectedPrice,
                    Volume = todayVolume,
                    OpenInt = todayOI
                };

                returnQuotes.Add(date, oQuote);

                for (var i = 1; i < dateList.Count; i++)
                {
                    newlyAddedSymbols.Clear();
                    deletedSymbols.Clear();
                    newSymbols.Clear();

                    for (var j = 0; j < quotes[dateList[i]].Count; j++)
                    {
                        newSymbols.Add(quotes[dateList[i]][j].Symbol);
                    }

                    for (var j = 0; j < lastSymbols.Count; j++)
                    {
                        if (!newSymbols.Contains(lastSymbols[j]))
                        {
                            deletedSymbols.Add(lastSymbols[j]);
                        }
                    }

                    for (var j = 0; j < newSymbols.Count; j++)
                    {
                        if (!lastSymbols.Contains(newSymbols[j]))
                        {
                            newlyAddedSymbols.Add(newSymbols[j]);
                        }
                    }

                    float today = 0, lastDay = 0;
                    // Rescales for weight changes among symbols held on both days, using today's
                    // closes. A symbol closing at 11 with OpenInt 100 yesterday and 120 today
                    // gives lastDay 1100 and today 1320, so the divisor grows by 1.2 and the
                    // bigger OpenInt alone does not lift the index.
                    for (var j = 0; j < newSymbols.Count; j++)
                    {
                        if (lastSymbols.Contains(newSymbols[j]))
                        {
                            var qlast = quotes[dateList[i - 1]].SingleOrDefault(q => q.Symbol == newSymbols[j]);
                            // qcurr can be indexed by j because newSymbols was filled in the same
                            // order as today's list.
                            var qcurr = quotes[dateList[i]][j];

                            lastDay += qcurr.Close * qlast.OpenInt;
                            today += qcurr.Close * qcurr.OpenInt;
                        }
                    }

                    lastCorrectedPrice = lastCorrectedPrice * (today / lastDay);

                    // A removed symbol's share is taken out of the divisor using the previous
                    // day's closes: if the full previous sum is 1000 and the removed symbol
                    // contributed 200, the divisor is multiplied by 0.8.
                    if (deletedSymbols.Count > 0)
                    {
                        today = 0;
                        lastDay = 0;

                        for (var j = 0; j < quotes[dateList[i - 1]].Count; j++)
                        {
                            if (!deletedSymbols.Contains(quotes[dateList[i - 1]][j].Symbol))
                            {
                                today += quotes[dateList[i - 1]][j].Close * quotes[dateList[i - 1]][j].OpenInt;
                            }

                            lastDay += quotes[dateList[i - 1]][j].Close * quotes[dateList[i - 1]][j].OpenInt;
                        }

                        lastCorrectedPrice *= today / lastDay; // So that there is NO change due to deleted items
                    }

                    // An added symbol's share is put into the divisor using today's closes: kept
                    // symbols summing to 800 plus a new one worth 200 multiply the divisor by
                    // 1.25.
                    if (newlyAddedSymbols.Count > 0)
                    {
                        today = 0;
                        lastDay = 0;

                        for (var j = 0; j < quotes[dateList[i]].Count; j++)
                        {
                            if (!newlyAddedSymbols.Contains(quotes[dateList[i]][j].Symbol))
                            {
                                lastDay += quotes[dateList[i]][j].Close * quotes[dateList[i]][j].OpenInt;
                            }

                            today += quotes[dateList[i]][j].Close * quotes[dateList[i]][j].OpenInt;
                        }

                        lastCorrectedPrice *= (today / lastDay); // So that there is NO change due to new symbols
                    }

                    // Compute all the numbers TOGETHER !
                    todayClose = 0;
                    todayOpen = 0;
                    todayHigh = 0;
                    todayLow = 0;
                    todayOI = 0;
                    todayVolume = 0;

                    // lastSymbols is rebuilt from today's list so the next iteration compares
                    // against this date.
                    lastSymbols.Clear();
                    for (var j = 0; j < quotes[dateList[i]].Count; j++)
                    {
                        todayClose += quotes[dateList[i]][j].Close * quotes[dateList[i]][j].OpenInt;
                        todayOpen += quotes[dateList[i]][j].Open * quotes[dateList[i]][j].OpenInt;
                        todayHigh += quotes[dateList[i]][j].High * quotes[dateList[i]][j].OpenInt;
                        todayLow += quotes[dateList[i]][j].Low * quotes[dateList[i]][j].OpenInt;
                        todayVolume += quotes[dateList[i]][j].Volume;
                        todayOI += quotes[dateList[i]][j].OpenInt;

                        lastSymbols.Add(quotes[dateList[i]][j].Symbol);
                    }

                    // A divisor of zero or NaN, for instance from a 0/0 ratio when no symbols
                    // carry over, is rebased so this date's Close equals baseIndexValue again.
                    if (lastCorrectedPrice == 0 || float.IsNaN(lastCorrectedPrice))
                    {
                        lastCorrectedPrice = todayClose / baseIndexValue;
                    }

                    var oQuote2 = new Quote
                    {
                        Date = dateList[i],
                        Symbol = index.Symbol,
                        High = todayHigh / lastCorrectedPrice,
                        Low = todayLow / lastCorrectedPrice,
                        Close = todayClose / lastCorrectedPrice,
                        Open = todayOpen / lastCorrectedPrice,
                        Volume = todayVolume,
                        OpenInt = todayOI
                    };

                    returnQuotes.Add(dateList[i], oQuote2);
                }
            }

            return returnQuotes;
        }
    }
}
