using System;
using System.Threading;
using System.Threading.Tasks;

namespace MosaicCensorSystem.Services
{
    /// <summary>
    /// 앱에서 사용하는 인증 서비스.
    /// - 브라우저로 OAuth 흐름을 열어 Patreon 계정 연결
    /// - session_token 을 로컬에 저장 (DPAPI)
    /// - 앱 시작 시 /me 로 서버에서 최신 tier 재검증 (옵션)
    /// </summary>
    public class AuthService
    {
        private readonly IxlaVioApiClient _api;

        /// <summary>로그 콜백 — UI MainWindow.LogMessage 에 연결 가능</summary>
        public Action<string>? Log { get; set; }

        /// <summary>현재 세션 정보 (로그인 안 된 상태에서는 null)</summary>
        public SessionTokenStore.StoredSession? Current { get; private set; }

        /// <summary>
        /// 오프라인 유예 기간 — 서버와 통신 실패 시 마지막 검증으로부터 이 시간 내에는
        /// 서명된 tier 를 신뢰하고 유료 기능을 유지한다.
        /// 서버가 /me 응답의 max_offline_hours 를 통해 갱신할 수 있도록 가변.
        /// </summary>
        private static readonly TimeSpan DefaultOfflineGrace = TimeSpan.FromHours(12);
        public static TimeSpan OfflineGracePeriod { get; private set; } = DefaultOfflineGrace;

        public AuthService(IxlaVioApiClient api)
        {
            _api = api ?? throw new ArgumentNullException(nameof(api));
            // API 클라이언트의 로그도 같은 콜백으로 연결.
            _api.Log = msg => Log?.Invoke(msg);
        }

        /// <summary>
        /// 앱 시작 시 저장된 토큰이 있으면 서버에서 재검증.
        /// revoked/만료면 자동 로그아웃.
        /// </summary>
        public async Task<bool> RestoreSessionAsync(CancellationToken ct = default)
        {
            var stored = SessionTokenStore.Load();
            if (stored == null || string.IsNullOrEmpty(stored.SessionToken))
                return false;

            // Current is set before the server call so the 401 path can revoke this token through
            // LogoutAsync, and the fallback paths can change and save it.
            Current = stored;
            Log?.Invoke($"💾 로컬 세션 복원: {stored.Email} ({stored.Tier?.ToUpper()})");

            try
            {
                // Only a 401 arrives here as UnauthorizedAccessException. Other non-2xx replies,
                // network errors and timeouts go to the general catch, which keeps the token. A
                // null body returns true without refreshing LastVerifiedAt.
                var me = await _api.GetMeAsync(stored.SessionToken, ct);
                ApplyMeResponse(me);
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                // 서버가 명시적으로 세션을 reject (401) — 이 경우에만 로컬 토큰을 폐기하고 로그아웃한다.
                // ⚠ 다른 일반 예외에서는 폐기하지 않음! (폐기하면 결제 토큰 유실 위험)
                Log?.Invoke("⚠️ 서버에서 세션이 만료/revoke 되었습니다. 재로그인 필요.");
                Log?.Invoke("   저장된 로그인 토큰이 더 이상 유효하지 않습니다. Patreon 계정을 다시 연결해주세요.");
                await LogoutAsync(ct);
                return false;
            }
            catch (Exception ex)
            {
                // 네트워크 오류 / 서버 5xx / 타임아웃 등 — 토큰은 보존.
                //
                // 서버 도달 불가 시에도 "서명된 tier" 가 만료되지 않았고
                // 마지막 검증이 OfflineGracePeriod 이내면 유료 유지.
                // 그렇지 않으면(토큰 확인 불가이거나 토큰 만료 또는 유예 초과) free 로 전환한다.
                var nowUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // The tier and expiry come from the local payload without any signature check. An
                // exp equal to the current second already counts as expired, because the test is
                // <=.
                var decoded = TryDecodeSessionClaims(stored.SessionToken, out var tierClaim, out var expClaim);
                if (!decoded || expClaim <= nowUnix)
                {
                    Log?.Invoke(decoded
                        ? "⚠️ 세션 토큰이 만료되었습니다. free 로 전환합니다. (재로그인 필요)"
                        : "⚠️ 세션 토큰을 확인할 수 없어 free 로 전환합니다.");
                    // Tier is lowered and saved, but the token stays and the method still returns
                    // true, so a later successful /me can restore the tier.
                    Current.Tier = "free";
                    SessionTokenStore.Save(Current);
                    return true;
                }
                // The grace is measured from the last successful /me or login. With a 12 h grace,
                // a check 13 h ago drops to free; a check 5 h ago keeps the signed tier and logs
                // "7" hours left.
                var offline = DateTime.UtcNow - stored.LastVerifiedAt;
                if (offline > OfflineGracePeriod)
                {
                    // 탈취 토큰이라도 무한 신뢰 방지 — 유예 기간 경과 시 free 로.
                    Log?.Invoke($"⚠️ 서버 연결 실패 + 마지막 검증으로부터 {offline.TotalHours:F0}시간 경과 " +
                                $"(유예 {OfflineGracePeriod.TotalHours:F0}시간). free 로 다운그레이드.");
                    Log?.Invoke("   유료 기능 보호를 위해 서버 재검증 전까지 free 모드로 전환합니다.");
                    Current.Tier = "free";
                    SessionTokenStore.Save(Current);
                }
                else
                {
                    // The tier comes from the token payload, not the stored Tier, and it is not
                    // saved here.
                    Current.Tier = tierClaim;
                    Log?.Invoke($"⚠️ 서버 연결 실패. 서명된 tier 유지: {tierClaim?.ToUpper()} " +
                                $"(마지막 검증 {offline.TotalHours:F0}시간 전, {(OfflineGracePeriod - offline).TotalHours:F0}시간 더 버팀)");
                    Log?.Invoke("   인증 진단: " + BuildAuthDiagnostic(ex));
                }
                // True means a session is present, not that the tier is paid.
                return true; // 세션은 여전히 유효, 기능만 재시도
            }
        }

        /// <summary>
        /// 브라우저로 로그인 흐름 시작. 성공 시 Current 가 설정됨.
        /// </summary>
        public async Task<bool> LoginAsync(Action<string>? onStatus = null, CancellationToken ct = default)
        {
            try
            {
                Log?.Invoke("🔐 Patreon 계정 연결을 시작합니다.");
                var result = await _api.AuthenticateAsync(onStatus, ct);
                // A null result, a status other than "completed", or an empty token all count as
                // failure and go through BuildAuthDiagnostic.
                if (result?.Status != "completed" || string.IsNullOrEmpty(result.SessionToken))
                    throw new Exception("서버 응답이 완료 상태가 아닙니다.");

                // Both timestamps are the login time, so the offline grace starts counting from
                // login.
                var store = new SessionTokenStore.StoredSession
                {
                    SessionToken = result.SessionToken,
                    Email = result.User?.Email,
                    Tier = result.User?.Tier,
                    UserId = result.User?.Id,
                    FullName = result.User?.FullName,
                    ObtainedAt = DateTime.UtcNow,
                    LastVerifiedAt = DateTime.UtcNow,
                };
                SessionTokenStore.Save(store);
                Current = store;

                Log?.Invoke($"✅ 로그인 완료: {store.Email} ({store.Tier?.ToUpper()})");
                return true;
            }
            catch (Exception ex)
            {
                Log?.Invoke("⚠️ Patreon 계정 연결 실패: " + BuildAuthDiagnostic(ex));
                return false;
            }
        }

        /// <summary>로그아웃 — 서버에서도 세션 revoke, 로컬 토큰 삭제</summary>
        public async Task LogoutAsync(CancellationToken ct = default)
        {
            // The session is cleared in memory and on disk before the network call, so a failed or
            // cancelled server revoke still leaves the app logged out.
            var current = Current;
            Current = null;
            SessionTokenStore.Clear();

            if (current?.SessionToken != null)
            {
                try { await _api.LogoutAsync(current.SessionToken, ct); }
                catch { /* 무시 — 로컬 세션은 이미 삭제됨 */ }
            }
            Log?.Invoke("👋 로그아웃 완료");
        }

        /// <summary>/me 응답을 Current 세션에 반영</summary>
        public void ApplyMeResponse(MeResponse? me)
        {
            if (Current == null || me == null) return;

            // The tiers are compared before overwriting so the change log fires only on a real
            // difference.
            var tierChanged = Current.Tier != me.Tier;
            Current.Tier = me.Tier;
            Current.Email = me.Email;
            Current.FullName = me.FullName;
            // Only a successful /me refreshes this timestamp, and it is the anchor of the offline
            // grace.
            Current.LastVerifiedAt = DateTime.UtcNow;
            SessionTokenStore.Save(Current);

            // 서버가 알려준 오프라인 유예 정책을 클라이언트에 반영 (1시간 ~ 30일 범위)
            if (me.MaxOfflineHours > 0 && me.MaxOfflineHours <= 24 * 30)
            {
                // Values outside 1..720 hours leave the grace unchanged; 0 is what a missing field
                // reads as. For example, 48 gives two days. The property is static, so it applies
                // to every instance.
                var newGrace = TimeSpan.FromHours(me.MaxOfflineHours);
                if (newGrace != OfflineGracePeriod)
                {
                    OfflineGracePeriod = newGrace;
                    MosaicCensorSystem.Utils.DiagLog.Log("Auth", $"오프라인 유예 정책 적용: {me.MaxOfflineHours}시간");
                }
            }

            if (tierChanged)
                Log?.Invoke($"🎫 티어 변경 감지: → " + me.Tier?.ToUpper());
        }

        /// <summary>서버 호출에 사용할 세션 토큰 반환 (없으면 null)</summary>
        public string? GetSessionToken() => Current?.SessionToken;

        /// <summary>
        /// 로컬 세션 토큰 페이로드(Base64Url JSON 부분)에서 tier 와 만료만 읽어본다.
        /// 네트워크 오류 시 폴백용 — 서명 검증은 서버 전용(클라이언트는 서명 검증 불가, 비밀 미보유).
        /// 실패하면 false. claims 추출만 하므로 의존성 없이 수동 Base64Url 슬라이싱.
        /// </summary>
        private static bool TryDecodeSessionClaims(string token, out string? tier, out long exp)
        {
            tier = null;
            exp = 0;
            try
            {
                if (string.IsNullOrEmpty(token)) return false;
                // A token is accepted only with exactly three dot-separated segments; the claims
                // are in the middle one.
                var parts = token.Split('.');
                if (parts.Length != 3) return false;
                var payloadBytes = Base64UrlDecode(parts[1]);
                using var doc = System.Text.Json.JsonDocument.Parse(payloadBytes);
                var root = doc.RootElement;
                if (root.TryGetProperty("tier", out var tEl)) tier = tEl.GetString();
                if (root.TryGetProperty("exp", out var eEl) && eEl.TryGetInt64(out var ex)) exp = ex;
                // Both a non-empty tier and a positive exp are required. Any parse failure returns
                // false, and the caller then drops to free.
                return !string.IsNullOrEmpty(tier) && exp > 0;
            }
            catch { return false; }
        }

        private static byte[] Base64UrlDecode(string s)
        {
            // This maps the URL-safe alphabet back to the standard one and restores padding:
            // length 22 (mod 4 = 2) gets "==". Length mod 4 = 1 is left alone and throws, which
            // the caller catches.
            s = s.Replace('-', '+').Replace('_', '/');
            switch (s.Length % 4)
            {
                case 2: s += "=="; break;
                case 3: s += "="; break;
            }
            return Convert.FromBase64String(s);
        }

        private static string BuildAuthDiagnostic(Exception ex)
        {
            // Type checks run before message matching. The path labels below are the ones
            // EnsureOkAsync puts at the start of its messages, so renaming a label there changes
            // these diagnostics.
            if (ex is OperationCanceledException)
                return "요청이 취소되었습니다. 네트워크가 느리거나 앱이 종료 중일 수 있습니다.";
            if (ex is TimeoutException)
                return ex.Message;
            if (ex is UnauthorizedAccessException)
                return "서버가 현재 세션을 거부했습니다. 세션 만료, 강제 로그아웃, 또는 서버 revoke 상태입니다.";

            var msg = ex.Message ?? "";
            if (msg.Contains("POST /auth/start"))
                return "인증 세션 생성에 실패했습니다. IxlaVio 인증 서버 또는 인터넷 연결을 확인해주세요. " + msg;
            if (msg.Contains("GET /auth/poll"))
                return "Patreon 로그인 완료 여부를 확인하지 못했습니다. 브라우저 승인 후에도 반복되면 인증 서버 상태를 확인해주세요. " + msg;
            if (msg.Contains("GET /me"))
                return "서버에서 현재 구독 상태를 재검증하지 못했습니다. " + msg;
            // The CSRF check comes before the generic session check, so a message mentioning both
            // gets the CSRF advice.
            if (msg.Contains("CSRF", StringComparison.OrdinalIgnoreCase))
                return "OAuth 보안 검증에 실패했습니다. 로그인 창을 닫고 새로 시도해주세요.";
            if (msg.Contains("세션", StringComparison.OrdinalIgnoreCase) ||
                msg.Contains("session", StringComparison.OrdinalIgnoreCase))
                return msg + " 같은 Patreon 계정으로 다시 연결해주세요.";

            return msg;
        }

    }
}
