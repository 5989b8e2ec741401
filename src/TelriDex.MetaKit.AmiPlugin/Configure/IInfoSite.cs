using System;

namespace TelriDex.MetaKit.AmiPlugin.Configure
{
    /// <summary>Các hàm InfoSite của AmiBroker mà bước cập nhật danh sách mã dùng.</summary>
    internal interface IInfoSite
    {
        /// <summary>
        /// Number of symbols currently in the AmiBroker database. The window shows this value.
        /// </summary>
        int GetStockQty();

        /// <summary>Thêm (hoặc lấy) mã; trả con trỏ tới StockInfo của AmiBroker.</summary>
        IntPtr AddStockNew(string ticker);

        /// <summary>
        /// The updater uses category 0 for exchanges (markets).
        /// </summary>
        void SetCategoryName(int category, int item, string name);

        void SetIndustrySector(int industry, int sector);
    }
}
