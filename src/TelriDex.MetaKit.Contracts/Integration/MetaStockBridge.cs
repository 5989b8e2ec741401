using System.Collections.Generic;

namespace TelriDex.MetaKit.Contracts.Integration
{
    /// <summary>
    /// Hợp đồng giao thức giữa plugin và host <c>TelriDex.MetaKit.MetaStockBridge.exe</c>,
    /// nơi ghi dữ liệu MetaStock.
    /// </summary>
    public static class MetaStockBridge
    {
        /// <summary>Phiên bản giao thức.</summary>
        public const int ProtocolVersion = 1;

        /// <summary>Tên pipe gắn với SID của người dùng.</summary>
        public static string PipeName(string userSid)
        {
            // The user's SID is part of the name, so each Windows user gets a separate pipe. Both
            // plugin and host must build the name through this method for the ends to meet.
            return "TelriDex.MetaKit6.MetaStock." + userSid;
        }

        /// <summary>Tên file thực thi của host.</summary>
        public const string ExeName = "TelriDex.MetaKit.MetaStockBridge.exe";

        /// <summary>
        /// These strings travel over the pipe as they are. Changing any value requires updating the
        /// plugin and the host together.
        /// </summary>
        public const string OpHello = "hello";
        public const string OpSetBaseDirectory = "setBaseDirectory";
        public const string OpWriteEod = "writeEod";
        /// <summary>Cập nhật cây nến cuối cùng.</summary>
        public const string OpUpdateLastEod = "updateLastEod";
        public const string OpWriteIntraday = "writeIntraday";
        public const string OpAppendIntraday = "appendIntraday";
        public const string OpCalculateIndexes = "calculateIndexes";
        public const string OpShutdown = "shutdown";
    }

    /// <summary>Một lệnh gửi sang host.</summary>
    public sealed class MetaStockRequest
    {
        public long Id { get; set; }
        public string Op { get; set; } = "";
        public string BaseDirectory { get; set; }
        public SymbolItem Symbol { get; set; }
        /// <summary>Kiểu mã.</summary>
        public SymbolType SymbolType { get; set; }
        public List<Quote> Quotes { get; set; }
        public Quote Quote { get; set; }
        /// <summary>Ghi xong có sắp xếp lại file hay không.</summary>
        public bool Sort { get; set; }
        public float BaseValue { get; set; }
        public int BaseDate { get; set; }
        /// <summary>Chỉ số tùy biến cần tính lại.</summary>
        public List<CustomIndex> Indexes { get; set; }
    }

    /// <summary>Phản hồi từ host (xem <see cref="Ok"/>).</summary>
    public sealed class MetaStockResponse
    {
        public long Id { get; set; }
        public bool Ok { get; set; }
        /// <summary>Nội dung lỗi khi <see cref="Ok"/> là <c>false</c>.</summary>
        public string Error { get; set; }
        /// <summary>
        /// A response carries the constant compiled into the side that created it unless it is set
        /// explicitly, so each side can check the other's protocol version.
        /// </summary>
        public int ProtocolVersion { get; set; } = MetaStockBridge.ProtocolVersion;
    }
}
