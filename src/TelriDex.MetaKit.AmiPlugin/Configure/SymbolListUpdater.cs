using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TelriDex.MetaKit.AmiPlugin.Data;
using TelriDex.MetaKit.AmiPlugin.Diagnostics;
using TelriDex.MetaKit.Contracts;
using TelriDex.MetaKit.Contracts.Text;

namespace TelriDex.MetaKit.AmiPlugin.Configure
{
    /// <summary>
    /// Đẩy toàn bộ danh sách mã sang các danh mục của AmiBroker.
    /// <para>
    /// Mỗi loại mã là một nhóm; ngành lấy theo cây ICB (cấp 1 và cấp 3). Các hàm tách
    /// ngành theo mã ICB là hàm tĩnh thuần – không phụ thuộc COM.
    /// </para>
    /// </summary>
    internal sealed partial class SymbolListUpdater
    {
        private readonly IInfoSite _site;
        private readonly SymbolCatalog _catalog;
        private readonly SymbolInfoCatalog _info;
        private readonly IcbCodes _icb;

        public SymbolListUpdater(IInfoSite site, SymbolCatalog catalog, SymbolInfoCatalog info, IcbCodes icb)
        {
            _site = site;
            _catalog = catalog;
            _info = info;
            _icb = icb;
        }

        /// <summary>Hiện giờ <see cref="Run"/> sẽ ghi bao nhiêu mã (tổng qua mọi loại mã).</summary>
        public int CountSymbols()
        {
            int total = 0;
            // Only symbols whose type appears in Types are counted. Run writes exactly those, so
            // Total matches the final Processed.
            foreach (var type in _catalog.Types) total += _catalog.Symbols.Count(s => s.Type == type.Type);
            return total;
        }

        /// <summary>
        /// Ghi danh sách mã ra AmiBroker, trả về số mã đã xử lý theo từng lô để UI có thể cập nhật
        /// thanh tiến trình và giữ cho giao diện không bị treo. Lỗi từng mã được đếm lại
        /// trong <see cref="Summary"/>.
        /// </summary>
        public IEnumerable<int> Run(Summary summary, int batchSize = 50)
        {
            // Run is an iterator, so none of this executes until the caller starts enumerating.
            List<SymbolItem> symbols = _catalog.Symbols.ToList();
            List<SymbolType> types = _catalog.Types.OrderBy(t => t.Priority).ToList();
            summary.Total = CountSymbols();

            // Danh mục của AmiBroker: 0 = sàn, 1 = nhóm, 2 = ngành cấp 1, 3 = ngành cấp 3.

            // --- Sàn: chỉ số "None" ở vị trí 0.
            Dictionary<string, int> exchangeIndexes = new Dictionary<string, int>(StringComparer.Ordinal) { { string.Empty, 0 } };
            _site.SetCategoryName(0, 0, "None");

            // --- Ngành ICB: cấp 1, cấp 3, gán ngành cha cho từng ngành cấp 3.
            List<SymbolItem> industries = symbols.Where(s => s.Type == "industry" && !string.IsNullOrEmpty(s.Symbol)).ToList();
            // Index 0 is reserved as "None" in categories 2 and 3, and industry 0 maps to sector
            // 0. Both counters are incremented before use, so real entries start at 1.
            _site.SetCategoryName(2, 0, "None");
            _site.SetCategoryName(3, 0, "None");
            _site.SetIndustrySector(0, 0);

            List<SymbolItem> upperIndustries = GetIcbIndustries(industries, 1);
            int sectorCount = 0;
            int industryCount = 0;
            Dictionary<string, int> industryIndices = new Dictionary<string, int>(StringComparer.Ordinal);

            foreach (SymbolItem root in upperIndustries)
            {
                sectorCount++;
                _site.SetCategoryName(2, sectorCount, Unsigned(root.Name));

                // Only level 3 codes whose first digit matches this root are taken, so level 2 is
                // skipped. For example, 4573 has level 4 and is excluded; 4570 goes under 4000.
                List<SymbolItem> sub = GetIcbSubIndustries(industries, root.Symbol, 3);
                if (sub == null) continue;
                foreach (SymbolItem industry in sub)
                {
                    industryCount++;
                    _site.SetCategoryName(3, industryCount, Unsigned(industry.Name));
                    _site.SetIndustrySector(industryCount, sectorCount); // index ngành → index ngành cha
                    // If an industry symbol repeats, it still takes a category slot, but lookups
                    // resolve to its first index.
                    if (!industryIndices.ContainsKey(industry.Symbol)) industryIndices.Add(industry.Symbol, industryCount);
                }
            }
            summary.Sectors = sectorCount;
            summary.Industries = industryCount;

            int groupIndex = 0;
            int processed = 0;

            foreach (SymbolType type in types)
            {
                // Group numbers follow Priority order starting at 0, so reordering priorities
                // renumbers the groups.
                _site.SetCategoryName(1, groupIndex, Unsigned(type.Name));

                foreach (SymbolItem item in symbols.Where(s => s.Type == type.Type))
                {
                    // A failing symbol is counted and still advances progress, and it does not
                    // stop the run. Only the first message is kept, and logging is limited to once
                    // per 30 s under this key.
                    try { UpdateSymbol(item, type, groupIndex, exchangeIndexes, industryIndices); }
                    catch (Exception ex)
                    {
                        summary.Errors++;
                        if (summary.FirstError == null) summary.FirstError = item.Symbol + ": " + ex.Message;
                        PluginLog.WarnThrottled("configure-symbol", TimeSpan.FromSeconds(30), "Lỗi cập nhật mã " + item.Symbol, ex);
                    }

                    processed++;
                    summary.Processed = processed;
                    // batchSize must be positive; 0 throws DivideByZeroException here.
                    if (processed % batchSize == 0) yield return processed;
                }
                groupIndex++;
            }

            summary.Groups = groupIndex;
            summary.Markets = exchangeIndexes.Count - 1;
            summary.StockQty = _site.GetStockQty();
            // This final yield always happens, even with zero symbols. When the total is a
            // multiple of batchSize, the last value is yielded twice.
            yield return processed;
        }

        private static System.DateTime ToLocal(System.DateTime value)
        {
            return value.Kind == System.DateTimeKind.Utc ? value.ToLocalTime() : value;
        }

        /// <summary>Bỏ dấu tiếng Việt khỏi tên danh mục.</summary>
        private static string Unsigned(string text)
        {
            return VietnameseText.RemoveDiacritics(text ?? string.Empty);
        }

        // ------------------------------------------------------------------ ICB (hàm thuần)

        /// <summary>Cấp ngành của một mã ICB: 1, 2, 3, hoặc 4 với ngành chi tiết hay mã rỗng.</summary>
        internal static int GetIndustryLevel(string industryCode)
        {
            if (string.IsNullOrEmpty(industryCode)) return 4;
            // For example, 4000 is level 1, 4500 level 2, 4570 level 3, and 4573 level 4. "0001"
            // is level 1 because GetUpperIndustryCode maps 0000 to it.
            if (industryCode == "0001" || industryCode.EndsWith("000", StringComparison.Ordinal)) return 1;
            if (industryCode.EndsWith("00", StringComparison.Ordinal)) return 2;
            if (industryCode.EndsWith("0", StringComparison.Ordinal)) return 3;
            return 4;
        }

        /// <summary>
        /// Suy ra mã ngành cha ở cấp <paramref name="level"/> từ mã ngành chi tiết.
        /// VD: ICB 4573 + cấp 1 = 4000; kết quả 0000 được đổi thành 0001.
        /// </summary>
        internal static string GetUpperIndustryCode(string subIndustryCode, int level)
        {
            // level is expected to be 1 to 4. A code shorter than level gives null, which matches
            // no industry symbol.
            if (string.IsNullOrEmpty(subIndustryCode) || subIndustryCode.Length < level) return null;
            StringBuilder code = new StringBuilder();
            code.Append(subIndustryCode.Substring(0, level));
            for (int i = 0; i < 4 - level; i++) code.Append('0');
            string result = code.ToString();
            // For example, 0530 at level 1 would give 0000. It becomes 0001 so it still finds a
            // parent that GetIndustryLevel treats as level 1.
            return result == "0000" ? "0001" : result;
        }

        private static List<SymbolItem> GetIcbIndustries(List<SymbolItem> allIndustries, int level)
        {
            return allIndustries.Where(i => GetIndustryLevel(i.Symbol) == level).ToList();
        }

        private static List<SymbolItem> GetIcbSubIndustries(List<SymbolItem> allIndustries, string industryCode, int subLevel)
        {
            int level = GetIndustryLevel(industryCode);
            // A level 4 code has no children.
            if (level == 4) return null;
            return allIndustries.Where(i => GetIndustryLevel(i.Symbol) == subLevel
                                         && GetUpperIndustryCode(i.Symbol, level) == industryCode).ToList();
        }

        public sealed class Summary
        {
            public int Total { get; set; }
            public int Processed { get; set; }
            public int Groups { get; set; }
            public int Markets { get; set; }
            public int Sectors { get; set; }
            public int Industries { get; set; }
            public int Errors { get; set; }
            public int StockQty { get; set; }
            public string FirstError { get; set; }
        }
    }
}
