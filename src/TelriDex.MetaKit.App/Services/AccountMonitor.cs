using TelriDex.MetaKit.AmiBroker;
using TelriDex.MetaKit.Core.Auth;
using TelriDex.MetaKit.Core.Common;
using TelriDex.MetaKit.Core.Http;
using TelriDex.MetaKit.Core.Integration;
using TelriDex.MetaKit.Core.Legacy;
using Microsoft.Extensions.Logging;

namespace TelriDex.MetaKit.App.Services;

/// <summary>
/// Theo dõi phiên và tài khoản ở chế độ nền, kể cả khi cửa sổ UI đóng:
/// - Làm mới gói → ghi license cho plugin và nhắc sắp/đã hết hạn.
/// - Bị từ chối → thử làm mới token; nếu vẫn hỏng thì báo phiên hết hạn.
/// </summary>
public sealed class AccountMonitor : IDisposable
{
    private readonly AuthService _auth;
    private readonly LicenseService _license;
    private readonly RegistryStore _registry;
    private readonly MetaKit5 _legacy;
    private readonly AmiStatusCache _ami;
    private readonly INotifier _notifier;
    private readonly TelriDexEndpoints _endpoints;
    private readonly ILogger _log;
    private readonly CancellationTokenSource _cts = new();

    private (int level, DateTime? end)? _licensed;
    private DateTime _lastExpiryNotice = DateTime.MinValue;

    public AccountMonitor(AuthService auth, LicenseService license, RegistryStore registry, MetaKit5 legacy,
        AmiStatusCache ami, INotifier notifier, TelriDexEndpoints endpoints, ILogger log)
    {
        _auth = auth;
        _license = license;
        _registry = registry;
        _legacy = legacy;
        _ami = ami;
        _notifier = notifier;
        _endpoints = endpoints;
        _log = log;
        _auth.Unauthorized += OnUnauthorized;
    }

    /// <summary>Phiên bị đóng theo cách không mong muốn — yêu cầu đăng nhập lại.</summary>
    public event Action? SessionExpired;

    public void Start()
    {
        var ct = _cts.Token;
        _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                try { await RefreshAsync(ct).ConfigureAwait(false); }
                catch (Exception ex) when (!ct.IsCancellationRequested) { _log.LogDebug(ex, "Làm mới tài khoản lỗi"); }
                try { await Task.Delay(TimeSpan.FromSeconds(60), ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }, ct);
    }

    /// <summary>Làm mới một vòng.</summary>
    public async Task RefreshAsync(CancellationToken ct = default)
    {
        if (!_auth.IsLoggedIn) return;

        // Gói & hạn dùng
        var plan = await _auth.RefreshMembershipAsync(ct).ConfigureAwait(false) ?? _auth.Membership;
        if (plan is not null)
        {
            ApplyLicense(plan);
            CheckExpiry(plan);
        }

        await _auth.RefreshProfileAsync(ct).ConfigureAwait(false);

        // Để tool cũ cắm token hiện tại (nếu đang không dùng, tránh ghi đè phiên của nó)
        await MirrorLegacyTokenAsync().ConfigureAwait(false);
    }

    private void ApplyLicense(UserMembership m)
    {
        var key = (m.Level, m.EndDate);
        if (_licensed == key) return;
        try
        {
            _license.Generate(m.Level, m.EndDate);
            _licensed = key;
            _log.LogInformation("Đã cập nhật license plugin: gói {Level}, hạn {End}", m.Level, m.EndDate);
        }
        catch (Exception ex) { _log.LogWarning(ex, "Không ghi được license plugin"); }
    }

    private void CheckExpiry(UserMembership m)
    {
        var view = AuthService.ToView(m);
        if (m.Level < 1 || view.DaysLeft is not { } days) return;
        if (days > 15) return;
        if (DateTime.Now - _lastExpiryNotice < TimeSpan.FromHours(20)) return;   // tối đa ~1 lần/ngày

        _lastExpiryNotice = DateTime.Now;
        var act = new NotifyAction { Label = "Gia hạn", Url = _endpoints.PurchaseUrl };
        if (days < 0)
            _notifier.Warning("Tài khoản đã hết hạn", $"Gói {view.LevelName} đã hết hạn. Gia hạn để tiếp tục nhận đầy đủ dữ liệu và Quant AI.", act);
        else
            _notifier.Info("Tài khoản sắp hết hạn", $"Gói {view.LevelName} còn {days} ngày sử dụng.", act);
    }

    private async Task MirrorLegacyTokenAsync()
    {
        try
        {
            var ami = _ami.Last ?? await _ami.GetAsync().ConfigureAwait(false);
            if (!ami.Installs.Any(i => i.PluginStatus == "outdated")) return;
            if (_legacy.IsRunning()) return;   // tool cũ đang chạy — không chạm vào registry
            var t = _auth.AccessToken;
            if (t is not null && _registry.GetLegacyToken() != t) _registry.SetLegacyToken(t);
        }
        catch (Exception ex) { _log.LogDebug(ex, "Không sao chép được token cho plugin cũ"); }
    }

    private void OnUnauthorized()
    {
        _ = Task.Run(async () =>
        {
            try
            {
                if (await _auth.RefreshAsync(CancellationToken.None).ConfigureAwait(false))
                {
                    _log.LogInformation("Đã làm mới token sau khi bị từ chối");
                    return;
                }
            }
            catch (Exception ex) { _log.LogWarning(ex, "Làm mới token thất bại"); }

            SessionExpired?.Invoke();
        });
    }

    /// <summary>Đăng xuất: xoá license plugin.</summary>
    public void ClearLicense()
    {
        _licensed = null;
        try { _license.Clear(); } catch (Exception ex) { _log.LogDebug(ex, "Không xoá được license"); }
    }

    public void Dispose()
    {
        _auth.Unauthorized -= OnUnauthorized;
        _cts.Cancel();
        _cts.Dispose();
    }
}
