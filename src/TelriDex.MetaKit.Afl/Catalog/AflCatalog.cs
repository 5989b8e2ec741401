using System.Text.Json;

namespace TelriDex.MetaKit.Afl.Catalog;

/// <summary>Tham số của một hàm AFL. Tên <c>...</c> nghĩa là nhận thêm số đối số tuỳ ý.</summary>
public sealed class AflParam
{
    public string Name { get; set; } = "";
    public string Type { get; set; } = "";
    public bool Optional { get; set; }
    public string? Default { get; set; }
    public string? Description { get; set; }
}

/// <summary>Hàm AFL dựng sẵn (hoặc của plugin TelriDex khi <see cref="Plugin"/>).</summary>
public sealed class AflFunction
{
    public string Name { get; set; } = "";
    public string Returns { get; set; } = "";
    public string Category { get; set; } = "";
    public string Summary { get; set; } = "";
    public string? Example { get; set; }
    public bool Plugin { get; set; }
    public List<AflParam> Params { get; set; } = [];

    /// <summary>
    /// For example, params x and y with y's Default "1" give "Name(x, y = 1)". An optional
    /// parameter with no default shows only its name.
    /// </summary>
    public string Signature =>
        $"{Name}({string.Join(", ", Params.Select(p => p.Default is null ? p.Name : p.Name + " = " + p.Default))})";

    /// <summary>
    /// "..." never counts toward MinArgs, while MaxArgs counts optional parameters too. So (a,
    /// optional b) gives MinArgs 1 and MaxArgs 2.
    /// </summary>
    public int MinArgs => Params.Count(p => !p.Optional && p.Name != "...");

    /// <summary>null khi hàm nhận số đối số tuỳ ý.</summary>
    public int? MaxArgs => Params.Any(p => p.Name == "...") ? null : Params.Count;
}

/// <summary>Biến dựng sẵn (Close, Buy, BarCount…) cùng các tên viết tắt (C, O…).</summary>
public sealed class AflVariable
{
    public string Name { get; set; } = "";
    public List<string> Aliases { get; set; } = [];
    public string Type { get; set; } = "";
    public string Summary { get; set; } = "";
}

public sealed class AflConstant
{
    public string Name { get; set; } = "";
}

/// <summary>Nội dung tệp dữ liệu <c>afl-catalog.json</c> đi kèm thư viện.</summary>
public sealed class AflCatalogFile
{
    public List<AflFunction> Functions { get; set; } = [];
    public List<AflVariable> Variables { get; set; } = [];
    public List<AflConstant> Constants { get; set; } = [];
    public List<string> Keywords { get; set; } = [];

    /// <summary>Tên trường hợp lệ của SetOption().</summary>
    public List<string> OptionFields { get; set; } = [];

    /// <summary>Trường GetFnData/GetFnDataForeign mà dữ liệu TelriDex cung cấp.</summary>
    public List<string> FnDataFields { get; set; } = [];
}

/// <summary>
/// Danh mục hàm/biến/hằng AFL: các hàm dựng sẵn của AmiBroker và hàm plugin TelriDex (FA_*),
/// tra cứu không phân biệt hoa thường.
/// </summary>
public sealed class AflCatalog
{
    /// <summary>Từ khoá của ngôn ngữ AFL (Lexer dùng để nhận diện từ khoá).</summary>
    public static readonly IReadOnlyList<string> BuiltinKeywords =
        ["if", "else", "for", "while", "do", "switch", "case", "default", "break", "continue", "return",
         "function", "procedure", "local", "global", "and", "or", "not"];

    private readonly Dictionary<string, AflFunction> _functions;
    private readonly Dictionary<string, AflVariable> _variables = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _constants;

    /// <summary>
    /// Reads and parses the embedded resource on every construction.
    /// </summary>
    public AflCatalog() : this(LoadEmbedded())
    {
    }

    public AflCatalog(AflCatalogFile file)
    {
        File = file;
        // ToDictionary throws if two functions have names that differ only in case.
        _functions = file.Functions.ToDictionary(f => f.Name, StringComparer.OrdinalIgnoreCase);
        // Each variable is reachable by its name and by every alias. When two entries share a name
        // or alias, the later one wins.
        foreach (var v in file.Variables)
            foreach (var name in v.Aliases.Prepend(v.Name))
                _variables[name] = v;
        // Duplicate constant names collapse silently, unlike function names.
        _constants = new HashSet<string>(file.Constants.Select(c => c.Name), StringComparer.OrdinalIgnoreCase);
    }

    public AflCatalogFile File { get; }

    public AflFunction? Function(string name) => _functions.GetValueOrDefault(name);

    /// <summary>Biến dựng sẵn theo tên hoặc tên viết tắt.</summary>
    public AflVariable? Variable(string name) => _variables.GetValueOrDefault(name);

    public bool IsConstant(string name) => _constants.Contains(name);

    private static AflCatalogFile LoadEmbedded()
    {
        // The resource name follows the assembly's default namespace plus the folder path. Moving
        // or renaming the JSON file makes the lookup return null, and this throws.
        using var stream = typeof(AflCatalog).Assembly.GetManifestResourceStream("TelriDex.MetaKit.Afl.Catalog.afl-catalog.json")
            ?? throw new InvalidOperationException("Thiếu tài nguyên afl-catalog.json.");
        // Web defaults read camelCase JSON property names and match them ignoring case.
        return JsonSerializer.Deserialize<AflCatalogFile>(stream, new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
    }
}
