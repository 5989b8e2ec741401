/*
 * Runs a browser sign-in with PKCE against a loopback listener, exchanges the returned code for
 * tokens, and keeps one session (tokens, names, membership) in memory under a single lock. A login
 * flows through BuildAuthorizeUri, the listener wait and RequestTokenAsync into
 * CompleteLoginAsync, which persists the session, hands the access token to the registry store,
 * then fetches membership and profile. The session is DPAPI-encrypted to the auth file for the
 * current Windows user and reloaded by the constructor. Background refreshes compare the session
 * object by reference before writing, so a logout or new login in the meantime takes precedence.
 * Changed and Unauthorized tell the host about state changes and a rejected token.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TelriDex.MetaKit.Contracts.Licensing;
using TelriDex.MetaKit.Core.Common;
using TelriDex.MetaKit.Core.Http;
using TelriDex.MetaKit.Core.Integration;
using Microsoft.Extensions.Logging;

namespace TelriDex.MetaKit.Core.Auth;

/// <summary>
/// Authorization-code + PKCE flow using the browser and a loopback callback on the
/// quote-subscribe client's registered ports. Stored secrets are DPAPI-encrypted per Windows user.
/// </summary>
public sealed class AuthService
{
    /// <summary>
    /// Extra entropy given to DPAPI on both Protect and Unprotect; changing these bytes makes every
    /// existing auth file unreadable, which LoadStored treats as logged out.
    /// </summary>
    private static readonly byte[] FileEntropy = Encoding.ASCII.GetBytes("TelriDex.MetaKit.v6.auth-file");
    /// <summary>One lock for the session fields and the browser-login attempt.</summary>
    private readonly object _gate = new();

    /// <summary>Test seam; defaults to the production loopback ports.</summary>
    internal IReadOnlyList<int> LoopbackPorts { get; set; } = TelriDexEndpoints.LoopbackPorts;

    /// <summary>Time to wait for the user to finish the browser login before giving up.</summary>
    internal TimeSpan BrowserLoginTimeout { get; set; } = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Builds its own sockets handler: 15-second connect timeout, every decompression method, and
    /// pooled connections recycled after 5 minutes so new connections (and fresh DNS lookups) are
    /// made periodically.
    /// </summary>
    public AuthService(
        AppPaths paths,
        TelriDexEndpoints endpoints,
        RegistryStore registry,
        ILogger<AuthService> log)
        : this(paths, endpoints, registry, log, new SocketsHttpHandler
        {
            AutomaticDecompression = DecompressionMethods.All,
            ConnectTimeout = TimeSpan.FromSeconds(15),
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        })
    {
    }

    /// <summary>
    /// Accepts any handler so tests can fake HTTP. Loading the stored session here means
    /// construction reads the disk and calls DPAPI synchronously; a missing or unreadable file just
    /// leaves the service logged out.
    /// </summary>
    internal AuthService(
        AppPaths paths,
        TelriDexEndpoints endpoints,
        RegistryStore registry,
        ILogger<AuthService> log,
        HttpMessageHandler handler)
    {
        _paths = paths;
        _endpoints = endpoints;
        _registry = registry;
        _log = log;
        // The 30-second timeout covers each token, profile, membership and revocation request; the
        // browser wait is bounded separately by BrowserLoginTimeout.
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
        // LoadStored uses _paths and _log and also fills _membership, so it has to run after those
        // fields are assigned.
        _auth = LoadStored();
    }

    private readonly AppPaths _paths;
    private readonly TelriDexEndpoints _endpoints;
    private readonly RegistryStore _registry;
    private readonly HttpClient _http;
    private readonly ILogger<AuthService> _log;
    /// <summary>
    /// Current session; null means logged out. Only login, logout and the test seam replace the
    /// instance, while refreshes mutate it in place, which is why later code uses ReferenceEquals
    /// to detect a switch.
    /// </summary>
    private StoredAuth? _auth;
    /// <summary>
    /// Membership fetched in this process or restored from disk; GetState falls back to the
    /// session's LastMembership when this is null.
    /// </summary>
    private UserMembership? _membership;
    /// <summary>
    /// 0/1 flag flipped with Interlocked by ReportUnauthorized so Unauthorized fires once per
    /// token; CompleteLoginAsync and a successful RefreshAsync set it back to 0.
    /// </summary>
    private int _unauthorizedRaised;
    // The current loopback attempt + the exact URL it exposes, under the same gate as the session.
    private CancellationTokenSource? _browserLogin;
    /// <summary>
    /// Null until the listener is bound and the URI is built, so ReopenBrowserLogin returns false
    /// during that window and after the attempt ends.
    /// </summary>
    private Uri? _browserLoginUri;

    // Fires whenever the public login state changes: UserName/DisplayName/Membership or token removal.
    public event Action<AuthStateView>? Changed;
    // Fires once after an HTTP data call reports the current PAT was rejected.
    public event Action? Unauthorized;

    /// <summary>
    /// Goes through AccessToken, so each read takes the lock.
    /// </summary>
    public bool IsLoggedIn => AccessToken is not null;
    public string? AccessToken { get { lock (_gate) { return _auth?.AccessToken; } } }
    public string? UserName { get { lock (_gate) { return _auth?.UserName; } } }
    /// <summary>Real name from the account profile (falls back to the email username).</summary>
    public string? DisplayName { get { lock (_gate) { return _auth?.DisplayName; } } }
    public UserMembership? Membership { get { lock (_gate) { return _membership; } } }

    public AuthStateView GetState()
    {
        // One lock for the whole snapshot so all four fields come from the same session. Logged
        // out gives a null Membership; logged in with no membership known at all still yields a
        // default view because ToView accepts null.
        lock (_gate)
        return new AuthStateView
        {
            LoggedIn = _auth?.AccessToken is not null,
            UserName = _auth?.UserName,
            DisplayName = _auth?.DisplayName,
            Membership = _auth is null ? null : ToView(_membership ?? _auth.LastMembership),
        };
    }

    /// <summary>
    /// Turns a membership into the host-facing view, computing days left and feature flags from
    /// Level and EndDate against local time.
    /// </summary>
    public static MembershipView ToView(UserMembership m)
    {
        // Null becomes an empty membership, so callers may pass a missing value.
        m ??= new UserMembership();
        var now = DateTime.Now;
        // Rounded down: an end date 2.7 days ahead gives 2, one 3 hours past gives
        // Math.Floor(-0.125) = -1; no EndDate gives null.
        var days = m.EndDate is { } end ? (int?)Math.Floor((end - now).TotalDays) : null;
        // Requires an end date strictly in the future, so AiAllowed needs level 2 or higher plus
        // an unexpired date, while CustomIndicesAllowed depends on level alone and stays true
        // after expiry.
        bool active = m.EndDate is { } e && e > now;
        return new MembershipView
        {
            Level = m.Level,
            LevelName = LicensePolicy.LevelName(m.Level),
            EndDate = m.EndDate?.ToString("o"),
            DaysLeft = days,
            AiAllowed = m.Level >= 2 && active,
            CustomIndicesAllowed = m.Level >= 2,
        };
    }

    /// <summary>Loop-back + PKCE login. <paramref name="openBrowser"/> returns false if the browser cannot open.</summary>
    public async Task<AuthStateView> LoginWithBrowserAsync(
        Func<Uri, bool> openBrowser, bool forceLogin, CancellationToken ct = default)
    {
        // The attempt cancels when the host quits OR when the user hits "Huỷ" on an overlay.
        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Makes this attempt the active one and takes the previous one out under the lock; the
        // previous one is cancelled outside the lock so its cancellation callbacks and its own
        // finally block, which takes the same lock, do not run while it is held.
        CancellationTokenSource? superseded;
        lock (_gate)
        {
            superseded = _browserLogin;
            _browserLogin = attempt;
            _browserLoginUri = null;
        }
        TryCancel(superseded); // a prior attempt whose loopback redirect was lost

        // Covers the whole flow, so a user cancel during the wait, the token exchange or the
        // post-login fetches becomes auth.cancelled, and the finally block releases the active
        // slot.
        try
        {
        // The verifier lives only in this call; state is handed to the listener for the callback,
        // and the nonce is compared with the ID token later.
        var verifier = Pkce.NewVerifier();
        var state = Pkce.NewNonce();
        var nonce = Pkce.NewNonce();
        string redirectUri;
        AuthorizeCallback cb;

        // The listener binds one of LoopbackPorts and is disposed as soon as the callback arrives
        // or the wait fails, before the token exchange starts.
        using (var listener = LoopbackListener.Start(LoopbackPorts))
        {
            redirectUri = listener.RedirectUri;
            var authorizeUri = BuildAuthorizeUri(
                redirectUri, challenge: Pkce.Challenge(verifier), state, nonce, forceLogin);
            // Expose the URL for a reopen only while this attempt is still the process-wide active one,
            // and clear it at exit — otherwise a slow predecessor could overwrite it and a later
            // "Mở lại trang đăng nhập" call would open a stale, never-exchangeable URL.
            lock (_gate)
            {
                if (ReferenceEquals(_browserLogin, attempt))
                {
                    _browserLoginUri = authorizeUri;
                }
            }
            // On failure the listener is still disposed by the using block and the finally block
            // clears the exposed URI.
            if (!openBrowser(authorizeUri))
            {
                throw new AuthException("auth.browser", "Không mở được trình duyệt. Kiểm tra trình duyệt mặc định của Windows rồi thử lại.");
            }
            _log.LogInformation("Đang chờ đăng nhập trên trình duyệt (cổng {Port})", listener.Port);
            try
            {
                // Both the user's cancel and the time limit cancel this token; the filter below
                // treats a cancel where the attempt itself is untouched as the timer and reports
                // auth.timeout, while a real cancel passes on to the outer catch.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(attempt.Token);
                timeout.CancelAfter(BrowserLoginTimeout);
                cb = await listener.WaitAsync(state, timeout.Token);
            }
            catch (OperationCanceledException) when (!attempt.IsCancellationRequested)
            {
                throw new AuthException("auth.timeout", "Hết thời gian chờ đăng nhập trên trình duyệt. Bấm đăng nhập để thử lại.");
            }
        }

        // Provider errors arrive on the redirect: access_denied maps to auth.cancelled, anything
        // else to auth.server with the description when present.
        if (cb.Error is not null)
        {
            _log.LogInformation("Đăng nhập trình duyệt bị từ chối: {Error}", cb.Error);
            throw cb.Error == "access_denied"
                ? new AuthException("auth.cancelled", "Bạn đã huỷ đăng nhập trên trình duyệt.")
                : new AuthException("auth.server", "Máy chủ đăng nhập báo lỗi: " + (cb.ErrorDescription ?? cb.Error));
        }
        if (string.IsNullOrEmpty(cb.Code))
        {
            throw new AuthException("auth.server", "Không nhận được mã đăng nhập từ trình duyệt.");
        }

        // Sends the same redirect URI used to authorize and the verifier whose hash was the
        // challenge; a 400 or 401 from the token endpoint surfaces as auth.invalid with the
        // message passed here.
        var tokens = await RequestTokenAsync(
            new Dictionary<string, string>
            {
                ["grant_type"] = "authorization_code",
                ["code"] = cb.Code,
                ["redirect_uri"] = redirectUri,
                ["code_verifier"] = verifier,
                ["client_id"] = "YOUR_CLIENT_ID",
                ["client_secret"] = "YOUR_CLIENT_SECRET",
            },
            "Mã đăng nhập không hợp lệ hoặc đã hết hạn. Bấm đăng nhập để thử lại.",
            attempt.Token);

        // Validate the ID-token nonce when the provider returns an (optional) ID token.
        if (tokens.IdToken is not null)
        {
            // The nonce is enforced only when the ID token carries a nonce claim; a token without
            // one is accepted.
            var claim = ProfileNames.Claim(tokens.IdToken, "nonce");
            if (claim is not null && claim != nonce)
            {
                throw new AuthException("auth.state", "Kết quả đăng nhập không khớp phiên hiện tại. Bấm đăng nhập để thử lại.");
            }
        }

        // The user name comes from JWT claims; the display name is taken from the ID token first,
        // then from the access token.
        var userName = ProfileNames.UserNameFromJwt(tokens.IdToken, tokens.AccessToken);
        var stored = new StoredAuth
        {
            UserName = userName,
            ClientId = "YOUR_CLIENT_ID",
            LoginMethod = "browser",
            AccessToken = tokens.AccessToken,
            RefreshToken = tokens.RefreshToken,
            IssuedAtUtc = DateTime.UtcNow,
            ExpiresInSeconds = tokens.ExpiresIn,
            DisplayName = ProfileNames.FromJwt(tokens.IdToken, userName)
                ?? ProfileNames.FromJwt(tokens.AccessToken, userName),
        };
        // The attempt token flows into the membership and profile fetches, so a cancel there also
        // ends as auth.cancelled, though the session has been stored by then.
        return await CompleteLoginAsync(stored, attempt.Token);
        }
        catch (OperationCanceledException) when (attempt.IsCancellationRequested)
        {
            // Only cancellations of this attempt land here; other AuthExceptions and errors pass
            // through unchanged.
            throw new AuthException("auth.cancelled", "Đã huỷ đăng nhập.");
        }
        finally
        {
            lock (_gate)
            {
                // Cleans up only if no newer attempt has taken the slot, so a superseding login
                // keeps its token source and URI.
                if (ReferenceEquals(_browserLogin, attempt))
                {
                    _browserLogin = null;
                    _browserLoginUri = null;
                }
            }
        }
    }

    /// <summary>Re-expose this attempt's authorize URL for "Mở lại trang đăng nhập" on the overlay.</summary>
    public bool ReopenBrowserLogin(Func<Uri, bool> openBrowser)
    {
        Uri? uri;
        lock (_gate) { uri = _browserLoginUri; }
        // False when no attempt is exposing a URL or the opener fails; the URI is read under the
        // lock and opened outside it.
        return uri is not null && openBrowser(uri);
    }

    /// <summary>Stop the loopback wait and the token exchange; the login call returns auth.cancelled.
    /// Invoked when the user hits "Huỷ" on an overlay, or the host quits.</summary>
    public void CancelBrowserLogin()
    {
        CancellationTokenSource? attempt;
        // Cancels whichever attempt is active; does nothing when none is.
        lock (_gate) { attempt = _browserLogin; }
        TryCancel(attempt);
    }

    private static void TryCancel(CancellationTokenSource? cts)
    {
        // The attempt's source is disposed by the using in LoginWithBrowserAsync, which can race
        // with a cancel fetched just before; the ObjectDisposedException from that race is
        // ignored.
        try { cts?.Cancel(); } catch (ObjectDisposedException) { }
    }

    private Uri BuildAuthorizeUri(
        string redirectUri, string challenge, string state, string nonce, bool forceLogin)
    {
        // Authorization request with S256 PKCE, the state and nonce, and query response mode so
        // the code and state come back as query parameters on the loopback redirect.
        var query = new Dictionary<string, string>
        {
            ["client_id"] = "YOUR_CLIENT_ID",
            ["response_type"] = "code",
            ["response_mode"] = "query",
            ["scope"] = "openid profile email quote-subscribe offline_access accounts-read accounts-write orders-read orders-write user-data-read user-data-write",
            ["redirect_uri"] = redirectUri,
            ["state"] = state,
            ["nonce"] = nonce,
            ["code_challenge"] = challenge,
            ["code_challenge_method"] = "S256",
            ["ui_locales"] = "vi",
        };
        if (forceLogin)
        {
            // Asks the provider to re-authenticate even when the browser already holds a session.
            query["prompt"] = "login";
        }
        // Each key and value is percent-encoded, so the spaces in the scope list become %20.
        var q = string.Join("&", query.Select(kv =>
            Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value)));
        // An endpoint that already has a query string gets the parameters appended with & instead
        // of ?.
        var sep = _endpoints.AuthorizeEndpoint.Contains('?') ? "&" : "?";
        return new Uri(_endpoints.AuthorizeEndpoint + sep + q);
    }

    /// <summary>
    /// Posts a token grant and turns every failure into an AuthException with a code the UI can
    /// map: network, invalid, or server.
    /// </summary>
    private async Task<TokenResponse> RequestTokenAsync(
        IReadOnlyDictionary<string, string> form, string invalidMessage, CancellationToken ct)
    {
        HttpResponseMessage response;
        try
        {
            // A connection failure or HttpClient timeout (TaskCanceledException while the caller's
            // token is untouched) becomes auth.network; a real caller cancellation propagates as
            // OperationCanceledException.
            response = await _http.PostAsync(
                _endpoints.TokenEndpoint, new FormUrlEncodedContent(form), ct);
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
        {
            _log.LogWarning(ex, "Không kết nối được máy chủ đăng nhập");
            throw new AuthException("auth.network", "Không kết nối được máy chủ đăng nhập. Kiểm tra mạng rồi thử lại.");
        }
        using (response)
        {
            var body = await response.Content.ReadAsStringAsync(ct);
            if (!response.IsSuccessStatusCode)
            {
                _log.LogInformation("Lấy token thất bại ({Grant}): HTTP {Status}", form.GetValueOrDefault("grant_type"), (int)response.StatusCode);
                // 400 and 401 mean the grant was rejected and use the caller's message; any other
                // non-success becomes auth.server with the status code.
                if (response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized)
                {
                    throw new AuthException("auth.invalid", invalidMessage);
                }
                throw new AuthException("auth.server", $"Máy chủ đăng nhập báo lỗi ({(int)response.StatusCode}). Thử lại sau.");
            }
            TokenResponse? parsed;
            try
            {
                parsed = JsonSerializer.Deserialize<TokenResponse>(body, JsonDefaults.Pascal);
            }
            catch (JsonException)
            {
                parsed = null;
            }
            // Malformed JSON and a response without an access token both end here as auth.server.
            if (string.IsNullOrEmpty(parsed?.AccessToken))
            {
                throw new AuthException("auth.server", "Phản hồi đăng nhập không có token.");
            }
            return parsed;
        }
    }

    /// <summary>
    /// Installs the session and clears the unauthorized flag under the lock, persists it and
    /// updates the registry, then fetches membership and a forced profile so the 12-hour throttle
    /// cannot skip the new account.
    /// </summary>
    private async Task<AuthStateView> CompleteLoginAsync(StoredAuth stored, CancellationToken ct)
    {
        lock (_gate)
        {
            _auth = stored;
            _unauthorizedRaised = 0;
        }
        SaveStored(stored);
        _registry.SetProtectedToken(stored.AccessToken);
        await RefreshMembershipAsync(ct);
        await RefreshProfileAsync(ct, force: true);
        return GetState();
    }

    /// <summary>Swap a successful refresh_token grant for a new access token. True when a fresh token was installed.</summary>
    public async Task<bool> RefreshAsync(CancellationToken ct)
    {
        StoredAuth? current;
        lock (_gate) { current = _auth; }
        if (current?.RefreshToken is null) return false;
        var form = new Dictionary<string, string>
        {
            ["grant_type"] = "refresh_token",
            ["client_id"] = current.ClientId ?? "YOUR_LEGACY_CLIENT_ID",
            ["client_secret"] = "YOUR_CLIENT_SECRET",
            ["refresh_token"] = current.RefreshToken,
        };
        try
        {
            using var response = await _http.PostAsync(_endpoints.TokenEndpoint, new FormUrlEncodedContent(form), ct);
            if (!response.IsSuccessStatusCode) return false;
            var token = JsonSerializer.Deserialize<TokenResponse>(await response.Content.ReadAsStringAsync(ct), JsonDefaults.Pascal);
            if (string.IsNullOrEmpty(token?.AccessToken)) return false;
            current.AccessToken = token.AccessToken;
            // Providers may omit a new refresh token; the old one is kept then.
            current.RefreshToken = token.RefreshToken ?? current.RefreshToken;
            current.IssuedAtUtc = DateTime.UtcNow;
            current.ExpiresInSeconds = token.ExpiresIn;
            lock (_gate)
            {
                if (!ReferenceEquals(_auth, current)) return false; // logged out / switched meanwhile
                // Reset so a 401 on the new token can be reported again.
                _unauthorizedRaised = 0;
            }
            SaveStored(current);
            _registry.SetProtectedToken(current.AccessToken);
            return true;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Làm mới token thất bại");
            return false;
        }
    }

    /// <summary>Resolve the account's real name from the configured profile endpoint. Best-effort and bounded:
    /// at most once every 12 hours, or on a fresh login. When the name changes the Changed event
    /// re-renders the header greeting.</summary>
    public async Task<string?> RefreshProfileAsync(CancellationToken ct, bool force = false)
    {
        // Returns a display name on every path: the cached one when skipped or failing, otherwise
        // the freshest known.
        StoredAuth? current;
        lock (_gate) { current = _auth; }
        // No token or no configured profile path means no request, just the cached name.
        if (current?.AccessToken is null || string.IsNullOrWhiteSpace(_endpoints.ProfilePath))
        {
            return current?.DisplayName;
        }
        // Throttle: a check 11 hours ago skips the request, one 13 hours ago fetches again; force
        // bypasses this.
        if (!force && current.ProfileCheckedAtUtc is { } checkedAt
            && DateTime.UtcNow - checkedAt < TimeSpan.FromHours(12))
        {
            return current.DisplayName;
        }

        string? name = null;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(new Uri(_endpoints.RestApi), _endpoints.ProfilePath));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", current.AccessToken);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            using var response = await _http.SendAsync(request, ct);
            // Returns without stamping ProfileCheckedAtUtc, so the next call tries again instead
            // of waiting 12 hours.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                ReportUnauthorized();
                return current.DisplayName;
            }
            if (response.IsSuccessStatusCode)
            {
                // The user name is passed as a fallback; null means no recognizable name field.
                name = ProfileNames.FromJson(await response.Content.ReadAsStringAsync(ct), current.UserName);
                _log.LogInformation(name is not null ? "Đã lấy họ tên từ hồ sơ tài khoản" : "Hồ sơ tài khoản không có trường họ tên nhận diện được");
            }
            else _log.LogInformation("Không lấy được hồ sơ tài khoản: HTTP {Status}", (int)response.StatusCode);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // A connectivity error just leaves the login-derived name in place for this cycle.
            _log.LogInformation("Không lấy được hồ sơ tài khoản: {Message}", ex.Message);
            return current.DisplayName;
        }

        bool changed;
        lock (_gate)
        {
            if (!ReferenceEquals(_auth, current)) return _auth?.DisplayName; // logged out / switched meanwhile
            changed = name is not null && name != current.DisplayName;
            // A null name keeps the old one, but the check time is still stamped, so a failed or
            // nameless response waits out the 12-hour throttle.
            if (name is not null) current.DisplayName = name;
            current.ProfileCheckedAtUtc = DateTime.UtcNow;
        }
        SaveStored(current);
        if (changed)
        {
            // Fires only when a new non-null name differs from the previous one.
            Changed?.Invoke(GetState());
        }
        return current.DisplayName;
    }

    /// <summary>GET /me/membership using the stored access token; updates the cached membership.</summary>
    public async Task<UserMembership?> RefreshMembershipAsync(CancellationToken ct)
    {
        // The token is captured once; later changes to the session do not affect this request.
        var key = AccessToken;
        if (key is null) return null;
        UserMembership parsed;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(new Uri(_endpoints.RestApi), "me/membership"));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            using var response = await _http.SendAsync(request, ct);
            // A rejected token reports Unauthorized and leaves the cached membership as it was.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                ReportUnauthorized();
                return null;
            }
            if (!response.IsSuccessStatusCode)
            {
                // Other HTTP errors replace the membership with an empty default, so a 500 shows
                // the default level until a later successful fetch.
                _log.LogWarning("Lấy gói thành viên thất bại: HTTP {Status}", (int)response.StatusCode);
                parsed = new UserMembership();
            }
            else
            {
                var body = await response.Content.ReadAsStringAsync(ct);
                // A JSON null body also becomes an empty membership; malformed JSON throws and
                // falls to the catch below, which keeps the cached value.
                parsed = JsonSerializer.Deserialize<UserMembership>(body, JsonDefaults.Pascal) ?? new UserMembership();
            }
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _log.LogWarning(ex, "Không lấy được gói thành viên (mạng)");
            return Membership; // keep the last known membership on network failure
        }

        // Report whether the saved state was visibly different before recording the new value.
        bool viewChanged;
        StoredAuth? stored;
        lock (_gate)
        {
            // Only Level and EndDate change what ToView renders.
            viewChanged = _membership is null || _membership.Level != parsed.Level || _membership.EndDate != parsed.EndDate;
            _membership = parsed;
            stored = _auth;
            if (stored is not null) stored.LastMembership = parsed;
        }
        // Persisting happens outside the lock and only while a session exists.
        if (stored is not null) SaveStored(stored);
        if (viewChanged) Changed?.Invoke(GetState());
        return parsed;
    }

    /// <summary>
    /// Clears the session and membership first so readers see logged out immediately, then revokes
    /// in the background, deletes the file, clears the registry token and raises Changed.
    /// </summary>
    public void Logout()
    {
        StoredAuth? previous;
        lock (_gate)
        {
            previous = _auth;
            _auth = null;
            _membership = null;
        }
        var refreshToken = previous?.RefreshToken;
        if (refreshToken is not null)
        {
            var clientId = previous!.ClientId ?? "YOUR_LEGACY_CLIENT_ID";
            // Not awaited; the token and client id were copied before the session was cleared, and
            // RevokeAsync catches all its own errors.
            _ = Task.Run(() => RevokeAsync(refreshToken, clientId));
        }

        try
        {
            if (File.Exists(_paths.AuthFile)) File.Delete(_paths.AuthFile);
        }
        catch (Exception ex)
        {
            // A failed delete is only logged; the in-memory state and registry are still cleared.
            _log.LogWarning(ex, "Không xoá được file đăng nhập");
        }
        _registry.SetProtectedToken(null);
        Changed?.Invoke(GetState());
    }

    /// <summary>
    /// Uses its own 10-second timeout because no caller token exists; the response status is only
    /// logged.
    /// </summary>
    private async Task RevokeAsync(string refreshToken, string clientId)
    {
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            using var response = await _http.PostAsync(_endpoints.RevocationEndpoint, new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["token"] = refreshToken,
                ["token_type_hint"] = "refresh_token",
                ["client_id"] = clientId,
                ["client_secret"] = "YOUR_CLIENT_SECRET",
            }), timeout.Token);
            _log.LogInformation("Thu hồi refresh token: HTTP {Status}", (int)response.StatusCode);
        }
        catch (Exception ex)
        {
            // Revocation is best-effort: the local state has already been cleared.
            _log.LogInformation("Không thu hồi được refresh token: {Message}", ex.Message);
        }
    }

    /// <summary>Test seam: install a session without any network or disk work.</summary>
    internal void SetSessionForTests(string userName, string accessToken, UserMembership? membership, string? displayName = null, string? refreshToken = null)
    {
        // Touches neither the disk, the registry nor events; the expiry is fixed at 3600 seconds.
        lock (_gate)
        {
            _auth = new StoredAuth
            {
                UserName = userName,
                DisplayName = displayName,
                AccessToken = accessToken,
                RefreshToken = refreshToken,
                IssuedAtUtc = DateTime.UtcNow,
                ExpiresInSeconds = 3600,
                LastMembership = membership,
            };
            _membership = membership;
        }
    }

    /// <summary>Any HTTP data call that sees 401 with the current token may report it. The first
    /// report publishes one process-wide event; later reports are ignored
    /// until a next login stores a fresh token and resets the flag.</summary>
    public void ReportUnauthorized()
    {
        // Exchange returns the previous value, so only the call that flips 0 to 1 logs and raises
        // the event.
        if (Interlocked.Exchange(ref _unauthorizedRaised, 1) == 0)
        {
            _log.LogWarning("Token bị từ chối (401)");
            Unauthorized?.Invoke();
        }
    }

    /// <summary>
    /// Any failure, such as a corrupt file, one encrypted by another Windows user, or bad JSON, is
    /// logged and yields no session.
    /// </summary>
    private StoredAuth? LoadStored()
    {
        try
        {
            if (!File.Exists(_paths.AuthFile)) return null;
            var protectedBytes = File.ReadAllBytes(_paths.AuthFile);
            var json = ProtectedData.Unprotect(protectedBytes, FileEntropy, DataProtectionScope.CurrentUser);
            var stored = JsonSerializer.Deserialize<StoredAuth>(json, JsonDefaults.Web);
            _membership = stored?.LastMembership;
            // Files saved without a display name get one from the access token's claims.
            if (stored is not null) stored.DisplayName ??= ProfileNames.FromJwt(stored.AccessToken, stored.UserName);
            // A file without an access token counts as logged out.
            return string.IsNullOrEmpty(stored?.AccessToken) ? null : stored;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "File đăng nhập hỏng hoặc thuộc tài khoản Windows khác — cần đăng nhập lại");
            return null;
        }
    }

    /// <summary>
    /// Serializes with the web JSON options, encrypts for the current Windows user with FileEntropy
    /// and writes through AtomicFile; exceptions reach the caller.
    /// </summary>
    private void SaveStored(StoredAuth stored)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(stored, JsonDefaults.Web);
        var protectedBytes = ProtectedData.Protect(json, FileEntropy, DataProtectionScope.CurrentUser);
        AtomicFile.WriteAllBytes(_paths.AuthFile, protectedBytes);
    }

    /// <summary>
    /// Persisted session shape; mutable because refreshes update the live instance in place before
    /// it is saved again.
    /// </summary>
    private sealed class StoredAuth
    {
        public string? UserName { get; set; }
        public string? ClientId { get; set; }
        public string? LoginMethod { get; set; }
        public string? AccessToken { get; set; }
        public string? RefreshToken { get; set; }
        public DateTime IssuedAtUtc { get; set; }
        public int ExpiresInSeconds { get; set; }
        public UserMembership? LastMembership { get; set; }
        public string? DisplayName { get; set; }
        /// <summary>
        /// Drives the 12-hour profile throttle; null means never checked.
        /// </summary>
        public DateTime? ProfileCheckedAtUtc { get; set; }
    }

    /// <summary>
    /// Maps the token endpoint's snake_case fields through explicit names, independent of the
    /// serializer's naming options; ExpiresIn is 0 when absent.
    /// </summary>
    private sealed class TokenResponse
    {
        [System.Text.Json.Serialization.JsonPropertyName("access_token")]
        public string? AccessToken { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("refresh_token")]
        public string? RefreshToken { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("id_token")]
        public string? IdToken { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("expires_in")]
        public int ExpiresIn { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("token_type")]
        public string? TokenType { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("scope")]
        public string? Scope { get; set; }
    }
}
