/*
 * Keeps the signed-in user's tier and account state current by calling the server's me endpoint on
 * a background loop. Start launches the loop once: it waits 2 seconds, polls, then sleeps 60
 * seconds, or 5 seconds while an upgrade-pending window is open. The loop, EnterUpgradePendingMode
 * and PokeAsync all go through PollOnceAsync, and a semaphore taken with zero timeout makes an
 * overlapping call return at once instead of queueing. A successful reply is applied to
 * AuthService, raises TierChanged when the tier differs and forwards pending notifications. An
 * UnauthorizedAccessException logs the user out and raises session_revoked.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace MosaicCensorSystem.Services
{
    /// <summary>
    /// 서버 `/me` 엔드포인트를 주기적으로 폴링하여 tier / status / expires_at 갱신.
    /// 일반 간격 60초.
    /// 결제 직후 자동화: EnterUpgradePendingMode 5초 간격 일시 모드.
    /// </summary>
    public class TierSyncService : IDisposable
    {
        private static readonly TimeSpan NormalInterval = TimeSpan.FromSeconds(60);
        private static readonly TimeSpan UpgradePendingInterval = TimeSpan.FromSeconds(5);
        // 사용자가 메시지 창 닫으면 polling 모드가 영원히 pending 으로 남던 문제 — 10분 후 자동 종료
        private static readonly TimeSpan UpgradePendingMaxDuration = TimeSpan.FromMinutes(10);

        private readonly AuthService _auth;
        private readonly IxlaVioApiClient _api;
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private Task _loopTask;
        /// <summary>
        /// MinValue means no window is open; IsUpgradePending compares it against the current UTC
        /// time.
        /// </summary>
        private DateTime _upgradePendingUntil = DateTime.MinValue;
        /// <summary>
        /// The initial and maximum count are both 1, so at most one poll runs at a time.
        /// </summary>
        private readonly SemaphoreSlim _pollLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// A new source linked to _cts is made for each wait. Cancelling it wakes only the current
        /// delay, while cancelling _cts also ends the loop.
        /// </summary>
        private CancellationTokenSource _delayCts;

        public Action<string> Log { get; set; }
        public event Action<string, string> TierChanged;           // (old, new)
        public event Action<string, string> NotificationReceived;  // (eventType, payload JSON)

        public TierSyncService(AuthService auth, IxlaVioApiClient api)
        {
            _auth = auth ?? throw new ArgumentNullException(nameof(auth));
            _api = api ?? throw new ArgumentNullException(nameof(api));
        }

        public void Start()
        {
            // A second Start does nothing. Stop does not reset this field, so Start after Stop
            // does not restart polling.
            if (_loopTask != null) return;
            _loopTask = Task.Run(PollLoopAsync);
            Log?.Invoke("🔄 TierSyncService 시작");
        }

        public void Stop()
        {
            try { _cts.Cancel(); } catch { }
        }

        public void Dispose()
        {
            Stop();
            // 진행 중인 폴이 잠금을 놓은 뒤에 정리
            _ = _pollLock.WaitAsync().ContinueWith(_ => { _cts.Dispose(); _pollLock.Dispose(); });
        }

        /// <summary>결제 성공 콜백에서 호출 — 일시적 5초 간격 폴링</summary>
        public void EnterUpgradePendingMode()
        {
            // Each call restarts the 10-minute window from now. For example, a call at 12:00 keeps
            // the 5-second interval until 12:10, then the loop falls back to 60 seconds.
            _upgradePendingUntil = DateTime.UtcNow + UpgradePendingMaxDuration;
            Log?.Invoke($"⚡ Upgrade pending 모드 — {UpgradePendingInterval.TotalSeconds}초 간격 폴링");
            // The loop may be in a 60-second wait; cancelling it lets the loop poll and pick the
            // 5-second interval now, and SafeDelay absorbs the cancellation.
            try { _delayCts?.Cancel(); } catch { } // 일반 간격 대기 중인 루프를 깨움
            // This call is not awaited. If the loop is polling at that moment, the lock makes this
            // extra poll return without doing anything.
            _ = PollOnceAsync(); // 즉시 1회
        }

        /// <summary>수동 폴 요청 (기다림 없이)</summary>
        public Task PokeAsync() => PollOnceAsync();

        private async Task PollLoopAsync()
        {
            var ct = _cts.Token;
            // 최초 폴 — 로그인 직후 약간의 여유
            await SafeDelay(TimeSpan.FromSeconds(2), ct);
            while (!ct.IsCancellationRequested)
            {
                await PollOnceAsync();
                if (ct.IsCancellationRequested) break;

                // The interval is chosen after every poll, so a window that has run out takes
                // effect at the next wait.
                TimeSpan interval = IsUpgradePending() ? UpgradePendingInterval : NormalInterval;
                using (_delayCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                    await SafeDelay(interval, _delayCts.Token);
            }
        }

        private bool IsUpgradePending() => DateTime.UtcNow < _upgradePendingUntil;

        private async Task PollOnceAsync()
        {
            // 동시 중복 방지
            if (!await _pollLock.WaitAsync(0)) return;
            try
            {
                string token = _auth.GetSessionToken();
                // With no local session there is nothing to poll; the finally block still releases
                // the lock.
                if (string.IsNullOrEmpty(token)) return;

                MeResponse me;
                try
                {
                    me = await _api.GetMeAsync(token, _cts.Token);
                }
                catch (UnauthorizedAccessException)
                {
                    // 세션 만료 또는 revoke — 로컬 세션 제거 + 로그인 화면으로
                    Log?.Invoke("⚠️ 세션 만료/revoke 감지 — 로컬 세션 정리");
                    // The shared token is passed in, so a stop during logout cancels it too.
                    await _auth.LogoutAsync(_cts.Token);
                    NotificationReceived?.Invoke("session_revoked", null);
                    return;
                }
                catch (OperationCanceledException) { return; }
                catch (Exception ex)
                {
                    // Network errors are only logged, and the next scheduled poll retries.
                    Log?.Invoke($"⚠️ /me 폴링 네트워크 에러: {ex.Message}");
                    return;
                }

                if (me == null) return;

                // The old tier is read before ApplyMeResponse overwrites it, and a missing session
                // counts as free. A free account whose reply also says free therefore raises no
                // event.
                string oldTier = _auth.Current?.Tier ?? "free";
                _auth.ApplyMeResponse(me);

                if (!string.Equals(oldTier, me.Tier, StringComparison.OrdinalIgnoreCase))
                {
                    // Exceptions from handlers are swallowed so one subscriber cannot stop
                    // notification delivery or the loop.
                    try { TierChanged?.Invoke(oldTier, me.Tier); } catch { }
                }

                // pending 알림 일괄 전달
                if (me.PendingNotifications != null)
                {
                    foreach (var n in me.PendingNotifications)
                    {
                        string payloadJson = null;
                        // A payload whose raw text cannot be read is forwarded as null rather than
                        // dropping the notification.
                        try { payloadJson = n.Payload?.GetRawText(); } catch { }
                        try { NotificationReceived?.Invoke(n.EventType, payloadJson); } catch { }
                    }
                }
            }
            finally
            {
                // The lock is released on every path, including the early returns, so later polls
                // are never blocked.
                _pollLock.Release();
            }
        }

        /// <summary>
        /// Swallowing cancellation lets the loop check its token and exit normally instead of
        /// ending with an exception.
        /// </summary>
        private static async Task SafeDelay(TimeSpan delay, CancellationToken ct)
        {
            try { await Task.Delay(delay, ct); }
            catch { /* 취소됨 */ }
        }
    }
}
