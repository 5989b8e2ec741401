/*
 * Packs a date and time into a 64-bit bit-field layout: year from bit 52, month 48, day 43, hour
 * 38, minute 32, second 26, millisecond 16 and microsecond 6. The future-pad flag goes in bit 0.
 * Date-number input is checked before packing, with a parse fallback for anything the fast path
 * rejects.
 */
using System;

namespace TelriDex.MetaKit.AmiPlugin.Native
{
    /// <summary>Bố cục float64 native của AmiBroker cho DateTime.AsDouble()/FromString().</summary>
    internal static class AmiDate
    {
        /// <summary>
        /// Fields are not masked, so each must fit its width or it spills into the next field. The
        /// widths are month 4 bits, day and hour 5, minute and second 6, and millisecond and
        /// microsecond 10.
        /// </summary>
        public static ulong Pack(int year, int month, int day, int hour, int minute, int second,
            int millisecond, int microsecond, bool isEod = false, bool isFuturePad = false)
        {
            if (isEod)
            {
                // End-of-day bars fill every time field with its all-ones value, whatever time was
                // passed.
                hour = 31; minute = 63; second = 63; millisecond = 1023; microsecond = 1023;
            }
            return ((ulong)year << 52)
                 | ((ulong)month << 48)
                 | ((ulong)day << 43)
                 | ((ulong)hour << 38)
                 | ((ulong)minute << 32)
                 | ((ulong)second << 26)
                 | ((ulong)millisecond << 16)
                 | ((ulong)microsecond << 6)
                 | (isFuturePad ? 1ul : 0ul);
        }

        public static ulong FromDateTime(DateTime value)
            => Pack(value.Year, value.Month, value.Day, value.Hour, value.Minute, value.Second, value.Millisecond, 0);

        public static ulong FromDateNumbers(int date, int time)
        {
            // Fast path for yyyyMMdd and HHmmss integers; for example, time 93000 splits into hour
            // 9, minute 30 and second 0.
            if (date >= 10000101 && date <= 99991231 && time >= 0 && time <= 235959)
            {
                int year = date / 10000, month = (date / 100) % 100, day = date % 100;
                int hour = time / 10000, minute = (time / 100) % 100, second = time % 100;
                if (month >= 1 && month <= 12 && day >= 1 && day <= DateTime.DaysInMonth(year, month)
                    && hour <= 23 && minute <= 59 && second <= 59)
                    return Pack(year, month, day, hour, minute, second, 0, 0);
            }
            // Values that fail the checks go to ParseLegacy, which throws FormatException for
            // cases such as a month of 13 or an hour of 24.
            return FromDateTime(ParseLegacy(date, time));
        }

        internal static DateTime ParseLegacy(int date, int time)
        {
            var value = DateTime.ParseExact(date.ToString(System.Globalization.CultureInfo.InvariantCulture), "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
            if (time != 0)
            {
                var timeSpan = TimeSpan.ParseExact(time.ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(6, '0'), "hhmmss", System.Globalization.CultureInfo.InvariantCulture);
                value = value.Add(timeSpan);
            }
            return value;
        }
    }
}
