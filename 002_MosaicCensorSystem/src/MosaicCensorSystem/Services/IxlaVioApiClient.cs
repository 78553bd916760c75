/*
 * Defines the JSON shapes exchanged with the authentication server and a client that wraps one
 * HttpClient around a configurable base URL. Login runs through AuthenticateAsync: it creates an
 * OAuth session, opens the authorize URL in the browser, then polls until the status is completed,
 * expired or error, or until the deadline passes. The other calls send the session token as a
 * Bearer header. Any non-2xx reply goes through EnsureOkAsync, which logs and throws an
 * HttpRequestException. Its message starts with the label, such as "GET /me", which
 * AuthService.BuildAuthDiagnostic matches to choose a user hint.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace MosaicCensorSystem.Services
{
    // ============================ DTOs ============================

    public class AuthStartResponse
    {
        [JsonPropertyName("oauth_session_id")] public string? OauthSessionId { get; set; }
        [JsonPropertyName("authorize_url")]     public string? AuthorizeUrl { get; set; }
        /// <summary>
        /// AuthenticateAsync raises this to at least 1000, so a missing or zero value polls once
        /// per second.
        /// </summary>
        [JsonPropertyName("poll_interval_ms")]  public int    PollIntervalMs { get; set; }
        /// <summary>
        /// Read as Unix milliseconds. A missing value stays 0, which gives a 1970 deadline, so the
        /// polling loop never runs and login ends straight away with the timeout at the end of
        /// AuthenticateAsync.
        /// </summary>
        [JsonPropertyName("expires_at")]        public long   ExpiresAt { get; set; }
    }

    /// <summary>
    /// AuthService.LoginAsync accepts this only when Status is "completed" and SessionToken is
    /// non-empty.
    /// </summary>
    public class AuthPollResponse
    {
        [JsonPropertyName("status")]        public string?     Status { get; set; }
        [JsonPropertyName("session_token")] public string?     SessionToken { get; set; }
        [JsonPropertyName("user")]          public AuthPollUser? User { get; set; }
        [JsonPropertyName("error")]         public string?     Error { get; set; }
    }

    public class AuthPollUser
    {
        [JsonPropertyName("id")]        public string? Id { get; set; }
        [JsonPropertyName("email")]     public string? Email { get; set; }
        [JsonPropertyName("full_name")] public string? FullName { get; set; }
        [JsonPropertyName("tier")]      public string? Tier { get; set; }
    }

    public class MeResponse
    {
        [JsonPropertyName("user_id")]           public string? UserId { get; set; }
        [JsonPropertyName("email")]             public string? Email { get; set; }
        [JsonPropertyName("full_name")]         public string? FullName { get; set; }
        [JsonPropertyName("tier")]              public string? Tier { get; set; }
        [JsonPropertyName("patron_status")]     public string? PatronStatus { get; set; }
        [JsonPropertyName("tier_verified_at")]  public long TierVerifiedAt { get; set; }
        /// <summary>
        /// AuthService.ApplyMeResponse adopts this only in the range 1 to 720 hours. An absent
        /// field deserializes as 0 and leaves the current offline grace unchanged.
        /// </summary>
        [JsonPropertyName("max_offline_hours")] public int MaxOfflineHours { get; set; }
        [JsonPropertyName("pending_notifications")]
        public System.Collections.Generic.List<NotificationEvent>? PendingNotifications { get; set; }
        [JsonPropertyName("server_version")]    public string? ServerVersion { get; set; }
    }

    public class NotificationEvent
    {
        [JsonPropertyName("id")]         public long Id { get; set; }
        [JsonPropertyName("event_type")] public string? EventType { get; set; }
        /// <summary>
        /// Kept as a raw JsonElement, so any payload shape deserializes without a fixed type.
        /// </summary>
        [JsonPropertyName("payload")]    public JsonElement? Payload { get; set; }
        [JsonPropertyName("created_at")] public long CreatedAt { get; set; }
    }

    public class UpgradeStartResponse
    {
        [JsonPropertyName("upgrade_session_id")] public string? UpgradeSessionId { get; set; }
        [JsonPropertyName("target_tier")]        public string? TargetTier { get; set; }
        [JsonPropertyName("deep_link")]          public string? DeepLink { get; set; }
        [JsonPropertyName("poll_interval_ms")]   public int    PollIntervalMs { get; set; }
        [JsonPropertyName("poll_until")]         public long   PollUntil { get; set; }
    }

    // ============================ CLIENT ============================

    /// <summary>
    /// IxlaVio / Mosaic Censor System 서버 API 클라이언트.
    /// </summary>
    public class IxlaVioApiClient
    {
        private static readonly string DefaultBaseUrl = "https://ixlavio-api.example";

        /// <summary>
        /// One HttpClient per client instance, reused for every call, so its default headers and
        /// 30-second timeout apply to all requests.
        /// </summary>
        private readonly HttpClient _http;
        private readonly string _baseUrl;

        /// <summary>로그 콜백 — UI MainWindow.LogMessage 에 연결 가능</summary>
        public Action<string>? Log { get; set; }

        public IxlaVioApiClient(string? baseUrl = null)
        {
            // Precedence is the constructor argument, then the environment variable, then the
            // built-in default. The trailing '/' is trimmed because every path is appended with a
            // leading '/', which would otherwise give a doubled slash.
            _baseUrl = (baseUrl ?? Environment.GetEnvironmentVariable("IXLAVIO_API_URL") ?? DefaultBaseUrl).TrimEnd('/');
            _http = new HttpClient(new HttpClientHandler
            {
                // gzip/deflate 자동 해제
                AutomaticDecompression = System.Net.DecompressionMethods.All,
            })
            {
                // A request that exceeds this limit surfaces as a TaskCanceledException while the
                // caller's token is not cancelled, which the polling loop treats as transient.
                Timeout = TimeSpan.FromSeconds(30),
            };
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("IxlaVio/5.6.0");
            // JSON 요청/응답 명시
            _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        }

        // ==================== AUTH ====================

        /// <summary>
        /// OAuth 세션 생성. 브라우저로 열 authorize_url 을 받아 반환.
        /// </summary>
        public async Task<AuthStartResponse> StartAuthAsync(string? deviceName = null, CancellationToken ct = default)
        {
            // Without an explicit name, the server receives the machine name as the device label.
            var body = new { device_name = deviceName ?? System.Environment.MachineName };
            using var resp = await _http.PostAsJsonAsync(_baseUrl + "/auth/start", body, ct);
            await EnsureOkAsync(resp, "POST /auth/start");
            var data = await resp.Content.ReadFromJsonAsync<AuthStartResponse>(cancellationToken: ct);
            // Without an authorize URL there is nothing to open in the browser, so this fails
            // before any polling starts.
            if (data == null || string.IsNullOrEmpty(data.AuthorizeUrl))
                throw new InvalidOperationException("서버에서 authorize_url 을 받지 못했습니다.");
            return data;
        }

        /// <summary>
        /// 세션 상태 폴링. status: pending | completed | expired
        /// </summary>
        public async Task<AuthPollResponse?> PollAuthAsync(string oauthSessionId, CancellationToken ct = default)
        {
            using var resp = await _http.GetAsync(
                _baseUrl + "/auth/poll?session=" + Uri.EscapeDataString(oauthSessionId), ct);
            await EnsureOkAsync(resp, "GET /auth/poll");
            return await resp.Content.ReadFromJsonAsync<AuthPollResponse>(cancellationToken: ct);
        }

        /// <summary>
        /// 로그인 전체 플로우 (startup OAuth → 브라우저 → poll → 완료).
        /// completed 시 session_token + user 반환.
        /// </summary>
        public async Task<AuthPollResponse> AuthenticateAsync(
            Action<string>? onStatus = null, CancellationToken ct = default)
        {
            onStatus?.Invoke("로그인 세션 생성 중...");

            var startData = await StartAuthAsync(null, ct);
            // Becomes the loop deadline in AuthenticateAsync. The same value is shown to the user
            // as local time.
            var expiresAt = DateTimeOffset.FromUnixTimeMilliseconds(startData.ExpiresAt);

            onStatus?.Invoke($"인증 세션 생성 완료. {expiresAt.LocalDateTime:HH:mm:ss} 전까지 Patreon 로그인을 완료해주세요.");

            try
            {
                // UseShellExecute hands the URL to the OS shell so the default browser opens it,
                // instead of treating it as an executable path.
                Process.Start(new ProcessStartInfo(startData.AuthorizeUrl) { UseShellExecute = true });
            }
            catch
            {
                // Any launch failure is replaced with a message carrying the URL, so the user can
                // open it by hand.
                throw new InvalidOperationException(
                    "기본 브라우저를 열 수 없습니다. URL 을 수동으로 복사해주세요: " + startData.AuthorizeUrl);
            }

            // Examples: a server value of 250 becomes 1000 ms, and 3000 stays 3000 ms.
            var intervalMs = Math.Max(1000, startData.PollIntervalMs);
            // Starting at MinValue makes the first "pending" reply show the waiting message at
            // once.
            var nextUserWaitLog = DateTimeOffset.MinValue;

            // The deadline is checked before each wait, and each poll happens only after a full
            // interval.
            while (DateTimeOffset.UtcNow < expiresAt)
            {
                ct.ThrowIfCancellationRequested();
                await Task.Delay(intervalMs, ct);

                AuthPollResponse? data;
                try
                {
                    // HttpRequestException (including non-2xx replies from EnsureOkAsync) and
                    // timeouts not caused by the caller's token are logged and retried. A
                    // cancellation by the caller propagates out.
                    data = await PollAuthAsync(startData.OauthSessionId, ct);
                }
                catch (Exception ex) when (ex is HttpRequestException || (ex is TaskCanceledException && !ct.IsCancellationRequested))
                {
                    Log?.Invoke("⚠️ 인증 상태 확인 실패: " + ex.Message);
                    Log?.Invoke("   인터넷 연결, 보안 프로그램, 또는 IxlaVio 인증 서버 상태를 확인합니다. 잠시 후 자동 재시도합니다.");
                    continue;
                }

                // A null reply falls to the default case and throws with an empty status.
                switch (data?.Status)
                {
                    case "completed":
                        onStatus?.Invoke("✅ 연결 완료!");
                        return data;
                    case "pending":
                        // Throttles the waiting message to once per 10 seconds. With 1-second
                        // polling it repeats about every 11 polls.
                        if (DateTimeOffset.UtcNow - nextUserWaitLog > TimeSpan.FromSeconds(10))
                        {
                            onStatus?.Invoke("Patreon 승인 대기 중... 브라우저에서 로그인/승인을 끝내면 자동으로 연결됩니다.");
                            nextUserWaitLog = DateTimeOffset.UtcNow;
                        }
                        break;
                    case "expired":
                        // BuildAuthDiagnostic passes a TimeoutException message through unchanged,
                        // so this text reaches the log as written.
                        throw new TimeoutException("인증 세션이 만료되었습니다. Patreon 로그인 창을 다시 열어주세요.");
                    case "error":
                        throw new Exception("서버 인증 오류: " + (data.Error ?? "알 수 없는 오류"));
                    default:
                        throw new Exception("알 수 없는 로그인 상태: " + (data?.Status));
                }
            }
            // Reached when the deadline passes while the server still says pending, or while polls
            // keep failing transiently.
            throw new TimeoutException("Patreon 로그인 대기 시간이 초과되었습니다. 브라우저에서 승인이 완료되지 않았습니다.");
        }

        public async Task<MeResponse?> GetMeAsync(string sessionToken, CancellationToken ct = default)
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, _baseUrl + "/me");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", sessionToken);
            // The 401 check must come before EnsureOkAsync. Otherwise a revoked session would
            // arrive as an HttpRequestException and RestoreSessionAsync would apply the
            // offline-grace path instead of logging out.
            using var resp = await _http.SendAsync(req, ct);
            // 401 = 세션 만료/revoke — 호출자(AuthService)가 이 경우에만 토큰 폐기
            if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                throw new UnauthorizedAccessException("세션이 만료되었거나 서버에서 revoke 되었습니다. 재로그인이 필요합니다.");
            await EnsureOkAsync(resp, "GET /me");
            // A literal JSON null body yields null, which ApplyMeResponse ignores.
            return await resp.Content.ReadFromJsonAsync<MeResponse>(cancellationToken: ct);
        }

        /// <summary>
        /// 업그레이드 시작. target_tier 를 서버에 전달하고
        /// deep_link 등 업그레이드 세션 정보를 받는다.
        /// 이후 /upgrade/status 폴링
        /// </summary>
        public async Task<UpgradeStartResponse> StartUpgradeAsync(string sessionToken, string targetTier,
            CancellationToken ct = default)
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/upgrade/start");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", sessionToken);
            // The anonymous property name becomes the snake_case JSON key the server reads.
            req.Content = JsonContent.Create(new { target_tier = targetTier });
            using var resp = await _http.SendAsync(req, ct);
            await EnsureOkAsync(resp, "POST /upgrade/start");
            return await resp.Content.ReadFromJsonAsync<UpgradeStartResponse>(cancellationToken: ct);
        }

        /// <summary>업그레이드 세션 상태 폴링</summary>
        public async Task<UpgradeStatusResponse?> GetUpgradeStatusAsync(string sessionToken,
            string upgradeSessionId, CancellationToken ct = default)
        {
            using var req = new HttpRequestMessage(HttpMethod.Get,
                _baseUrl + "/upgrade/status?id=" + Uri.EscapeDataString(upgradeSessionId));
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", sessionToken);
            using var resp = await _http.SendAsync(req, ct);
            // Maps 401 to UnauthorizedAccessException the same way GetMeAsync does, so callers can
            // tell a rejected session apart from other failures.
            if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                throw new UnauthorizedAccessException("세션이 만료되었거나 서버에서 해제되었습니다. 다시 로그인해주세요.");
            await EnsureOkAsync(resp, "GET /upgrade/status");
            return await resp.Content.ReadFromJsonAsync<UpgradeStatusResponse>(cancellationToken: ct);
        }

        /// <summary>
        /// The catch-all also swallows cancellation, so this method completes normally even when
        /// the token is cancelled.
        /// </summary>
        public async Task LogoutAsync(string sessionToken, CancellationToken ct = default)
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/auth/logout");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", sessionToken);
            // 로그아웃은 서버 응답과 무관하게 로컬은 삭제하므로 실패해도 예외를 던지지 않는다.
            try { using var _ = await _http.SendAsync(req, ct); } catch { /* 무시 */ }
        }

        // ==================== HEALTH ====================

        public async Task<bool> HealthCheckAsync(CancellationToken ct = default)
        {
            try
            {
                using var resp = await _http.GetAsync(_baseUrl + "/health", ct);
                // Any non-2xx status or exception gives false. This method never throws.
                return resp.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        // ==================== HELPERS ====================

        private async Task EnsureOkAsync(HttpResponseMessage resp, string label)
        {
            // Callers rely on this returning only for 2xx. Every other status ends in an
            // HttpRequestException.
            if (resp.IsSuccessStatusCode) return;
            string body = "";
            // If the body cannot be read it stays empty, and the summary then reports that the
            // server sent no details.
            try { body = await resp.Content.ReadAsStringAsync(); } catch { }
            var detail = SummarizeServerError(body);
            // Example: a 500 reply to /me becomes "GET /me 실패 (500 Internal Server Error):
            // detail". That label prefix is what BuildAuthDiagnostic searches for.
            var msg = $"{label} 실패 ({(int)resp.StatusCode} {resp.ReasonPhrase}): {detail}";
            // 로그 콜백이 등록되어 있으면 연결된 로그 창에 전달한다.
            Log?.Invoke("⚠️ " + msg);
            throw new HttpRequestException(msg);
        }

        private static string SummarizeServerError(string body)
        {
            if (string.IsNullOrWhiteSpace(body))
                return "서버가 오류 내용을 반환하지 않았습니다.";

            try
            {
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                var parts = new[]
                {
                    ReadJsonString(root, "error"),
                    ReadJsonString(root, "reason"),
                    ReadJsonString(root, "detail"),
                    ReadJsonString(root, "message"),
                };
                // Joins the non-empty distinct fields in fixed order. {"error":"a","detail":"b"}
                // gives "a / b", and {"error":"x","message":"x"} gives just "x".
                var joined = string.Join(" / ", parts.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct());
                if (!string.IsNullOrWhiteSpace(joined))
                    return joined;
            }
            catch
            {
                // JSON 이 아니면 아래에서 일부만 표시
            }

            // Reached for non-JSON bodies or JSON without usable string fields. Bodies over 500
            // characters are cut to 500 plus "...".
            return body.Length <= 500 ? body : body.Substring(0, 500) + "...";
        }

        /// <summary>
        /// Returns null for a non-object root, a missing key or a non-string value, so numeric or
        /// nested error fields are skipped.
        /// </summary>
        private static string? ReadJsonString(JsonElement root, string name)
        {
            if (root.ValueKind != JsonValueKind.Object)
                return null;
            if (!root.TryGetProperty(name, out var value))
                return null;
            return value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        }
    }
}
