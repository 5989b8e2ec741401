/*
 * Reads quotes from a fixed-layout .dat file: a header that starts with a 4-byte record count,
 * then fixed-size records decoded by AmiDatFormat. ReadQuotes seeks straight to the newest
 * records, and ReadLast and TryReadQuotes build on it. One FileStream serves every read, and each
 * read seeks it first.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace TelriDex.MetaKit.Contracts.Storage
{
    /// <summary>
    /// Reads AmiBroker pre-allocated .dat files. Only the records that the caller asks for are
    /// materialized; the file is never loaded in full.
    /// </summary>
    public sealed class AmiDatReader : IDisposable
    {
        private readonly FileStream _stream;

        public AmiDatReader(string file)
        {
            // ReadWrite share mode so the downloader can keep updating the file while it is read.
            _stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 4096, FileOptions.SequentialScan);
        }

        /// <summary>Number of records recorded in the header.</summary>
        public int ReadRecordCount()
        {
            // Fewer than four bytes means there is no header. That is reported as -1, which
            // ReadQuotes treats like an empty file.
            if (_stream.Length < sizeof(int)) return -1;
            _stream.Seek(0, SeekOrigin.Begin);
            byte[] buffer = new byte[sizeof(int)];
            if (ReadFully(buffer, 0, buffer.Length) < buffer.Length) return -1;
            return BitConverter.ToInt32(buffer, 0);
        }

        /// <summary>Reads up to <paramref name="limit"/> most recent records (oldest first).</summary>
        public List<Quote> ReadQuotes(int limit)
        {
            var result = new List<Quote>();
            int recordCount = ReadRecordCount();
            if (recordCount <= 0 || limit <= 0) return result;

            // Example: count 1000 and limit 100 give from 900, wanted 100 and offset HeaderSize +
            // 900 × RecordSize. A limit of 5000 reads all 1000.
            int from = limit >= recordCount ? 0 : recordCount - limit;
            int wanted = limit >= recordCount ? recordCount : limit;
            long offset = AmiDatFormat.HeaderSize + (long)from * AmiDatFormat.RecordSize;
            long available = Math.Max(0, _stream.Length - offset);
            // Caps the read to whole records actually present, since the header count can exceed
            // the bytes written so far.
            int readable = (int)(Math.Min(wanted * (long)AmiDatFormat.RecordSize, available) / AmiDatFormat.RecordSize);
            if (readable <= 0) return result;

            byte[] chunk = new byte[readable * AmiDatFormat.RecordSize];
            _stream.Seek(offset, SeekOrigin.Begin);
            // Recomputed from the bytes actually read; a trailing partial record is dropped.
            readable = ReadFully(chunk, 0, chunk.Length) / AmiDatFormat.RecordSize;
            result.Capacity = readable;
            for (int i = 0; i < readable; i++)
                result.Add(AmiDatFormat.Decode(chunk, i * AmiDatFormat.RecordSize));
            return result;
        }

        public Quote ReadLast()
        {
            var last = ReadQuotes(1);
            return last.Count > 0 ? last[0] : null;
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than asked, so this loops until count bytes are read
        /// or the stream ends.
        /// </summary>
        private int ReadFully(byte[] buffer, int offset, int count)
        {
            int total = 0;
            while (total < count)
            {
                int read = _stream.Read(buffer, offset + total, count - total);
                if (read <= 0) break;
                total += read;
            }
            return total;
        }

        public void Dispose()
        {
            _stream.Dispose();
        }

        /// <summary>
        /// A missing file, an IOException or an UnauthorizedAccessException gives an empty list;
        /// other exceptions propagate.
        /// </summary>
        public static List<Quote> TryReadQuotes(string file, int limit)
        {
            try
            {
                if (!File.Exists(file)) return new List<Quote>();
                using (var reader = new AmiDatReader(file)) return reader.ReadQuotes(limit);
            }
            catch (IOException) { return new List<Quote>(); }
            catch (UnauthorizedAccessException) { return new List<Quote>(); }
        }
    }
}
