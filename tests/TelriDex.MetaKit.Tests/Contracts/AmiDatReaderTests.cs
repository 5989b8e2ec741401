using TelriDex.MetaKit.Contracts.Storage;

namespace TelriDex.MetaKit.Tests.Contracts;

public class AmiDatReaderTests
{
    static byte[] DatFile(int declared, params (int date, float close)[] rows)
    {
        var bytes = new byte[AmiDatFormat.HeaderSize + rows.Length * AmiDatFormat.RecordSize];
        BitConverter.GetBytes(declared).CopyTo(bytes, 0);
        for (int i = 0; i < rows.Length; i++)
        {
            int at = AmiDatFormat.HeaderSize + i * AmiDatFormat.RecordSize;
            BitConverter.GetBytes(rows[i].date).CopyTo(bytes, at);
            BitConverter.GetBytes(93000).CopyTo(bytes, at + 4);
            BitConverter.GetBytes(rows[i].close).CopyTo(bytes, at + 8);
            BitConverter.GetBytes(rows[i].close - 1).CopyTo(bytes, at + 12);
            BitConverter.GetBytes(1000f).CopyTo(bytes, at + 24);
        }
        return bytes;
    }

    [Fact]
    public void Reads_the_most_recent_records_oldest_first()
    {
        var file = Path.GetTempFileName();
        File.WriteAllBytes(file, DatFile(3, (20240102, 10f), (20240103, 11f), (20240104, 12.5f)));

        var quotes = AmiDatReader.TryReadQuotes(file, 2);

        Assert.Equal(new[] { 20240103, 20240104 }, quotes.Select(q => q.Date));
        Assert.Equal(12.5f, quotes[1].Close);
        Assert.Equal(11.5f, quotes[1].Open);
        Assert.Equal(93000, quotes[1].Time);
        Assert.Equal(1000f, quotes[1].Volume);
    }

    [Fact]
    public void A_header_that_counts_more_records_than_the_file_holds_reads_what_is_there()
    {
        var file = Path.GetTempFileName();
        File.WriteAllBytes(file, DatFile(5, (20240102, 10f), (20240103, 11f)));

        using var reader = new AmiDatReader(file);
        Assert.Equal(5, reader.ReadRecordCount());
        Assert.Empty(reader.ReadQuotes(2));
        Assert.Equal(2, reader.ReadQuotes(5).Count);
        Assert.Empty(AmiDatReader.TryReadQuotes(file + ".missing", 5));
    }
}
