/*
 * Test scaffolding for the data engine. StubServerFixture starts the stub server on a loopback
 * port chosen by the OS and gets a token through the server's authorize and token endpoints.
 * EngineHost wires a DataEngine to that server, with settings, storage and index services under
 * one temporary root. RecordingApi sits between the engine and the market-data client so tests can
 * see which quote requests were made, and ListNotifier keeps notifications in a list.
 * InitializeAsync must run before Endpoints or SignInAsync is used, because Origin stays empty
 * until the server has started.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Logging.Abstractions;
using TelriDex.MetaKit.Contracts;
using TelriDex.MetaKit.Contracts.Storage;
using TelriDex.MetaKit.Core.Auth;
using TelriDex.MetaKit.Core.Common;
using TelriDex.MetaKit.Core.Http;
using TelriDex.MetaKit.Core.Integration;
using TelriDex.MetaKit.Core.Settings;
using TelriDex.MetaKit.Data.Api;
using TelriDex.MetaKit.Data.Engine;
using TelriDex.MetaKit.Data.Indices;
using TelriDex.MetaKit.Data.Realtime;
using TelriDex.MetaKit.Data.Storage;
using TelriDex.Stubs.Server;

namespace TelriDex.MetaKit.Tests.Data;

/// <summary>The stub TelriDex server, in process on a free loopback port, and a token from its sign-in flow.</summary>
public class StubServerFixture : IAsyncLifetime
{
    /// <summary>
    /// Passed to the stub server as its --PushSeconds argument. BusyStubServerFixture overrides
    /// this half-second default to keep the realtime feed constant.
    /// </summary>
    protected virtual string PushSeconds => "0.5";

    private WebApplication? _app;
    /// <summary>
    /// Empty until InitializeAsync has run. Endpoints is rebuilt from this on every read, so
    /// endpoints taken before start would be built from an empty origin.
    /// </summary>
    public string Origin { get; private set; } = "";
    public TelriDexEndpoints Endpoints => TelriDexEndpoints.ForServer(Origin);

    public async Task InitializeAsync()
    {
        // Port 0 lets the OS pick a free port. The address actually bound is read back from Urls
        // once StartAsync has finished.
        _app = StubServer.Build(["--urls", "http://127.0.0.1:0", "--PushSeconds", PushSeconds]);
        await _app.StartAsync();
        Origin = _app.Urls.First();
    }

    /// <summary>Browser part of the PKCE sign-in: authorize → code → token.</summary>
    public async Task<string> SignInAsync(string account = Accounts.DemoAccount)
    {
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        // The PKCE verifier is 32 random bytes in Base64 with padding dropped and '+' and '/'
        // swapped for URL-safe characters. The 44 Base64 characters lose their single '=' and
        // leave 43.
        var verifier = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // The S256 challenge is the Base64Url SHA-256 of the verifier's ASCII bytes. The server
        // must match it against code_verifier at the token step.
        var challenge = Accounts.Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        // Redirects are not followed, so nothing is ever fetched from this address. It only has to
        // match between the authorize and token requests, and the code is read from the Location
        // header instead.
        const string back = "http://127.0.0.1:38511/";
        var authorize = await http.GetAsync($"{Endpoints.AuthorizeEndpoint}?response_type=code&client_id=x&state=s1&login_hint={account}"
                                            + $"&redirect_uri={Uri.EscapeDataString(back)}&code_challenge={challenge}&code_challenge_method=S256");
        Assert.Equal(HttpStatusCode.Redirect, authorize.StatusCode);
        // Takes the value of the first query parameter. With a query like "?code=abc&state=s1",
        // this gives "abc"; the leading '?' stays on the name and the value is not URL-decoded.
        var code = authorize.Headers.Location!.Query.Split('&')[0].Split('=')[1];
        var token = await http.PostAsync(Endpoints.TokenEndpoint, new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code", ["code"] = code, ["redirect_uri"] = back, ["code_verifier"] = verifier,
        }));
        using var json = JsonDocument.Parse(await token.Content.ReadAsStringAsync());
        // Only access_token is kept from the JSON token response. If that property is missing,
        // GetProperty throws.
        return json.RootElement.GetProperty("access_token").GetString()!;
    }

    /// <summary>
    /// Each call makes a new sign-in for the demo account and puts the token directly into a new
    /// AuthService rooted at dir, skipping that service's own login flow. The registry store starts
    /// with empty Values.
    /// </summary>
    public async Task<AuthService> LoggedInAuthAsync(string dir)
    {
        var auth = new AuthService(new AppPaths(dir), Endpoints, new RegistryStore { Values = new() }, NullLogger<AuthService>.Instance);
        auth.SetSessionForTests(Accounts.DemoAccount, await SignInAsync(), new UserMembership());
        return auth;
    }

    public async Task DisposeAsync()
    {
        // Null if InitializeAsync never ran or failed before Build returned.
        if (_app is not null) await _app.DisposeAsync();
    }
}

/// <summary>The stub server pushing realtime quotes every 5 ms: the write queue is never still.</summary>
public sealed class BusyStubServerFixture : StubServerFixture
{
    /// <summary>
    /// 5 ms instead of 0.5 s, so quotes keep arriving and the write queue nearly always has pending
    /// work.
    /// </summary>
    protected override string PushSeconds => "0.005";
}

/// <summary>The services the app joins around a DataEngine.</summary>
public sealed class EngineHost : IAsyncDisposable
{
    public required SettingsStore Settings { get; init; }
    public required DataEngine Engine { get; init; }
    public required SymbolCatalog Catalog { get; init; }
    public required RealtimeClient Realtime { get; init; }
    public required RecordingApi Api { get; init; }
    public required CustomIndexService Indices { get; init; }
    public required string DataDir { get; init; }

    /// <summary>
    /// Builds the object graph by hand: settings go under root/app and data under root/data. The
    /// same auth and endpoints serve both the market-data client and the realtime client. The
    /// engine is not started here; callers run Engine.StartAsync.
    /// </summary>
    public static EngineHost Create(string root, TelriDexEndpoints endpoints, AuthService auth, Action<AppSettings>? settings = null)
    {
        var settingsStore = new SettingsStore(new AppPaths(Path.Combine(root, "app")), NullLogger<SettingsStore>.Instance);
        var dataDir = Path.Combine(root, "data");
        // Settings are written before the engine is constructed, so the engine's first read
        // already has the data folder, tick updates and the industry type enabled. The caller's
        // action runs last and can override any of these.
        settingsStore.Update(s => { s.DataDir = dataDir; s.UpdateTick = true; s.SymbolTypes["industry"] = true; settings?.Invoke(s); });
        // The engine gets the recording wrapper rather than the client, so every quote request it
        // makes lands in Api.Requests.
        var api = new RecordingApi(new MarketDataClient(endpoints, auth));
        var realtime = new RealtimeClient(endpoints, auth, NullLogger<RealtimeClient>.Instance);
        var catalog = new SymbolCatalog(NullLogger<SymbolCatalog>.Instance);
        var ami = new AmiDataStore(NullLogger<AmiDataStore>.Instance);
        var metaStock = new MetaStockSink(NullLogger<MetaStockSink>.Instance);
        var indices = new CustomIndexService(ami, metaStock, NullLogger<CustomIndexService>.Instance);
        // ami and metaStock are the same instances given to the index service, so indexes
        // calculated through Indices go to the same stores the engine writes.
        var engine = new DataEngine(api, realtime, catalog, new SyncStateStore(NullLogger<SyncStateStore>.Instance), ami, metaStock,
            indices, settingsStore, auth,
            new RegistryStore { Values = new() }, new ListNotifier(), NullLogger<DataEngine>.Instance);
        return new EngineHost { Settings = settingsStore, Engine = engine, Catalog = catalog, Realtime = realtime, Api = api, Indices = indices, DataDir = dataDir };
    }

    /// <summary>Waits until the first sync has downloaded and written everything.</summary>
    public async Task WaitSyncedAsync()
    {
        // Idle for a whole second: the writers share one WritingSymbol field, so one idle look is not enough.
        int idle = 0;
        // idle goes up by one when every condition holds and drops to 0 otherwise; ten passing
        // polls in a row end the wait. Api.Requests.Count > 0 stops an engine that has not yet
        // begun downloading from counting as synced.
        await Until(() => (idle = Engine.GetStatus() is { Engine: "running", InitialSyncInProgress: false, Downloading: null, WritingSymbol: null, Waiting.Count: 0 } s
                          && s.Queue.All(q => q.Eod + q.Tick + q.Minute == 0) && Api.Requests.Count > 0 ? idle + 1 : 0) >= 10, "first sync");
    }

    /// <summary>
    /// Checks done every 100 ms and throws TimeoutException naming what once the given seconds have
    /// passed. done is tested before the deadline, so a condition that is already true returns at
    /// once.
    /// </summary>
    public static async Task Until(Func<bool> done, string what, int seconds = 60)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !done(); await Task.Delay(100))
            if (DateTime.UtcNow > end) throw new TimeoutException("Waiting for " + what);
    }

    /// <summary>
    /// Gives the .dat path under this host's data folder using DataPaths.DatFile, so tests can read
    /// the files directly.
    /// </summary>
    public string Dat(DataKind kind, string type, string symbol) => DataPaths.DatFile(DataDir, kind, type, symbol);

    /// <summary>
    /// Only the engine is disposed; the temporary root stays on disk.
    /// </summary>
    public async ValueTask DisposeAsync() => await Engine.DisposeAsync();
}

/// <summary>Passes every call to the HTTP client and records the quote requests.</summary>
public sealed class RecordingApi(IMarketDataClient inner) : IMarketDataClient
{
    /// <summary>
    /// Additions lock on the list itself so that concurrent calls cannot corrupt it.
    /// </summary>
    public List<(DataKind Kind, QuoteRequest Request)> Requests { get; } = [];
    public List<(DataKind Kind, string Type, long? From)> Adjusted { get; } = [];

    /// <summary>
    /// These calls pass straight through and are not recorded.
    /// </summary>
    public Task<List<SymbolItem>?> GetSymbolsAsync(CancellationToken ct = default) => inner.GetSymbolsAsync(ct);
    public Task<List<SymbolType>?> GetSymbolTypesAsync(CancellationToken ct = default) => inner.GetSymbolTypesAsync(ct);
    public Task<List<SymbolInfo>?> GetSymbolInfoAsync(CancellationToken ct = default) => inner.GetSymbolInfoAsync(ct);
    public Task<long?> GetLastAdjustedDateAsync(string type, CancellationToken ct = default) => inner.GetLastAdjustedDateAsync(type, ct);
    public Task<ServerConnection?> GetConnectionAsync(CancellationToken ct = default) => inner.GetConnectionAsync(ct);

    public Task<Dictionary<string, List<Quote>>?> GetQuotesAsync(DataKind kind, QuoteRequest request, CancellationToken ct = default)
    {
        // Recorded before the inner call, so a request that later fails or is cancelled still
        // appears in the list.
        lock (Requests) Requests.Add((kind, request));
        return inner.GetQuotesAsync(kind, request, ct);
    }

    public Task<Dictionary<string, List<Quote>>?> GetAdjustedQuotesAsync(DataKind kind, string type, long? from, CancellationToken ct = default)
    {
        lock (Adjusted) Adjusted.Add((kind, type, from));
        return inner.GetAdjustedQuotesAsync(kind, type, from, ct);
    }
}

/// <summary>
/// Keeps every payload in arrival order, with no locking.
/// </summary>
public sealed class ListNotifier : INotifier
{
    public List<NotifyPayload> Sent { get; } = [];
    public void Notify(NotifyPayload payload) => Sent.Add(payload);
}

static class DataTestKit
{
    /// <summary>
    /// Each call creates a new folder under the system temp path, named by a GUID. Nothing deletes
    /// it afterwards.
    /// </summary>
    public static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "metakit-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// A flat bar: open, high, low and close all equal close and volume is fixed at 100, so one
    /// number identifies the price.
    /// </summary>
    public static Quote Bar(int date, float close, int time = 0, float openInt = 0) =>
        new() { Date = date, Time = time, Open = close, High = close, Low = close, Close = close, Volume = 100, OpenInt = openInt };
}
