using System.Text.Json;

namespace TelriDex.MetaKit.Core.Common;

/// <summary>
/// These are shared instances. System.Text.Json makes options read-only after first use, so never
/// mutate them.
/// </summary>
public static class JsonDefaults
{
    /// <summary>camelCase: bridge với UI và các tệp JSON riêng của app.</summary>
    public static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    public static readonly JsonSerializerOptions WebIndented = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>Tên thuộc tính giữ nguyên (PascalCase): API TelriDex, tệp dữ liệu dùng chung với plugin, cầu nối MetaStock.</summary>
    public static readonly JsonSerializerOptions Pascal = new() { PropertyNameCaseInsensitive = true };
}
