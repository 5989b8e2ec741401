/*
 * Plain data shapes exchanged across the app's bridge, split into result objects and the parameter
 * objects that requests carry. They are mutable property bags with defaults and hold no logic,
 * except that one result record converts itself into a view type. Non-nullable strings start as
 * empty strings rather than null, so a newly made instance never holds null in those properties.
 */
namespace TelriDex.MetaKit.App.Bridge;

public sealed record OperationResultDto(
    bool Ok,
    string Message,
    string? Path = null)
{
    /// <summary>
    /// The implicit conversion builds a new OperationResultView from Ok, Message and Path, so this
    /// record can be returned or passed wherever that view is expected without a cast; Path stays
    /// null when the record was created without one.
    /// </summary>
    public static implicit operator AmiBroker.OperationResultView(OperationResultDto d) => new() { Ok = d.Ok, Message = d.Message, Path = d.Path };
}

/// <summary>
/// Unset instances still carry usable values: Arch starts as "x64", Mode as "full", the other
/// strings as empty, and Legacy as a new LegacyInfoView; DataDir is the only property here that can
/// be null.
/// </summary>
public sealed class AppInfoDto
{
    public string Version { get; set; } = "";
    public string InformationalVersion { get; set; } = "";
    public string Arch { get; set; } = "x64";
    public string Mode { get; set; } = "full";
    public bool FirstRun { get; set; }
    public string? DataDir { get; set; }
    public string LogsDir { get; set; } = "";
    public bool Offline { get; set; }
    public TelriDex.MetaKit.Core.Legacy.LegacyInfoView Legacy { get; set; } = new();
}

public sealed class SettingsUpdateResultDto
{
    /// <summary>
    /// Settings starts as a new AppSettings, so a result made without setting it still holds a
    /// settings object instead of null.
    /// </summary>
    public TelriDex.MetaKit.Core.Settings.AppSettings Settings { get; set; } = new();
    public bool ReloadTriggered { get; set; }
    public string? Message { get; set; }
}

public sealed class DataDirCheckDto
{
    public bool Ok { get; set; }
    public string? Message { get; set; }
    public bool HasExistingData { get; set; }
    /// <summary>
    /// FreeSpaceGb is nullable, so "no figure" (null) stays distinct from a measured 0 GB.
    /// </summary>
    public double? FreeSpaceGb { get; set; }
}

public sealed class LegacyImportResultDto
{
    public string Message { get; set; } = "";
    public bool SettingsImported { get; set; }
    /// <summary>
    /// IndicesImported is a plain count that defaults to 0 when nothing was imported.
    /// </summary>
    public int IndicesImported { get; set; }
}
public sealed class FileFilterDto
{
    public string Name { get; set; } = "";
    public List<string> Extensions { get; set; } = new();
}

public sealed class DiagnosticFixDto
{
    public string Title { get; set; } = "";
    public string Replacement { get; set; } = "";
}
// ------------------------------------------------------------ Params (TS→C#)

public sealed class UrlParams { public string Url { get; set; } = ""; }
public sealed class PathParams { public string Path { get; set; } = ""; }

public sealed class SymbolTypeView
{
    public string Type { get; set; } = "";
    public string Name { get; set; } = "";
    public int Priority { get; set; }
    public bool HasEOD { get; set; }
    public bool HasIntraday { get; set; }
    public int SymbolCount { get; set; }
    public bool Enabled { get; set; }
    public bool DefaultEnabled { get; set; }
}

public sealed class InstallPluginParams
{
    public string Path { get; set; } = "";
    public string? Close { get; set; }
}

public sealed class PickFolderParams
{
    public string? Initial { get; set; }
    public string? Title { get; set; }
}

public sealed class PickFileParams
{
    public string? Title { get; set; }
    /// <summary>
    /// A null Filters list is allowed and differs from an empty list; nothing here requires any
    /// filter entries.
    /// </summary>
    public List<FileFilterDto>? Filters { get; set; }
}

public sealed class SaveFileParams
{
    public string DefaultName { get; set; } = "";
    public List<FileFilterDto>? Filters { get; set; }
    public string Content { get; set; } = "";
}

public sealed class ModeParams
{
    /// <summary>
    /// Defaults to "full", the same value AppInfoDto.Mode starts with.
    /// </summary>
    public string Mode { get; set; } = "full";
}

public sealed class BrowserLoginParams
{
    public bool ForceLogin { get; set; }
}

public sealed class SearchSymbolsParams
{
    public string Query { get; set; } = "";
    public string? Type { get; set; }
    /// <summary>
    /// Limit is nullable, so an omitted limit (null) stays distinct from an explicit 0.
    /// </summary>
    public int? Limit { get; set; }
}

public sealed class TypeParams { public string Type { get; set; } = ""; }

public sealed class OpenFolderParams
{
    public string? Type { get; set; }
    public string? Kind { get; set; }
}

public sealed class IdParams { public string Id { get; set; } = ""; }

public sealed class IndexCalcParams
{
    /// <summary>
    /// BaseValue falls back to 1000 when not set, while BaseDate is a plain int that falls back to
    /// 0.
    /// </summary>
    public double BaseValue { get; set; } = 1000;
    public int BaseDate { get; set; }
}

public sealed class SymbolParams { public string Symbol { get; set; } = ""; }

public sealed class FormulaParams
{
    public string Name { get; set; } = "";
    public string Code { get; set; } = "";
}

public sealed class WatchlistParams
{
    public string Name { get; set; } = "";
    public List<string> Symbols { get; set; } = new();
}

public sealed class LintParams
{
    public string Code { get; set; } = "";
    public string? Purpose { get; set; }
}

// ---------------------------------------------------------------- AI params

public sealed class CreateConversationParams
{
    public string? Title { get; set; }
    public string? StrategyId { get; set; }
}

public sealed class RenameParams
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
}

public sealed class PinParams
{
    public string Id { get; set; } = "";
    public bool Pinned { get; set; }
}

public sealed class SaveEditorParams
{
    public string ConversationId { get; set; } = "";
    public string Code { get; set; } = "";
}

public sealed class TurnParams
{
    public string TurnId { get; set; } = "";
}

public sealed class ApproveParams
{
    public string CallId { get; set; } = "";
    public bool Approve { get; set; }
    /// <summary>
    /// Always is a nullable bool, giving three states: true, false, or not supplied.
    /// </summary>
    public bool? Always { get; set; }
}

public sealed class RateParams
{
    public string MessageId { get; set; } = "";
    /// <summary>
    /// Rating is an unchecked int; no range is enforced on it here, and Comment may be null.
    /// </summary>
    public int Rating { get; set; }
    public string? Comment { get; set; }
}

public sealed class StrategyRenameParams
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
}

public sealed class RunsListParams
{
    public string? StrategyId { get; set; }
    public string? ConversationId { get; set; }
    /// <summary>
    /// All three filters are optional; a null value means that filter was not supplied.
    /// </summary>
    public int? Limit { get; set; }
}

public sealed class SymbolChartParams
{
    public string RunId { get; set; } = "";
    /// <summary>
    /// Both RunId and Symbol start empty, so a missing value arrives as an empty string rather than
    /// null.
    /// </summary>
    public string Symbol { get; set; } = "";
}
