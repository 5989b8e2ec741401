using TelriDex.MetaKit.Contracts;
using TelriDex.MetaKit.Contracts.Storage;

namespace TelriDex.MetaKit.Data.Api;

/// <summary>REST API dữ liệu TelriDex.</summary>
public interface IMarketDataClient
{
    Task<List<SymbolItem>?> GetSymbolsAsync(CancellationToken ct = default);
    Task<List<SymbolType>?> GetSymbolTypesAsync(CancellationToken ct = default);
    Task<List<SymbolInfo>?> GetSymbolInfoAsync(CancellationToken ct = default);

    /// <summary>Dữ liệu mới của từng mã trong loại, tính từ điểm bắt đầu trong <paramref name="request"/>.</summary>
    Task<Dictionary<string, List<Quote>>?> GetQuotesAsync(DataKind kind, QuoteRequest request, CancellationToken ct = default);

    /// <summary>Ngày điều chỉnh gần nhất của loại (ticks).</summary>
    Task<long?> GetLastAdjustedDateAsync(string type, CancellationToken ct = default);

    /// <summary>Toàn bộ dữ liệu đã điều chỉnh của các mã có điều chỉnh sau <paramref name="from"/> (ticks; null: mọi mã).</summary>
    Task<Dictionary<string, List<Quote>>?> GetAdjustedQuotesAsync(DataKind kind, string type, long? from, CancellationToken ct = default);

    /// <summary>Phiên realtime mà server ghi nhận cho tài khoản ("1 tài khoản = 1 máy").</summary>
    Task<ServerConnection?> GetConnectionAsync(CancellationToken ct = default);
}
