namespace TelriDex.MetaKit.Core.Auth;

/// <summary>Gói thành viên từ GET me/membership (0 FREE, 1 BASIC, 2 PROFESSIONAL, 3 PREMIUM).</summary>
public sealed class UserMembership
{
    public int Level { get; set; }
    public DateTime? EndDate { get; set; }
}

public sealed class MembershipView
{
    public int Level { get; set; }
    public string LevelName { get; set; } = "";
    /// <summary>ISO 8601.</summary>
    public string? EndDate { get; set; }
    public int? DaysLeft { get; set; }
    public bool AiAllowed { get; set; }
    public bool CustomIndicesAllowed { get; set; }
}

public sealed class AuthStateView
{
    public bool LoggedIn { get; set; }
    public string? UserName { get; set; }
    public string? DisplayName { get; set; }
    public MembershipView? Membership { get; set; }
}

/// <summary>Lỗi đăng nhập có mã (auth.port, auth.timeout, auth.invalid…) để UI hiển thị.</summary>
public sealed class AuthException : Exception
{
    public AuthException(string code, string message) : base(message) => Code = code;

    public string Code { get; }
}
