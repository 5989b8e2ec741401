using TelriDex.MetaKit.Contracts.Integration;

namespace TelriDex.MetaKit.App.Views;

/// <summary>Yêu cầu UI mở một trang (sự kiện <c>app.navigate</c>): <c>studio</c> | <c>data</c>, kèm mã nếu có.</summary>
public sealed record NavigateRequest(string View, string? Symbol = null, string? Action = null);

/// <summary>Trang của UI mà khay hệ thống và lệnh pipe (<see cref="AppPipe"/>) mở.</summary>
public static class ViewRoutes
{
    public const string Studio = "studio";
    public const string Data = "data";

    /// <summary>null: chỉ đưa cửa sổ lên (activate, hoặc lệnh không biết).</summary>
    public static NavigateRequest? FromPipe(AppPipeMessage message) => message.Command switch
    {
        AppPipe.OpenAiStudio => new NavigateRequest(Studio),
        AppPipe.AskAboutSymbol => new NavigateRequest(Studio, message.Symbol, AppPipe.AskAboutSymbol),
        AppPipe.OpenDataCenter => new NavigateRequest(Data),
        AppPipe.OpenSymbolChart => new NavigateRequest(Data, message.Symbol, AppPipe.OpenSymbolChart),
        _ => null,
    };
}
