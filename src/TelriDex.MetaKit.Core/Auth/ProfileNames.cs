using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace TelriDex.MetaKit.Core.Auth;

/// <summary>
/// Lấy tên hiển thị người dùng trên app desktop từ payload JWT hoặc JSON profile.
///
/// Nguồn tên theo thứ tự ưu tiên:
/// 1. key họ tên đầy đủ trên object: `fullName`, `display_name`, `ho_ten`…
/// 2. ghép họ + tên đệm + tên trên CÙNG object (`lastName`/`ho`, `middleName`/`ten_dem`, `firstName`/`ten`…).
/// 3. đệ quy vào các object con theo danh sách key cố định (`data`, `user`, `profile`…), tối đa 2 tầng.
/// Không có tên → null, caller chào chung (KHÔNG dùng `email`, KHÔNG `sub` UUID).
/// </summary>
public static class ProfileNames
{
    /// <summary>
    /// Order matters: the first key whose value passes Clean wins, so explicit full-name keys come
    /// before the generic "name".
    /// </summary>
    static readonly string[] FullNameKeys =
        ["fullName", "full_name", "fullname", "displayName", "display_name", "hoTen", "ho_ten", "hoVaTen",
            "name", "nickName", "nickname"];

    static readonly string[] FamilyKeys = ["lastName", "last_name", "familyName", "family_name", "surname", "ho"];
    static readonly string[] MiddleKeys = ["middleName", "middle_name", "tenDem", "ten_dem"];
    static readonly string[] GivenKeys = ["firstName", "first_name", "givenName", "given_name", "ten"];
    static readonly string[] NestedKeys = ["data", "result", "user", "profile", "account", "info", "userInfo"];

    static readonly Regex Spaces = new(@"\s+", RegexOptions.CultureInvariant);

    /// <summary>Không throw lên caller. Trả null → caller dùng chào chung.</summary>
    public static string? FromJwt(string accessToken, string? userName = null)
    {
        var payload = Payload(accessToken);
        if (payload == null)
            return null;

        return FromJson(payload, userName);
    }

    /// <summary>
    /// Đọc một claim chuỗi từ payload JWT (không kiểm chữ ký).
    /// Trả null khi token hoặc JSON không hợp lệ.
    /// </summary>
    public static string? Claim(string jwt, string name)
    {
        var payload = Payload(jwt);
        if (payload == null)
            return null;

        try
        {
            if (JsonNode.Parse(payload) is JsonObject o)
                return Get(o, name);
        }
        catch (JsonException) { }

        return null;
    }

    /// <summary>Claim dùng khi không tách được tên — email/UPN Keycloak, không stash làm tên MetaKit.</summary>
    public static string? UserNameFromJwt(params string?[] tokens)
    {
        // Claim order outranks token order, so an email in any token beats a name in the first
        // token.
        foreach (var key in new[] { "email", "name", "preferred_username", "sub" })
        {
            foreach (var token in tokens)
            {
                // A null or empty token has no payload and is simply skipped.
                var value = Claim(token!, key);
                if (value == null || string.IsNullOrWhiteSpace(value))
                    continue;

                return value.Trim();
            }
        }

        return null;
    }

    static string? Payload(string jwt)
    {
        if (string.IsNullOrEmpty(jwt))
            return null;

        // Only the second segment is decoded, and the signature is not checked.
        var parts = jwt.Split('.');
        if (parts.Length < 2)
            return null;

        try
        {
            var b64 = parts[1].Replace('-', '+').Replace('_', '/');
            // Restores the padding that base64url drops. A 22-character segment gets two '=', and
            // a length that is a multiple of 4 gets none.
            b64 = b64.PadRight(b64.Length + ((4 - b64.Length % 4) % 4), '=');
            return Encoding.UTF8.GetString(Convert.FromBase64String(b64));
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>Parse JSON user object; null nếu không có tên thật.</summary>
    public static string? FromJson(string json, string? userName = null)
    {
        JsonNode? node;
        try
        {
            node = JsonNode.Parse(json);
        }
        catch (JsonException)
        {
            return null;
        }

        if (node is not JsonObject obj)
            return null;

        return Find(obj, userName, depth: 0);
    }

    /// <summary>
    /// Search order: full-name keys, then composed parts, then nested objects in NestedKeys order,
    /// depth first. The first hit is returned.
    /// </summary>
    static string? Find(JsonObject obj, string? userName, int depth)
    {
        // Ưu tiên 1: một key fullName-type trên cùng object.
        foreach (var key in FullNameKeys)
        {
            var clean = Clean(Get(obj, key), userName);
            if (clean != null)
                return clean;
        }

        // Ưu tiên 2: họ + tên đệm + tên trên CÙNG object (không dùng email).
        var familyPart = FamilyKeys.Select(k => Get(obj, k)).FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));
        var middlePart = MiddleKeys.Select(k => Get(obj, k)).FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));
        var givenPart = GivenKeys.Select(k => Get(obj, k)).FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));
        // A middle part alone never makes a name, it only joins a family or given part. For
        // example, ho "Nguyen", ten_dem "Van", ten "An" give "Nguyen Van An".
        if (givenPart != null || familyPart != null)
        {
            var combined = Clean(string.Join(' ', new[] { familyPart, middlePart, givenPart }
                .Where(s => !string.IsNullOrWhiteSpace(s))), userName);
            if (combined != null)
                return combined;
        }

        // Fallback: đệ quy nested CHỈ từ whitelist key cha.
        // Không duyệt mù mọi entry.
        if (depth < 2)
        {
            foreach (var key in NestedKeys)
            {
                if (GetNode(obj, key) is not JsonObject nested)
                    continue;

                var r = Find(nested, userName, depth + 1);
                if (r != null)
                    return r;
            }
        }

        return null;
    }

    static JsonNode? GetNode(JsonObject obj, string key)
    {
        // Keys match ignoring case. If keys differ only by case, the first in document order wins.
        foreach (var (k, v) in obj)
        {
            if (string.Equals(k, key, StringComparison.OrdinalIgnoreCase))
                return v;
        }

        return null;
    }

    static string? Get(JsonObject obj, string key)
    {
        // Only JSON strings count. A number or object under a name key gives null.
        if (GetNode(obj, key) is JsonValue v && v.TryGetValue<string>(out var s))
            return s;

        return null;
    }

    internal static string? Clean(string? value, string? userName)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        // Collapses whitespace runs, so "  An \t Nguyen " becomes "An Nguyen".
        var t = Spaces.Replace(value.Trim(), " ");

        // Rejects anything holding '@', a single character, or more than 80 characters.
        if (t.Contains('@') || t.Length > 80 || t.Length < 2)
            return null;

        // A value equal to the login, or to its part before '@', is the account name, not a
        // person's name.
        if (!string.IsNullOrEmpty(userName) &&
            (string.Equals(t, userName, StringComparison.OrdinalIgnoreCase) ||
             string.Equals(t, userName.Split('@')[0], StringComparison.OrdinalIgnoreCase)))
            return null;

        return t;
    }
}
