/*
 * Runs a background poller that fetches realtime quotes for recently subscribed symbols and serves
 * the latest values from an in-memory snapshot. Callers on any thread use Subscribe to record a
 * symbol with a timestamp, which starts the worker on first use, and then read prices with Get.
 * Each worker cycle prunes expired symbols, rereads the bearer token when due, requests the
 * symbols in sorted chunks, and publishes a new dictionary that keeps old prices for chunks whose
 * request failed. State and LastSuccessUtc report the last poll.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using TelriDex.MetaKit.AmiPlugin.Diagnostics;
using TelriDex.MetaKit.Contracts;
using Newtonsoft.Json;

namespace TelriDex.MetaKit.AmiPlugin.Realtime
{
    /// <summary>
    /// Service singleton poll API RealtimeInfo cho watchlist MetaStock.
    /// Worker thread gọi /Data/RealtimeInfo?symbols= theo chunk 100 mã mỗi ~3 giây,
    /// cache svr bid/ask/last/vol vào dict (thread-safe qua
    /// snapshot-then-assign + volatile ref).
    ///
    /// API trả JSON array (KHÔNG phải JSON.NET $values object) nên parse bằng
    /// JsonConvert.DeserializeObject bình thường.
    /// </summary>
    internal sealed class RealtimeService : IDisposable
    {
        private const string RequestPath = "Data/RealtimeInfo?symbols=";
        private const int ChunkSize = 100;
        private const int MaxSubscriptions = 1000;

        public static readonly Uri ProductionBaseAddress = new Uri("https://ais.quotes.example/");

        /// <summary>Biến môi trường thay địa chỉ production bằng máy chủ cùng đường dẫn (như TelriDexEndpoints của app).</summary>
        internal const string BaseAddressVariable = "METAKIT_SERVER";

        private static readonly object DefaultSync = new object();
        private static RealtimeService _default;

        /// <summary>
        /// Plain array parsing: type names and $-metadata are ignored, unknown members are skipped,
        /// and nesting is limited to 32 levels.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.None,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
            DateTimeZoneHandling = DateTimeZoneHandling.RoundtripKind,
            MaxDepth = 32,
        };

        private readonly Uri _baseAddress;
        private readonly Func<string> _tokenSource;
        private readonly TimeSpan _interval;

        /// <summary>
        /// Outside back-off and 401 retries, the token is reread once this much time has passed
        /// since the last read.
        /// </summary>
        private readonly TimeSpan _tokenRefresh = TimeSpan.FromMinutes(5);
        private readonly TimeSpan _subscriptionTtl = TimeSpan.FromMinutes(15);
        private readonly TimeSpan _authBackoff = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Maps each upper-cased symbol to the UtcNow ticks of its latest Subscribe call; callers
        /// write it and the worker prunes it.
        /// </summary>
        private readonly ConcurrentDictionary<string, long> _subscriptions =
            new ConcurrentDictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        private readonly AutoResetEvent _wake = new AutoResetEvent(false);
        private readonly object _startSync = new object();

        public DateTime LastSuccessUtc { get; private set; } = DateTime.MinValue;

        private volatile bool _stopping;
        /// <summary>
        /// The worker replaces this as a whole after each poll and never changes a published
        /// dictionary, so Get reads one consistent dictionary without a lock.
        /// </summary>
        private volatile Dictionary<string, RealtimeInfo> _snapshot =
            new Dictionary<string, RealtimeInfo>(StringComparer.OrdinalIgnoreCase);

        private Thread _thread;
        private HttpClient _client;
        private string _token;
        private DateTime _tokenReadUtc = DateTime.MinValue;
        private DateTime _authBackoffUntilUtc = DateTime.MinValue;

        internal RealtimeService(Uri baseAddress, Func<string> tokenSource, TimeSpan interval)
        {
            _baseAddress = baseAddress;
            _tokenSource = tokenSource;
            _interval = interval;
        }

        private enum FetchOutcome
        {
            Ok = 0,
            Unauthorized = 1,
            Failed = 2,
        }

        public static RealtimeService Default
        {
            get
            {
                // The fast path reads without the lock; the lock plus a second null check lets
                // only one instance be created when several threads race.
                RealtimeService service = _default;
                if (service != null)
                {
                    return service;
                }
                lock (DefaultSync)
                {
                    if (_default == null)
                    {
                        // The worker thread does not start here; it starts on the first Subscribe.
                        _default = new RealtimeService(
                            BaseAddress(),
                            AccessTokenProvider.Read,
                            interval: TimeSpan.FromSeconds(3));
                    }
                    return _default;
                }
            }
        }

        private static Uri BaseAddress()
        {
            string configured = Environment.GetEnvironmentVariable(BaseAddressVariable);
            // The trailing slash is forced so relative paths append: a value ending in /api
            // becomes .../api/, and requests land under /api/Data/... rather than replacing the
            // api segment.
            return string.IsNullOrWhiteSpace(configured) ? ProductionBaseAddress : new Uri(configured.Trim().TrimEnd('/') + "/");
        }

        public static void ShutdownDefault()
        {
            RealtimeService service;
            lock (DefaultSync)
            {
                service = _default;
                _default = null;
            }
            service?.Dispose();
        }

        /// <summary>
        /// Instance đang chạy của worker (nếu có) — KHÔNG tạo mới.
        /// </summary>
        public static RealtimeService Current
        {
            get { return _default; }
        }

        /// <summary>
        /// The worker writes this after each poll or loop error: Idle when there are no symbols, Ok
        /// if any chunk succeeded, otherwise Unauthorized or Error.
        /// </summary>
        public RealtimeState State { get; private set; }

        /// <summary>Số mã đang đăng ký, dùng cho diagnostics.</summary>
        public int SubscriptionCount
        {
            get { return _subscriptions.Count; }
        }

        /// <summary>
        /// Đăng ký mã: worker sẽ poll mã này trong window TTL 15 phút.
        /// Thread-safe, có thể gọi từ thread bất kỳ.
        /// </summary>
        public void Subscribe(string symbol)
        {
            if (string.IsNullOrWhiteSpace(symbol) || _stopping)
            {
                return;
            }
            // Keys are trimmed and upper-cased, so " abc " and "ABC" share one entry, and each
            // call refreshes its timestamp.
            string key = symbol.Trim().ToUpperInvariant();
            long now = DateTime.UtcNow.Ticks;

            bool added = false;
            _subscriptions.AddOrUpdate(
                key,
                _ => { added = true; return now; },
                (_, __) => now);

            EnsureStarted();
            if (added)
            {
                // Mã mới → đánh thức worker, không đợi hết interval.
                _wake.Set();
            }
        }

        /// <summary>
        /// Trả realtime data cache cuối cùng cho mã (null nếu chưa có).
        /// Thread-safe: snapshot read volatile (Dictionary reference assign).
        /// </summary>
        public RealtimeInfo Get(string symbol)
        {
            if (string.IsNullOrEmpty(symbol))
            {
                return null;
            }
            RealtimeInfo info;
            // Only trimmed here; the snapshot's case-insensitive comparer lets "abc" find an entry
            // stored as "ABC". Returns null until a poll has returned data for the symbol.
            return _snapshot.TryGetValue(symbol.Trim(), out info) ? info : null;
        }

        private void EnsureStarted()
        {
            // The unlocked check skips the lock once the thread exists; the locked recheck also
            // refuses to start after Dispose.
            if (_thread != null)
            {
                return;
            }
            lock (_startSync)
            {
                if (_thread != null || _stopping)
                {
                    return;
                }
                var thread = new Thread(Run)
                {
                    IsBackground = true,
                    Name = "MetaKit.Realtime",
                };
                thread.Start();
                _thread = thread;
            }
        }

        private void Run()
        {
            while (!_stopping)
            {
                try
                {
                    // An exception escaping a poll marks Error and is logged at most once per 5
                    // minutes; the loop continues.
                    Poll();
                }
                catch (Exception ex)
                {
                    State = RealtimeState.Error;
                    PluginLog.WarnThrottled(
                        "realtime-loop",
                        TimeSpan.FromMinutes(5),
                        "Lỗi cập nhật realtime",
                        ex);
                }
                // Sleeps one interval, or less when Subscribe adds a symbol or Dispose sets the
                // event; the loop then rechecks _stopping.
                _wake.WaitOne(_interval);
            }
        }

        private void Poll()
        {
            // Pruning happens first, so expired symbols are neither requested nor carried into the
            // next snapshot.
            string[] tickers = PruneAndSnapshot();
            if (tickers.Length == 0)
            {
                // With nothing subscribed there is no client, token read or request, and the old
                // snapshot stays published.
                State = RealtimeState.Idle;
                return;
            }

            DateTime now = DateTime.UtcNow;
            if (_client == null)
            {
                _client = CreateClient(_baseAddress);
            }

            // Đang backoff sau 401 → thử đọc token lại,
            // nhưng chỉ gọi API nếu token ĐỔI.
            if (now < _authBackoffUntilUtc)
            {
                // The comparison is ordinal and treats two nulls as equal, so a source that keeps
                // returning null keeps the back-off until it expires.
                string before = _token;
                RefreshToken();
                if (string.Equals(before, _token, StringComparison.Ordinal))
                {
                    return; // vẫn token cũ/không đổi → không spam API vô ích
                }
                _authBackoffUntilUtc = DateTime.MinValue;
            }
            else if (now - _tokenReadUtc >= _tokenRefresh)
            {
                // _tokenReadUtc starts at MinValue, so the first poll always reads the token here.
                RefreshToken();
            }

            // Giữ lại giá cũ cho từng mã nếu fetch lỗi → hiển thị không nhảy "-".
            Dictionary<string, RealtimeInfo> previous = _snapshot;
            // Only symbols returned this poll, or kept from the previous snapshot for a failed
            // chunk, end up here; unsubscribed symbols drop out.
            var next = new Dictionary<string, RealtimeInfo>(StringComparer.OrdinalIgnoreCase);
            bool anyOk = false;
            bool anyAuthFail = false;

            for (int i = 0; i < tickers.Length && !_stopping; i += ChunkSize)
            {
                // The sorted tickers are cut into chunks of 100, so 250 symbols make requests of
                // 100, 100 and 50. If _stopping turns true mid-loop, the remaining chunks are
                // skipped and their old prices are not carried over.
                string[] chunk = tickers.Skip(i).Take(ChunkSize).ToArray();
                List<RealtimeInfo> items;
                FetchOutcome outcome = Fetch(chunk, out items);
                if (outcome == FetchOutcome.Unauthorized)
                {
                    // Token có thể vừa được refresh → retry 1 lần ngay.
                    string before = _token;
                    RefreshToken();
                    if (!string.Equals(before, _token, StringComparison.Ordinal))
                    {
                        // At most one retry per chunk, and only when the reread token differs;
                        // otherwise the Unauthorized outcome stands.
                        outcome = Fetch(chunk, out items);
                    }
                }

                if (outcome == FetchOutcome.Ok && items != null)
                {
                    anyOk = true;
                    foreach (RealtimeInfo info in items)
                    {
                        if (info != null && !string.IsNullOrEmpty(info.Symbol))
                        {
                            // Keyed by the symbol the server returns, not the requested ticker; a
                            // later item with the same symbol overwrites an earlier one.
                            next[info.Symbol] = info;
                        }
                    }
                }
                else
                {
                    // Failed and Unauthorized chunks both fall back to old prices; only
                    // Unauthorized counts toward the back-off decision.
                    anyAuthFail |= outcome == FetchOutcome.Unauthorized;
                    // Giữ giá cũ của chunk lỗi.
                    foreach (string t in chunk)
                    {
                        RealtimeInfo prev;
                        if (previous.TryGetValue(t, out prev))
                        {
                            next[t] = prev;
                        }
                    }
                }
            }

            _snapshot = next; // publish: reader không bao giờ thấy nửa chừng

            if (anyOk)
            {
                LastSuccessUtc = DateTime.UtcNow;
                State = RealtimeState.Ok;
            }
            else if (anyAuthFail)
            {
                State = RealtimeState.Unauthorized;
                // Back-off starts only when no chunk succeeded; the warning is logged at most once
                // per 15 minutes.
                _authBackoffUntilUtc = DateTime.UtcNow + _authBackoff;
                PluginLog.WarnThrottled(
                    "realtime-401",
                    TimeSpan.FromMinutes(15),
                    "API realtime trả 401 — token hết hạn hoặc chưa đăng nhập trong TelriDex MetaKit",
                    null);
            }
            else
            {
                State = RealtimeState.Error;
            }
        }

        /// <summary>Loại mã hết TTL + chốt chặn MaxSubscriptions; trả danh sách đã sort.</summary>
        private string[] PruneAndSnapshot()
        {
            // Removes subscriptions whose last Subscribe is older than 15 minutes;
            // ConcurrentDictionary allows removal while it is being enumerated.
            long cutoff = (DateTime.UtcNow - _subscriptionTtl).Ticks;
            foreach (var kv in _subscriptions)
            {
                if (kv.Value < cutoff)
                {
                    long removed;
                    _subscriptions.TryRemove(kv.Key, out removed);
                }
            }

            var current = _subscriptions.ToArray();
            // With 1003 live symbols, for example, the 3 with the oldest timestamps are removed
            // and the dictionary is read again.
            if (current.Length > MaxSubscriptions)
            {
                // Giữ MaxSubscriptions mã subscribe GẦN NHẤT.
                foreach (var stale in current
                    .OrderBy(p => p.Value)
                    .Take(current.Length - MaxSubscriptions))
                {
                    long removed;
                    _subscriptions.TryRemove(stale.Key, out removed);
                }
                current = _subscriptions.ToArray();
            }

            // Ordinal sorting gives the same chunk boundaries on every poll for an unchanged set.
            return current.Select(p => p.Key).OrderBy(s => s, StringComparer.Ordinal).ToArray();
        }

        private void RefreshToken()
        {
            // The read time is stamped before the call, so a throwing source is not tried again
            // for another 5 minutes in normal polling; on failure the old token is kept.
            _tokenReadUtc = DateTime.UtcNow;
            try
            {
                _token = _tokenSource();
            }
            catch (Exception ex)
            {
                PluginLog.WarnThrottled(
                    "realtime-token",
                    TimeSpan.FromMinutes(30),
                    "Không đọc được token",
                    ex);
            }
        }

        private FetchOutcome Fetch(string[] chunk, out List<RealtimeInfo> list)
        {
            list = null;
            HttpClient client = _client;
            if (client == null)
            {
                return FetchOutcome.Failed;
            }
            // Each ticker is URL-escaped and the list is joined with commas: AAA and B&C become
            // AAA,B%26C.
            string path = RequestPath + string.Join(",", chunk.Select(Uri.EscapeDataString));
            try
            {
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, path))
                {
                    if (!string.IsNullOrEmpty(_token))
                    {
                        request.Headers.Authorization =
                            new AuthenticationHeaderValue("Bearer", _token);
                    }

                    // Blocks the worker thread until the response arrives or the 15-second client
                    // timeout throws into the catch below.
                    using (HttpResponseMessage response = client.SendAsync(request).GetAwaiter().GetResult())
                    {
                        if (response.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            return FetchOutcome.Unauthorized;
                        }
                        if (!response.IsSuccessStatusCode)
                        {
                            PluginLog.WarnThrottled(
                                "realtime-http",
                                TimeSpan.FromMinutes(5),
                                "API realtime trả HTTP " + (int)response.StatusCode,
                                null);
                            return FetchOutcome.Failed;
                        }

                        // API trả JSON array ([...]) — KHÔNG phải JSON.NET $values.
                        string json = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        // A body of null yields an empty list, which still counts as Ok.
                        list = JsonConvert.DeserializeObject<List<RealtimeInfo>>(json, JsonSettings)
                               ?? new List<RealtimeInfo>();
                        return FetchOutcome.Ok;
                    }
                }
            }
            catch (Exception ex)
            {
                // Network errors, timeouts and malformed JSON all end here as Failed, logged at
                // most once per 5 minutes.
                PluginLog.WarnThrottled(
                    "realtime-fetch",
                    TimeSpan.FromMinutes(5),
                    "Không lấy được dữ liệu realtime",
                    ex);
                return FetchOutcome.Failed;
            }
        }

        private static HttpClient CreateClient(Uri baseAddress)
        {
            try
            {
                // Adds TLS 1.2 to the process-wide protocol flags unless the runtime already uses
                // system defaults; this affects every connection in the process.
                SecurityProtocolType protocol = ServicePointManager.SecurityProtocol;
                if (protocol != SecurityProtocolType.SystemDefault &&
                    (protocol & SecurityProtocolType.Tls12) == 0)
                {
                    ServicePointManager.SecurityProtocol = protocol | SecurityProtocolType.Tls12;
                }
            }
            catch
            {
                // .NET cũ có thể không có Tls12 trong enum; bỏ qua.
            }

            var client = new HttpClient(
                new HttpClientHandler
                {
                    AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                });
            client.BaseAddress = baseAddress;
            client.Timeout = TimeSpan.FromSeconds(15);
            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            client.DefaultRequestHeaders.UserAgent.ParseAdd("TelriDex-MetaKit-AmiPlugin/6.0");
            return client;
        }

        public void Dispose()
        {
            // The flag is set first so Subscribe, EnsureStarted and the loop stop; then the worker
            // is woken from its wait.
            _stopping = true;
            _wake.Set();
            Thread thread = _thread;
            if (thread != null && thread != Thread.CurrentThread)
            {
                // Waits at most 200 ms, and skips the join when Dispose runs on the worker itself,
                // which would otherwise wait on itself. The client is disposed even if the worker
                // is still inside a request.
                thread.Join(TimeSpan.FromMilliseconds(200));
            }
            try
            {
                _client?.Dispose();
            }
            catch
            {
            }
        }
    }
}
