/*
 * Reads the legacy application's binary data files, which are BinaryFormatter graphs, by decoding
 * them into NRBF records with System.Formats.Nrbf instead of into live objects. Each public Read
 * method opens the file, decodes the root class record and walks it with ReadList or
 * ReadDictionary, which both rely on ReadArrayItems to yield strings, ints or unwrapped primitive
 * values. Members are found through MemberName, which tries the auto-property backing-field name
 * before the plain name, so a missing member reads as null, 0, 0f or false. Records that are not
 * class records, or that lack their key string, are dropped.
 */
using System.Formats.Nrbf;
using TelriDex.MetaKit.Contracts;
using TelriDex.MetaKit.Contracts.Storage;

namespace TelriDex.MetaKit.Core.Legacy;

/// <summary>
/// Đọc các tệp định dạng nhị phân của MetaKit 5: data.dat, userIndices.dat, Symbols.dat, Symbol Type.dat.
/// Các tệp là đồ thị BinaryFormatter (MS-NRBF) với .NET xưa nên TypeNames bị cắt → bật UndoTruncatedTypeNames.
/// </summary>
public static class LegacyFormats
{
    /// <summary>
    /// A single options instance is shared by every decode call in this class and is not changed
    /// here.
    /// </summary>
    static readonly PayloadOptions Options = new() { UndoTruncatedTypeNames = true };

    /// <summary>
    /// Both dictionaries use ordinal, case-sensitive keys, so "ABC" and "abc" would be kept as
    /// separate entries.
    /// </summary>
    public sealed class LegacyDataStatus
    {
        /// <summary>key = "SYMBOL:TYPE", value = mẫu nến mới cập nhật của symbol đó.</summary>
        public Dictionary<string, Quote> LastUpdated { get; } = new(StringComparer.Ordinal);
        /// <summary>key = SYMBOL, value = ngày điều chỉnh giá cuối (yyyymmdd).</summary>
        public Dictionary<string, long> LastAdjustedDate { get; } = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// Either dictionary may be absent from the file, in which case it stays empty. Entries with a
    /// null key are skipped, and a repeated key keeps the last value read.
    /// </summary>
    public static LegacyDataStatus ReadDataStatus(string path)
    {
        using var stream = OpenRead(path);
        var root = NrbfDecoder.DecodeClassRecord(stream, Options);
        var s = new LegacyDataStatus();

        var lastUpdated = GetClass(root, nameof(LegacyDataStatus.LastUpdated));
        if (lastUpdated is not null)
            foreach (var (key, value) in ReadDictionary(lastUpdated))
                if (key is not null && value is ClassRecord q)
                    s.LastUpdated[key] = ReadQuote(q);

        var lastAdjusted = GetClass(root, nameof(LegacyDataStatus.LastAdjustedDate));
        // ReadDictionary has already unwrapped primitive records, so a date normally arrives as a
        // boxed long. A value that is a boxed int or another non-long primitive matches neither
        // branch and is skipped.
        if (lastAdjusted is not null)
            foreach (var (key, value) in ReadDictionary(lastAdjusted))
                if (key is not null)
                    if (value is PrimitiveTypeRecord p)
                        s.LastAdjustedDate[key] = Convert.ToInt64(p.Value);
                    else if (value is long ln)
                        s.LastAdjustedDate[key] = ln;

        return s;
    }

    /// <summary>
    /// The root is a serialized List whose items are class records; any other item is skipped. When
    /// an entry has no ID, a new GUID is made on every call, so two reads of the same file give
    /// that entry different IDs.
    /// </summary>
    public static List<CustomIndex> ReadUserIndices(string path)
    {
        using var stream = OpenRead(path);
        var root = NrbfDecoder.DecodeClassRecord(stream, Options);
        var result = new List<CustomIndex>();

        foreach (var item in ReadList(root))
        {
            if (item is not ClassRecord r) continue;

            var symbols = new List<string>();
            // The array may hold strings directly or references that unwrap to strings. Null or
            // non-string elements are left out of the symbol list.
            var array = GetArray(r, nameof(CustomIndex.SymbolsInIndex));
            if (array is not null)
                foreach (var x in ReadArrayItems(array))
                    if (x is string s)
                        symbols.Add(s);
                    else if (x is PrimitiveTypeRecord p && p.Value is string ps)
                        symbols.Add(ps);

            result.Add(new CustomIndex
            {
                // ID mỗi chỉ số viết ra đây đến từ tệp gốc — chỉ sinh mới khi nó không tồn tại.
                ID = GetString(r, nameof(CustomIndex.ID)) ?? Guid.NewGuid().ToString(),
                Symbol = GetString(r, nameof(CustomIndex.Symbol)) ?? "",
                Name = GetString(r, nameof(CustomIndex.Name)) ?? "",
                SymbolsInIndex = symbols.ToArray()
            });
        }
        return result;
    }

    /// <summary>
    /// Symbol and Type fall back to "", while Name, Exchange and ICBIndustry stay null when absent.
    /// Entries whose symbol is empty are removed.
    /// </summary>
    public static List<SymbolItem> ReadSymbols(string path)
    {
        using var stream = OpenRead(path);
        return ReadList(NrbfDecoder.DecodeClassRecord(stream, Options))
            .OfType<ClassRecord>()
            .Select(r => new SymbolItem
            {
                Symbol = GetString(r, nameof(SymbolItem.Symbol)) ?? "",
                Name = GetString(r, nameof(SymbolItem.Name)),
                Exchange = GetString(r, nameof(SymbolItem.Exchange)),
                ICBIndustry = GetString(r, "ICBIndustry"),
                Type = GetString(r, nameof(SymbolItem.Type)) ?? ""
            })
            .Where(s => s.Symbol.Length > 0)
            .ToList();
    }

    /// <summary>
    /// A missing Priority reads as 0 and missing flags as false. Entries with an empty Type are
    /// removed.
    /// </summary>
    public static List<SymbolType> ReadSymbolTypes(string path)
    {
        using var stream = OpenRead(path);
        return ReadList(NrbfDecoder.DecodeClassRecord(stream, Options))
            .OfType<ClassRecord>()
            .Select(r => new SymbolType
            {
                Type = GetString(r, nameof(SymbolType.Type)) ?? "",
                Name = GetString(r, nameof(SymbolType.Name)),
                Priority = GetInt32(r, nameof(SymbolType.Priority)),
                HasEOD = GetBool(r, nameof(SymbolType.HasEOD)),
                HasIntraday = GetBool(r, nameof(SymbolType.HasIntraday))
            })
            .Where(t => t.Type.Length > 0)
            .ToList();
    }

    /// <summary>
    /// FileMode.Open throws when the file is missing. Sharing ReadWrite and Delete lets the read go
    /// ahead while another process still has the file open for writing or is replacing it.
    /// </summary>
    static FileStream OpenRead(string path) => new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);

    /// <summary>
    /// Prices and volume are read as float, and any field absent from the record becomes 0.
    /// </summary>
    static Quote ReadQuote(ClassRecord r) => new()
    {
        Symbol = GetString(r, nameof(Quote.Symbol)),
        Date = GetInt32(r, nameof(Quote.Date)),
        Time = GetInt32(r, nameof(Quote.Time)),
        Close = GetSingle(r, nameof(Quote.Close)),
        Open = GetSingle(r, nameof(Quote.Open)),
        High = GetSingle(r, nameof(Quote.High)),
        Low = GetSingle(r, nameof(Quote.Low)),
        Volume = GetSingle(r, nameof(Quote.Volume)),
        OpenInt = GetSingle(r, nameof(Quote.OpenInt))
    };

    /// <summary>List&lt;T&gt;: lớp gồm _items (mảng), _size (số phần tử thật).</summary>
    static IEnumerable<object?> ReadList(ClassRecord list)
    {
        // The _items array of a list is usually longer than its real content, so _size caps how
        // many elements are yielded. When _size is missing, int.MaxValue lets every element
        // through. For example, with _size 3 and _items of length 4, the fourth element is never
        // yielded.
        var size = list.HasMember("_size") ? list.GetInt32("_size") : int.MaxValue;
        var items = list.HasMember("_items") ? list.GetArrayRecord("_items") : null;
        if (items is null) yield break;

        var i = 0;
        foreach (var v in ReadArrayItems(items))
        {
            // The post-increment tests the count before this element. With size 3, the element at
            // i = 3 breaks the loop.
            if (i++ >= size) break;
            yield return v;
        }
    }

    /// <summary>Dictionary&lt;K,V&gt;: các cặp khoá/giá trị nằm trong mảng KeyValuePairs.</summary>
    static IEnumerable<(string? Key, object? Value)> ReadDictionary(ClassRecord dict)
    {
        // Pairs that are not class records are skipped. A pair with no key member yields a null
        // key, which callers are expected to filter out.
        if (!dict.HasMember("KeyValuePairs")) yield break;
        var pairs = dict.GetArrayRecord("KeyValuePairs");
        if (pairs is null) yield break;

        foreach (var p in ReadArrayItems(pairs))
        {
            if (p is not ClassRecord kv) continue;
            var key = kv.HasMember("key") ? kv.GetString("key") : null;
            object? value = null;
            if (kv.HasMember("value"))
            {
                // A primitive record is unwrapped to its value, for example a boxed long. Class
                // records pass through unchanged, so ReadQuote can still read them.
                var raw = kv.GetRawValue("value");
                value = raw is SerializationRecord r ? Unwrap(r) : raw;
            }
            yield return (key, value);
        }
    }

    static object? Unwrap(SerializationRecord rec) => rec is PrimitiveTypeRecord p ? p.Value : rec;

    /// <summary>Duyệt các phần tử của mảng SZ.</summary>
    static IEnumerable<object?> ReadArrayItems(ArrayRecord array)
    {
        // Only three array shapes are handled: references, strings and ints. An array of any other
        // element type yields nothing. GetArray(true) allows null elements, and null references
        // are yielded as null.
        switch (array)
        {
            case SZArrayRecord<SerializationRecord> refs:
                foreach (var e in refs.GetArray(true)) yield return e is null ? null : Unwrap(e);
                break;
            case SZArrayRecord<string> strs:
                foreach (var s in strs.GetArray(true)) yield return s;
                break;
            case SZArrayRecord<int> ints:
                foreach (var n in ints.GetArray(true)) yield return n;
                break;
        }
    }

    // Thuộc tính tự động được tuần tự hoá dưới tên `<TenThuocTinh>k__BackingField`; field thường
    // thì giữ nguyên tên. Hỗ trợ cả hai.
    static string BackingField(string property) => "<" + property + ">k__BackingField";

    /// <summary>
    /// For "Symbol", this checks "&lt;Symbol&gt;k__BackingField" first and then "Symbol". It
    /// returns null when neither exists.
    /// </summary>
    static string? MemberName(ClassRecord r, string property)
    {
        var backing = BackingField(property);
        if (r.HasMember(backing)) return backing;
        return r.HasMember(property) ? property : null;
    }

    /// <summary>
    /// These getters fall back to a default only when MemberName finds no member. An existing
    /// member is read with the record's own typed accessor.
    /// </summary>
    static string? GetString(ClassRecord r, string property) => MemberName(r, property) is { } m ? r.GetString(m) : null;
    static int GetInt32(ClassRecord r, string property) => MemberName(r, property) is { } m ? r.GetInt32(m) : 0;
    static float GetSingle(ClassRecord r, string property) => MemberName(r, property) is { } m ? r.GetSingle(m) : 0f;
    static bool GetBool(ClassRecord r, string property) => MemberName(r, property) is { } m && r.GetBoolean(m);
    static ClassRecord? GetClass(ClassRecord r, string property) => MemberName(r, property) is { } m ? r.GetClassRecord(m) : null;
    static ArrayRecord? GetArray(ClassRecord r, string property) => MemberName(r, property) is { } m ? r.GetArrayRecord(m) : null;
}
