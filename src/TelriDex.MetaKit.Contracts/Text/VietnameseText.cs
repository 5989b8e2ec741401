/*
 * Strips Vietnamese diacritics by decomposing text to Form D and removing combining marks. Fold
 * also lower-cases the result for comparison.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace TelriDex.MetaKit.Contracts.Text
{
    public static class VietnameseText
    {
        private static readonly Regex CombiningMarks = new Regex(@"\p{IsCombiningDiacriticalMarks}+", RegexOptions.Compiled);

        public static string RemoveDiacritics(string text)
        {
            // A null input becomes an empty string.
            if (string.IsNullOrEmpty(text)) return text ?? "";
            var normalized = text.Normalize(NormalizationForm.FormD);
            var stripped = CombiningMarks.Replace(normalized, string.Empty);
            // Decomposition leaves đ and Đ unchanged because they are separate letters, not a base
            // letter plus a mark, so they are replaced here. For example, Fold("Đồng") gives
            // "dong".
            return stripped.Replace('đ', 'd').Replace('Đ', 'D');
        }

        public static string Fold(string text) => RemoveDiacritics(text).ToLowerInvariant();
    }
}
