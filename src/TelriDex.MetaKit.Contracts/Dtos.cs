using System.Collections.Generic;

namespace TelriDex.MetaKit.Contracts
{
    /// <summary>Yêu cầu lấy báo giá theo lô.</summary>
    public sealed class QuoteRequest
    {
        /// <summary>Loại yêu cầu.</summary>
        public string Type { get; set; } = "";

        /// <summary>
        /// Tập các mã cần lấy, mỗi phần tử gồm mã chứng khoán và điểm bắt đầu cần lấy mới.
        /// </summary>
        public Dictionary<string, Quote> SymbolStartQuotes { get; set; } = new Dictionary<string, Quote>();
    }

    /// <summary>Thông tin kết nối: định danh thiết bị và tài khoản.</summary>
    public sealed class ServerConnection
    {
        /// <summary>Định danh thiết bị.</summary>
        public string MACAddress { get; set; }

        /// <summary>Tài khoản đang đăng nhập.</summary>
        public string UserName { get; set; }
    }

    /// <summary>
    /// Khai báo một chỉ số tùy biến do người dùng định nghĩa từ một danh sách mã.
    /// </summary>
    [System.Serializable]
    public sealed class CustomIndex
    {
        /// <summary>Định danh duy nhất (GUID) của chỉ số.</summary>
        public string ID { get; set; } = System.Guid.NewGuid().ToString();

        /// <summary>Mã đại diện cho chỉ số.</summary>
        public string Symbol { get; set; } = "";

        /// <summary>Tên chỉ số.</summary>
        public string Name { get; set; } = "";

        /// <summary>Danh sách mã cấu thành chỉ số.</summary>
        public string[] SymbolsInIndex { get; set; } = new string[0];
    }
}
