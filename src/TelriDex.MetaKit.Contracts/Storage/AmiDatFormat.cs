using System;

namespace TelriDex.MetaKit.Contracts.Storage
{
    /// <summary>
    /// Layout of the AmiBroker .dat files: a 32-byte header whose first 4 bytes hold the record count,
    /// then 32-byte records of eight little-endian 4-byte fields in the order of <see cref="Quote"/>:
    /// Date, Time (int) and Close, Open, High, Low, Volume, OpenInt (float).
    /// </summary>
    public static class AmiDatFormat
    {
        public const int HeaderSize = 32;
        public const int RecordSize = 32;

        public static Quote Decode(byte[] buffer, int offset)
        {
            return new Quote
            {
                Date = BitConverter.ToInt32(buffer, offset),
                Time = BitConverter.ToInt32(buffer, offset + 4),
                Close = BitConverter.ToSingle(buffer, offset + 8),
                Open = BitConverter.ToSingle(buffer, offset + 12),
                High = BitConverter.ToSingle(buffer, offset + 16),
                Low = BitConverter.ToSingle(buffer, offset + 20),
                Volume = BitConverter.ToSingle(buffer, offset + 24),
                OpenInt = BitConverter.ToSingle(buffer, offset + 28),
            };
        }

        public static void Encode(Quote quote, byte[] buffer, int offset)
        {
            Put(BitConverter.GetBytes(quote.Date), buffer, offset);
            Put(BitConverter.GetBytes(quote.Time), buffer, offset + 4);
            Put(BitConverter.GetBytes(quote.Close), buffer, offset + 8);
            Put(BitConverter.GetBytes(quote.Open), buffer, offset + 12);
            Put(BitConverter.GetBytes(quote.High), buffer, offset + 16);
            Put(BitConverter.GetBytes(quote.Low), buffer, offset + 20);
            Put(BitConverter.GetBytes(quote.Volume), buffer, offset + 24);
            Put(BitConverter.GetBytes(quote.OpenInt), buffer, offset + 28);
        }

        private static void Put(byte[] bytes, byte[] buffer, int offset)
        {
            Buffer.BlockCopy(bytes, 0, buffer, offset, bytes.Length);
        }
    }
}
