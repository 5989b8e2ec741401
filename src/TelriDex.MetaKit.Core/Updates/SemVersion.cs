using System.Globalization;

namespace TelriDex.MetaKit.Core.Updates;

/// <summary>Phiên bản "6.1.0", "6.1.0-beta.2" (+build bỏ qua). Bản pre-release đứng trước bản chính thức cùng số.</summary>
public sealed class SemVersion : IComparable<SemVersion>
{
    SemVersion(int[] numbers, string[] prerelease)
    {
        Numbers = numbers;
        Prerelease = prerelease;
    }

    int[] Numbers { get; }
    string[] Prerelease { get; }

    public static bool TryParse(string? text, out SemVersion? version)
    {
        version = null;
        var s = text?.Trim().TrimStart('v', 'V');
        if (string.IsNullOrEmpty(s)) return false;
        var plus = s.IndexOf('+');
        if (plus >= 0) s = s[..plus];
        var dash = s.IndexOf('-');
        var core = (dash >= 0 ? s[..dash] : s).Split('.');
        var pre = dash >= 0 ? s[(dash + 1)..].Split('.') : [];
        if (core.Length is < 1 or > 4 || pre.Any(p => p.Length == 0)) return false;

        var numbers = new int[4];
        for (var i = 0; i < core.Length; i++)
            if (!int.TryParse(core[i], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[i]))
                return false;
        version = new SemVersion(numbers, pre);
        return true;
    }

    public int CompareTo(SemVersion? other)
    {
        if (other is null) return 1;
        for (var i = 0; i < Numbers.Length; i++)
            if (Numbers[i] != other.Numbers[i])
                return Numbers[i].CompareTo(other.Numbers[i]);

        if (Prerelease.Length == 0 || other.Prerelease.Length == 0)
            return other.Prerelease.Length.CompareTo(Prerelease.Length);
        for (var i = 0; i < Math.Min(Prerelease.Length, other.Prerelease.Length); i++)
        {
            var a = Prerelease[i];
            var b = other.Prerelease[i];
            var c = int.TryParse(a, out var na) && int.TryParse(b, out var nb)
                ? na.CompareTo(nb)
                : string.CompareOrdinal(a, b);
            if (c != 0) return c;
        }
        return Prerelease.Length.CompareTo(other.Prerelease.Length);
    }

    public override string ToString() =>
        string.Join('.', Numbers[3] != 0 ? Numbers : Numbers[..3]) + (Prerelease.Length > 0 ? "-" + string.Join('.', Prerelease) : "");
}
