using System.Globalization;
using Microsoft.Extensions.Logging;
using TelriDex.MetaKit.App.Bridge;
using TelriDex.MetaKit.Contracts.Storage;
using TelriDex.MetaKit.Core.Common;
using TelriDex.MetaKit.Core.Integration;
using TelriDex.MetaKit.Core.Legacy;
using TelriDex.MetaKit.Core.Settings;
using TelriDex.MetaKit.Data.Indices;

namespace TelriDex.MetaKit.App.Services;

/// <summary>
/// Chuyển từ MetaKit 5: thư mục dữ liệu và lựa chọn cập nhật (user.config, registry) vào thiết lập MetaKit 6,
/// chỉ số tự tạo (userIndices.dat) vào danh sách chỉ số của MetaKit 6. Đã chuyển thì đánh dấu để UI không hỏi lại.
/// </summary>
public sealed class LegacyImport
{
    private readonly MetaKit5 _legacy;
    private readonly RegistryStore _registry;
    private readonly SettingsStore _settings;
    private readonly CustomIndexService _indices;
    private readonly string _marker;
    private readonly ILogger _log;

    public LegacyImport(MetaKit5 legacy, RegistryStore registry, SettingsStore settings, CustomIndexService indices,
        AppPaths paths, ILogger log)
    {
        _legacy = legacy;
        _registry = registry;
        _settings = settings;
        _indices = indices;
        _marker = Path.Combine(paths.Root, "legacy-imported");
        _log = log;
    }

    public bool Imported => File.Exists(_marker);

    public LegacyInfoView GetInfo() => _legacy.GetInfo(Imported);

    public LegacyImportResultDto Import()
    {
        var old = _legacy.ReadSettings();
        var legacyDir = _registry.GetDataDir() ?? (string.IsNullOrWhiteSpace(old?.DataDir) ? null : old!.DataDir!.Trim());
        if (old is null && legacyDir is null)
            return new LegacyImportResultDto { Message = "Không tìm thấy thiết lập của MetaKit 5." };

        var settings = _settings.Update(s =>
        {
            if (string.IsNullOrWhiteSpace(s.DataDir) && legacyDir is not null) s.DataDir = legacyDir;
            if (old?.UpdateTick is bool tick) s.UpdateTick = tick;
            if (old?.UpdateMinute is bool minute) s.UpdateMinute = minute;
            if (old?.UpdateMetaStock is bool metaStock) s.UpdateMetaStock = metaStock;
        });
        if (DateTime.TryParse(old?.LastCalculateUserIndexes, CultureInfo.InvariantCulture, DateTimeStyles.None, out var at))
            _settings.UpdateState(s => s.LastCalculatedIndicesAt ??= at.ToString("o", CultureInfo.InvariantCulture));

        var count = 0;
        var file = legacyDir is null ? null : DataPaths.Extra(legacyDir, DataPaths.UserIndicesLegacy);
        if (file is not null && File.Exists(file) && !string.IsNullOrWhiteSpace(settings.DataDir))
        {
            var fresh = !File.Exists(DataPaths.Extra(settings.DataDir, DataPaths.UserIndicesJson));
            _indices.Load(settings.DataDir);   // cùng thư mục và chưa có userIndices.json: Load đã tự chuyển
            var have = _indices.List().Select(i => i.Symbol).ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (fresh) count = have.Count;
            foreach (var index in LegacyFormats.ReadUserIndices(file))
            {
                if (have.Contains("^" + index.Symbol.TrimStart('^'))) continue;
                try
                {
                    _indices.Save(index, new HashSet<string>());
                    count++;
                }
                catch (CustomIndexValidationException ex) { _log.LogWarning("Bỏ qua chỉ số MetaKit 5 {Symbol}: {Message}", index.Symbol, ex.Message); }
            }
        }

        File.WriteAllText(_marker, DateTime.Now.ToString("o", CultureInfo.InvariantCulture));
        _log.LogInformation("Đã chuyển thiết lập MetaKit 5 (thư mục {Dir}, {Count} chỉ số)", settings.DataDir, count);
        return new LegacyImportResultDto
        {
            SettingsImported = true,
            IndicesImported = count,
            Message = count > 0
                ? $"Đã chuyển thiết lập và {count} chỉ số tự tạo từ MetaKit 5."
                : "Đã chuyển thiết lập từ MetaKit 5.",
        };
    }
}
