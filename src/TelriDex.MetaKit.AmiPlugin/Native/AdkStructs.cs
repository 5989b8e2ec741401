/*
 * Mirrors the native AmiBroker plugin structures field by field, in declaration order, so the
 * plugin can read and write them through raw pointers. Fixed byte arrays are inline ANSI text
 * buffers of the C sizes, and code such as PluginStatusWriter and ReadCurrentSymbol passes those
 * same lengths to AnsiText. The StructSize fields let one side tell which layout the other
 * declared: ReadCurrentSymbol compares it with sizeof before touching CurrentSINew. Adding,
 * removing or reordering any field moves every later offset and breaks the exchange with the host.
 */
using System;
using System.Runtime.InteropServices;

namespace TelriDex.MetaKit.AmiPlugin.Native
{
    // Cấu trúc của AmiBroker Development Kit (Plugin.h, API 2.1) theo đúng bố cục native.

    /// <summary>struct PluginInfo — thông tin plugin trả cho AmiBroker.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct PluginInfo
    {
        /// <summary>
        /// Compared with sizeof of this struct to detect which layout the other side uses, so it
        /// must stay the first field.
        /// </summary>
        public int StructSize;
        public int Type;
        public int Version;
        public int IDCode;
        /// <summary>
        /// Inline 64-byte buffer counted in the struct size, not a pointer to a string.
        /// </summary>
        public fixed byte Name[64];
        public fixed byte Vendor[64];
        public int Certificate;
        public int MinAmiVersion;
    }

    /// <summary>struct PluginNotification — tham số của Notify().</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PluginNotification
    {
        public int StructSize;
        public int Reason;
        public IntPtr DatabasePath;
        public IntPtr MainWnd;
        public IntPtr CurrentSI;
        public IntPtr Workspace;
        /// <summary>
        /// Points to a StockInfo. ReadCurrentSymbol follows it only when the caller's size covers
        /// this field and the pointer is non-zero, and returns null otherwise.
        /// </summary>
        public IntPtr CurrentSINew;
    }

    /// <summary>struct Quotation — một nến, ngày giờ 64 bit đóng gói (xem <see cref="AmiDate"/>).</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Quotation
    {
        /// <summary>
        /// Packed date and time that AmiDate decodes. It is not a .NET DateTime or ticks value.
        /// </summary>
        public ulong DateTime;
        public float Price;
        public float Open;
        public float High;
        public float Low;
        public float Volume;
        public float OpenInterest;
        public float AuxData1;
        public float AuxData2;
    }

    /// <summary>struct AmiVar — giá trị AFL (pack 2): kiểu và float/con trỏ trong cùng vùng nhớ.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    public struct AmiVar
    {
        /// <summary>
        /// With Pack = 2, Value sits at offset 4 with no padding after Type. The struct is
        /// therefore 12 bytes on 64-bit rather than 16, and 8 bytes on 32-bit.
        /// </summary>
        public int Type;
        public IntPtr Value;
    }

    /// <summary>struct RecentInfo — dữ liệu realtime gần nhất của một mã.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct RecentInfo
    {
        public int StructSize;
        public fixed byte Name[64];
        public fixed byte Exchange[8];
        public int Status;
        public int ValidFields;
        public float Open;
        public float High;
        public float Low;
        public float Last;
        /// <summary>
        /// The old int volume fields must stay in place even though TradeVol and TotalVol at the
        /// end carry volume as float, because removing them would shift every later offset.
        /// </summary>
        public int TradeVolOld;
        public int TotalVolOld;
        public float OpenInt;
        public float Change;
        public float Prev;
        public float Bid;
        public int BidSize;
        public float Ask;
        public int AskSize;
        public float EPS;
        public float Dividend;
        public float DivYield;
        public int Shares;
        public float High52Week;
        public int HighDate52Week;
        public float Low52Week;
        public int LowDate52Week;
        public int DateChanged;
        public int TimeChanged;
        public int DateUpdated;
        public int TimeUpdated;
        public float TradeVol;
        public float TotalVol;
    }

    /// <summary>struct InfoSite — các hàm callback AmiBroker cấp cho Configure().</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct InfoSiteNative
    {
        public int StructSize;
        /// <summary>
        /// Each entry is a native function pointer from the host. Calling one needs a
        /// function-pointer or delegate type that matches its C signature.
        /// </summary>
        public IntPtr GetStockQty;
        public IntPtr AddStock;
        public IntPtr SetCategoryName;
        public IntPtr GetCategoryName;
        public IntPtr SetIndustrySector;
        public IntPtr GetIndustrySector;
        public IntPtr AddStockNew;
    }

    /// <summary>struct StockInfo — thông tin một mã mà AddStockNew trả về.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct StockInfo
    {
        /// <summary>
        /// ReadCurrentSymbol reads the ticker from these 48 bytes and treats empty text as no
        /// symbol.
        /// </summary>
        public fixed byte ShortName[48];
        public fixed byte AliasName[48];
        public fixed byte WebID[48];
        public fixed byte FullName[128];
        public fixed byte Address[128];
        public fixed byte Country[64];
        public fixed byte Currency[4];
        public int DataSource;
        public int DataLocalMode;
        public int MarketID;
        public int GroupID;
        public int IndustryID;
        public int GICS;
        public int Flags;
        public int MoreFlags;
        public float MarginDeposit;
        public float PointValue;
        public float RoundLotSize;
        public float TickSize;
        public int Decimals;
        /// <summary>
        /// Two 16-bit values side by side, 4 bytes in total.
        /// </summary>
        public fixed short LastSplitFactor[2];
        public ulong LastSplitDate;
        public ulong DividendPayDate;
        public ulong ExDividendDate;
        public float SharesFloat;
        public float SharesOut;
        public float DividendPerShare;
        public float BookValuePerShare;
        public float PEGRatio;
        public float ProfitMargin;
        public float OperatingMargin;
        public float OneYearTargetPrice;
        public float ReturnOnAssets;
        public float ReturnOnEquity;
        public float QtrlyRevenueGrowth;
        public float GrossProfitPerShare;
        public float SalesPerShare;
        public float EBITDAPerShare;
        public float QtrlyEarningsGrowth;
        public float InsiderHoldPercent;
        public float InstitutionHoldPercent;
        public float SharesShort;
        public float SharesShortPrevMonth;
        public float ForwardEPS;
        public float EPS;
        public float EPSEstCurrentYear;
        public float EPSEstNextYear;
        public float EPSEstNextQuarter;
        public float ForwardDividendPerShare;
        public float Beta;
        public float OperatingCashFlow;
        public float LeveredFreeCashFlow;
        /// <summary>
        /// The 28 reserved floats (112 bytes) keep UserData at the offset the host uses, so they
        /// stay even though nothing reads them.
        /// </summary>
        public fixed float ReservedInternal[28];
        public fixed float UserData[100];
    }

    /// <summary>struct PluginStatus — trạng thái hiện ở thanh trạng thái AmiBroker.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct PluginStatus
    {
        /// <summary>
        /// PluginStatusWriter fills this with sizeof(PluginStatus) on every write.
        /// </summary>
        public int StructSize;
        public int StatusCode;
        /// <summary>
        /// Holds a Windows COLORREF built by PluginStatusInfo.ColorRef.
        /// </summary>
        public uint StatusColor;
        /// <summary>
        /// The 256 and 32 byte sizes match the lengths PluginStatusWriter passes to AnsiText.
        /// </summary>
        public fixed byte LongMessage[256];
        public fixed byte ShortMessage[32];
    }
}
