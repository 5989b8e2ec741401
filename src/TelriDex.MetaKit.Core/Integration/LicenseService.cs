using System.Net.NetworkInformation;
using TelriDex.MetaKit.Contracts.Licensing;

namespace TelriDex.MetaKit.Core.Integration;

/// <summary>
/// Ghi license cho plugin: "{MAC};{gói};{yyyyMMdd|0}" (LegacyLicense.Format) mã hoá bằng khoá cặp với khoá giải mã
/// của plugin (tài nguyên <c>MetaKit.Keys.encryptKey.bin</c>) vào giá trị License. Thiếu khoá thì từ chối ghi.
/// </summary>
public sealed class LicenseService
{
    const string KeyResource = "MetaKit.Keys.encryptKey.bin";

    readonly RegistryStore _registry;

    public LicenseService(RegistryStore registry) => _registry = registry;

    public void Generate(int level, DateTime? endDate)
    {
        // The key is read first, so a missing resource fails before any registry write.
        var key = ReadKey();
        // Interfaces that are up sort first, and the sort keeps enumeration order among ties. Only
        // six-byte addresses qualify, written as uppercase hex pairs joined by ':'.
        var mac = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .OrderByDescending(n => n.OperationalStatus == OperationalStatus.Up)
            .Select(n => n.GetPhysicalAddress().GetAddressBytes())
            .Where(b => b.Length == 6)
            .Select(b => string.Join(":", b.Select(x => x.ToString("X2"))))
            .FirstOrDefault() ?? throw new InvalidOperationException("Không tìm thấy card mạng để gắn license.");
        _registry.SetLicense(LegacyLicense.Encrypt(key, LegacyLicense.Format(mac, level, endDate)));
    }

    /// <summary>
    /// Writing null deletes the License value rather than storing an empty one.
    /// </summary>
    public void Clear() => _registry.SetLicense(null);

    static byte[] ReadKey()
    {
        using var stream = typeof(LicenseService).Assembly.GetManifestResourceStream(KeyResource)
            ?? throw new InvalidOperationException("Thiếu tài nguyên " + KeyResource + " — không ghi được license.");
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return copy.ToArray();
    }
}
