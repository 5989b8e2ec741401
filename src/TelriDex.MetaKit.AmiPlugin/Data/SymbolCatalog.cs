/*
 * Indexes a loaded symbol list and its type list for lookup by ticker, trying an exact match
 * before a case-insensitive one. It also maps each symbol to its type record. Empty is a shared
 * instance with no entries and a null source.
 */
using System;
using System.Collections.Generic;
using TelriDex.MetaKit.Contracts;

namespace TelriDex.MetaKit.AmiPlugin.Data
{
    /// <summary>Danh mục mã đã nạp.</summary>
    internal sealed class SymbolCatalog
    {
        public static readonly SymbolCatalog Empty = new SymbolCatalog(new List<SymbolItem>(), new List<SymbolType>(), null, DateTime.MinValue);

        private readonly Dictionary<string, SymbolItem> _exact = new Dictionary<string, SymbolItem>(StringComparer.Ordinal);
        private readonly Dictionary<string, SymbolItem> _ignoreCase = new Dictionary<string, SymbolItem>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, SymbolType> _types = new Dictionary<string, SymbolType>(StringComparer.Ordinal);

        public SymbolCatalog(List<SymbolItem> symbols, List<SymbolType> types, string source, DateTime loadedFromUtc)
        {
            Symbols = symbols;
            Types = types;
            Source = source;
            LoadedFromUtc = loadedFromUtc;

            // Entries with a null or empty ticker are skipped, and for duplicate tickers the first
            // in the list wins in both maps. If "ABC" and "abc" both exist, each is found exactly,
            // and any other casing resolves to whichever came first.
            foreach (var item in symbols)
            {
                if (string.IsNullOrEmpty(item.Symbol)) continue;
                if (!_exact.ContainsKey(item.Symbol)) _exact.Add(item.Symbol, item);
                if (!_ignoreCase.ContainsKey(item.Symbol)) _ignoreCase.Add(item.Symbol, item);
            }
            foreach (var type in types)
                if (type.Type != null && !_types.ContainsKey(type.Type)) _types.Add(type.Type, type);
        }

        public List<SymbolItem> Symbols { get; }
        public List<SymbolType> Types { get; }
        public string Source { get; }
        public DateTime LoadedFromUtc { get; }
        /// <summary>
        /// Counts distinct indexed tickers, so it can be smaller than Symbols.Count.
        /// </summary>
        public int Count => _exact.Count;

        public SymbolItem FindSymbol(string ticker)
        {
            if (string.IsNullOrEmpty(ticker)) return null;
            return _exact.TryGetValue(ticker, out var item) ? item
                : _ignoreCase.TryGetValue(ticker, out item) ? item
                : null;
        }

        public SymbolType FindType(string type) =>
            type != null && _types.TryGetValue(type, out var symbolType) ? symbolType : null;

        /// <summary>
        /// Returns null when the ticker is unknown or its type has no matching entry.
        /// </summary>
        public SymbolType GetSymbolType(string ticker)
        {
            var symbol = FindSymbol(ticker);
            return symbol == null ? null : FindType(symbol.Type);
        }
    }
}
