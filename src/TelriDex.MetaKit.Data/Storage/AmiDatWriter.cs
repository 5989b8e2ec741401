using TelriDex.MetaKit.Contracts;
using TelriDex.MetaKit.Contracts.Storage;

namespace TelriDex.MetaKit.Data.Storage;

/// <summary>
/// Ghi file .dat (định dạng <see cref="AmiDatFormat"/>, cùng định dạng <see cref="AmiDatReader"/> đọc):
/// header 32 byte giữ số bản ghi, bản ghi sắp theo (Date, Time).
/// </summary>
public sealed class AmiDatWriter : IDisposable
{
    private readonly FileStream _stream;

    public AmiDatWriter(string file)
    {
        // FileShare.Read lets readers open the file while it is being written.
        _stream = new FileStream(file, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
    }

    /// <summary>
    /// Ghi các bản ghi: <paramref name="overwrite"/> thay bản ghi cùng (Date, Time) và chèn đúng thứ tự;
    /// không overwrite thì nối thêm vào cuối.
    /// </summary>
    public void WriteQuotes(IList<Quote> quotes, bool overwrite)
    {
        var count = RecordCount();
        if (!overwrite)
        {
            WriteRecords(count, quotes);
            return;
        }

        // Duplicate incoming keys keep the last one. The merge assumes the existing records are
        // already sorted by key.
        var incoming = quotes.GroupBy(Key).Select(g => g.Last()).OrderBy(Key).ToList();
        if (incoming.Count == 0) return;
        // Chỉ đọc lại đoạn đuôi từ bản ghi đầu tiên không sớm hơn bản ghi mới đầu tiên.
        var from = count;
        while (from > 0 && Key(ReadRecord(from - 1)) >= Key(incoming[0])) from--;
        var keys = incoming.Select(Key).ToHashSet();
        var merged = ReadRecords(from, count - from).Where(q => !keys.Contains(Key(q))).Concat(incoming);
        WriteRecords(from, merged.OrderBy(Key).ToList());
    }

    /// <summary>Thay bản ghi cuối nếu cùng (Date, Time), nối thêm nếu mới hơn, chèn nếu cũ hơn.</summary>
    public void UpdateLastQuote(Quote quote)
    {
        var count = RecordCount();
        var last = count > 0 ? ReadRecord(count - 1) : null;
        // An older quote goes through the overwrite merge so that order is kept.
        if (last is null || Key(quote) > Key(last)) WriteRecords(count, [quote]);
        else if (Key(quote) == Key(last)) WriteRecords(count - 1, [quote]);
        else WriteQuotes([quote], overwrite: true);
    }

    public void DeleteAllQuotes()
    {
        // Truncates, then writes a header with count 0.
        _stream.SetLength(0);
        WriteRecords(0, []);
    }

    /// <summary>
    /// Packs (Date, Time) into one sortable number; Date 5 with Time 93000 gives 5093000. Time must
    /// stay below 1,000,000 to keep the order.
    /// </summary>
    private static long Key(Quote q) => (long)q.Date * 1_000_000 + q.Time;

    private int RecordCount()
    {
        if (_stream.Length < AmiDatFormat.HeaderSize) return 0;
        var header = new byte[4];
        _stream.Seek(0, SeekOrigin.Begin);
        _stream.ReadExactly(header);
        var count = BitConverter.ToInt32(header, 0);
        // Clamps the header count to 0..the records the file length can hold. A file shorter than
        // the header counts as empty.
        return (int)Math.Clamp(count, 0, (_stream.Length - AmiDatFormat.HeaderSize) / AmiDatFormat.RecordSize);
    }

    private Quote ReadRecord(int index) => ReadRecords(index, 1)[0];

    private List<Quote> ReadRecords(int index, int count)
    {
        var buffer = new byte[count * AmiDatFormat.RecordSize];
        _stream.Seek(AmiDatFormat.HeaderSize + (long)index * AmiDatFormat.RecordSize, SeekOrigin.Begin);
        _stream.ReadExactly(buffer);
        return Enumerable.Range(0, count).Select(i => AmiDatFormat.Decode(buffer, i * AmiDatFormat.RecordSize)).ToList();
    }

    /// <summary>Ghi <paramref name="quotes"/> từ vị trí <paramref name="index"/>; số bản ghi = index + quotes.Count.</summary>
    private void WriteRecords(int index, IList<Quote> quotes)
    {
        var buffer = new byte[quotes.Count * AmiDatFormat.RecordSize];
        for (var i = 0; i < quotes.Count; i++) AmiDatFormat.Encode(quotes[i], buffer, i * AmiDatFormat.RecordSize);
        _stream.Seek(AmiDatFormat.HeaderSize + (long)index * AmiDatFormat.RecordSize, SeekOrigin.Begin);
        _stream.Write(buffer);
        // Bytes past the new count stay in the file; only the header count bounds the records.
        // Records are written before the header.
        var header = new byte[AmiDatFormat.HeaderSize];
        BitConverter.GetBytes(index + quotes.Count).CopyTo(header, 0);
        _stream.Seek(0, SeekOrigin.Begin);
        _stream.Write(header);
        _stream.Flush();
    }

    public void Dispose() => _stream.Dispose();
}
