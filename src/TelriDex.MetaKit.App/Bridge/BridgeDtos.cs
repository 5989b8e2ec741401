/*
 * Plain data classes that BridgeMethods builds or receives when talking to the web UI. Text
 * defaults to an empty string and lists to new lists, so a freshly built object has no null text
 * or list. Nullable members mark values a caller may leave out.
 */
using TelriDex.MetaKit.App.Services;

namespace TelriDex.MetaKit.App.Bridge;

// Kiểu trả về và tham số mà BridgeMethods dựng (bổ sung cho BridgeContracts.cs).

public sealed class PickedFileDto
{
    public string Path { get; set; } = "";
    public string Name { get; set; } = "";
    public string Content { get; set; } = "";
}

public sealed class GetBarsParams
{
    public string Symbol { get; set; } = "";
    public string Type { get; set; } = "";
    /// <summary>EOD | Tick | Minute</summary>
    public string? Kind { get; set; }
    /// <summary>
    /// From, To and Limit are null when not given, so zero stays a real value rather than meaning
    /// absent.
    /// </summary>
    public int? From { get; set; }
    public int? To { get; set; }
    public int? Limit { get; set; }
}

public sealed class WatchBarsParams
{
    /// <summary>
    /// Starts empty rather than null, so code reading it can iterate without a null check.
    /// </summary>
    public List<WatchedBars> Items { get; set; } = new();
}

public sealed class IndexSaveParams
{
    /// <summary>
    /// Nullable so a save can arrive without an id. Symbols can likewise be omitted, unlike the
    /// always-present list in CustomIndexDto.
    /// </summary>
    public string? Id { get; set; }
    public string Symbol { get; set; } = "";
    public string Name { get; set; } = "";
    public List<string>? Symbols { get; set; }
}

public sealed class CustomIndexDto
{
    public string Id { get; set; } = "";
    public string Symbol { get; set; } = "";
    public string Name { get; set; } = "";
    public List<string> Symbols { get; set; } = new();
}

public sealed class DiagnosticDto
{
    public int Line { get; set; }
    public int Column { get; set; }
    public int EndLine { get; set; }
    public int EndColumn { get; set; }
    public string Severity { get; set; } = "";
    public string Code { get; set; } = "";
    public string Message { get; set; } = "";
    /// <summary>
    /// Null when the diagnostic offers no fix.
    /// </summary>
    public DiagnosticFixDto? Fix { get; set; }
}

public sealed class AflParamDto
{
    public string Name { get; set; } = "";
    public string Type { get; set; } = "";
    public bool Optional { get; set; }
    /// <summary>
    /// Null when the parameter has no default, which is distinct from an empty default string.
    /// </summary>
    public string? Default { get; set; }
    public string? Description { get; set; }
}

public sealed class AflFunctionDto
{
    public string Name { get; set; } = "";
    public string Signature { get; set; } = "";
    public string Returns { get; set; } = "";
    public string Category { get; set; } = "";
    public string Summary { get; set; } = "";
    public string? Example { get; set; }
    /// <summary>
    /// Nullable bool, so false and not set stay distinct.
    /// </summary>
    public bool? Plugin { get; set; }
    public List<AflParamDto> Params { get; set; } = new();
}

public sealed class AflVariableDto
{
    public string Name { get; set; } = "";
    public List<string> Aliases { get; set; } = new();
    public string Type { get; set; } = "";
    public string Summary { get; set; } = "";
}

public sealed class AflCatalogDto
{
    public List<AflFunctionDto> Functions { get; set; } = new();
    public List<AflVariableDto> Variables { get; set; } = new();
    /// <summary>
    /// Constants and keywords are plain names with no details attached.
    /// </summary>
    public List<string> Constants { get; set; } = new();
    public List<string> Keywords { get; set; } = new();
}
