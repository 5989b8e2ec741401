/*
 * Indexes a list of symbol records for lookup by symbol alone or by symbol and type, keeping the
 * first record seen for each key; the list and source label are kept as given.
 */
using System;
using System.Collections.Generic;
using TelriDex.MetaKit.Contracts;

namespace TelriDex.MetaKit.AmiPlugin.Data
{
    internal sealed class SymbolInfoCatalog
    {
        /// <summary>
        /// Shared catalog with no records and a null Source.
        /// </summary>
        public static readonly SymbolInfoCatalog Empty =
            new SymbolInfoCatalog(new List<SymbolInfo>(), null);

        private readonly Dictionary<string, SymbolInfo> _bySymbol =
            new Dictionary<string, SymbolInfo>(StringComparer.Ordinal);
        private readonly Dictionary<string, SymbolInfo> _bySymbolAndType =
            new Dictionary<string, SymbolInfo>(StringComparer.Ordinal);

        public SymbolInfoCatalog(List<SymbolInfo> items, string source)
        {
            Items = items;
            Source = source;

            foreach (SymbolInfo item in items)
            {
                if (string.IsNullOrEmpty(item.Symbol))
                {
                    continue;
                }

                if (!_bySymbol.ContainsKey(item.Symbol))
                {
                    _bySymbol.Add(item.Symbol, item);
                }

                string key = item.Symbol + "\u0001" + item.Type;
                if (!_bySymbolAndType.ContainsKey(key))
                {
                    _bySymbolAndType.Add(key, item);
                }
            }
        }

        public List<SymbolInfo> Items { get; }

        public string Source { get; }

        public SymbolInfo Find(string ticker)
        {
            SymbolInfo info;
            // Case-sensitive exact match; a null ticker returns null without touching the
            // dictionary.
            return ticker != null && _bySymbol.TryGetValue(ticker, out info) ? info : null;
        }

        public SymbolInfo Find(string ticker, string type)
        {
            SymbolInfo info;
            return _bySymbolAndType.TryGetValue(ticker + "\u0001" + type, out info) ? info : null;
        }
    }
}
