namespace TelriDex.MetaKit.AmiBroker.Models;

/// <summary>Dates of the market data, written as yyyyMMdd numbers.</summary>
public static class MarketDate
{
    public static bool TryFromYmd(int ymd, out DateTime date)
    {
        date = default;
        int y = ymd / 10000, m = ymd / 100 % 100, d = ymd % 100;
        // The month test runs before DaysInMonth, which would throw for a month outside 1–12.
        if (y < 1900 || y > 9999 || m < 1 || m > 12 || d < 1 || d > DateTime.DaysInMonth(y, m)) return false;
        date = new DateTime(y, m, d);
        return true;
    }
}
