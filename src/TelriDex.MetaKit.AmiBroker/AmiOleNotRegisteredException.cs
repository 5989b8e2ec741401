/*
 * Exception carrying one fixed message: AmiBroker's OLE server (Broker.Application) is not
 * registered, so MetaKit cannot control it; the text says how to register it.
 */
namespace TelriDex.MetaKit.AmiBroker;

public sealed class AmiOleNotRegisteredException : InvalidOperationException
{
    public const string Text = "AmiBroker chưa đăng ký máy chủ OLE (Broker.Application) nên MetaKit không điều khiển được. Bấm \"Đăng ký OLE\" trong Thiết lập → AmiBroker (cần quyền quản trị), hoặc chạy lại bộ cài AmiBroker với tuỳ chọn Full Installation.";

    public AmiOleNotRegisteredException() : base(Text)
    {
    }
}
