/*
 * Runs the application's lifetime. The constructor builds the WPF main window, and Run shows a
 * loading window whose first render starts an async startup. That startup turns a login into a
 * subscription tier, loads the detection model off the UI thread, builds the censoring service,
 * wires UI events to it and applies saved preferences. Each UI setting change is pushed into the
 * service, mirrored into the preferences object and written to disk at once. The tier lives in
 * _subInfo and is rebuilt from the auth service's current session by login, upgrade polling,
 * tier-sync events and disconnect, and each of those paths refreshes the UI, the service and the
 * window title together.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using OpenCvSharp;
using MosaicCensorSystem.Detection;
using MosaicCensorSystem.UI;
using MosaicCensorSystem.UI.Wpf;
using MosaicCensorSystem.Services;
using MosaicCensorSystem.Utils;
using MosaicCensorSystem.Models;
using MosaicCensorSystem.Properties;

namespace MosaicCensorSystem
{
    /// <summary>
    /// 비타칩 검열 — 메인 애플리케이션 (WPF).
    /// </summary>
    public class MosaicApp
    {
        /// <summary>
        /// Root and _ui hold the same MainWindow instance. Root is the public handle and is used
        /// for dispatcher, title and ownership work, while _ui is used for the window's own update
        /// methods.
        /// </summary>
        public readonly MainWindow Root;
        private readonly MainWindow _ui;
        /// <summary>
        /// Stays null until InitializeAsync builds it, which is why the Closing handler and several
        /// event handlers reach it through null-conditional access.
        /// </summary>
        private CensorService censorService;
        private IxlaVioApiClient _apiClient;
        private AuthService _authService;
        private TierSyncService _tierSync;
        /// <summary>
        /// Replaced with a new object on every tier change rather than edited in place. After
        /// ResolveLoginAsync it is never null, because every branch of that method returns an
        /// instance.
        /// </summary>
        private SubscriptionInfo _subInfo;
        /// <summary>
        /// Assigned only in InitializeAsync step 4. SavePreferences does nothing while this is
        /// still null.
        /// </summary>
        private UserPrefs _prefs;
        /// <summary>
        /// Created in Run and closed once initialization succeeds. LogLoading and the login
        /// dialog's Owner depend on it during startup.
        /// </summary>
        private LoadingWindow _loadingWindow;   // 초기화 로딩 창

        /// <summary>
        /// 사용할 Application 인스턴스를 보장하면서 WPF MainWindow를 미리 생성합니다.
        /// </summary>
        public MosaicApp()
        {
            // A WPF Window cannot be created without an Application, so one is made here only if
            // none exists. The new instance becomes Application.Current, and Run later relies on
            // that.
            if (System.Windows.Application.Current == null)
            {
                var app = new System.Windows.Application();
                app.ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
            }
            // Created eagerly so the event wiring and preference calls during initialization have
            // a window to act on before it is shown.
            _ui = new MainWindow();
            Root = _ui;
            // Shutdown order: preferences are saved first, then tier sync is disposed, then the
            // service is stopped and disposed, and the window is disposed last. The
            // null-conditionals cover a window closed before initialization created those
            // services.
            Root.Closing += (s, e) =>
            {
                SavePreferences();
                _tierSync?.Dispose();
                censorService?.Stop();
                censorService?.Dispose();
                _ui.Dispose();
            };
        }

        /// <summary>로딩창에 상태 메시지를 표시하고 콘솔에도 출력합니다.</summary>
        private void LogLoading(string msg)
        {
            // Every startup status goes to the console and, while the loading window exists, to
            // its status text as well.
            Console.WriteLine($"[INIT] {msg}");
            _loadingWindow?.UpdateStatus(msg);
        }

        /// <summary>
        /// Startup runs in five steps: login, model load, service creation, preferences and tier,
        /// then live sync. An auth setup failure is swallowed and the app continues as free. A
        /// model load failure is rethrown, which makes InitializeWithLoadingAsync show an error and
        /// shut the app down.
        /// </summary>
        private async System.Threading.Tasks.Task InitializeAsync()
        {
            LogLoading(Strings.LoadingMeasuringBeta);

            // 1) 서버 API 클라이언트 + 로그인
            try
            {
                // If any of the three constructors throws, all three fields are reset to null so
                // later code sees one consistent "no server" state.
                _apiClient = new IxlaVioApiClient();
                _authService = new AuthService(_apiClient) { Log = _ui.LogMessage };
                _tierSync = new TierSyncService(_authService, _apiClient) { Log = _ui.LogMessage };
            }
            catch (Exception initEx)
            {
                Console.WriteLine($"[INIT] AuthService 생성 실패 (free 로 진행): {initEx.Message}");
                _apiClient = null;
                _authService = null;
                _tierSync = null;
            }
            // With _authService null, ResolveLoginAsync returns a free tier immediately. So this
            // line always yields a non-null result, and the console line after it can dereference
            // it.
            _subInfo = await ResolveLoginAsync();
            Console.WriteLine($"[INIT] 로그인 결과: {_subInfo.Tier} / {_subInfo.Email}");

            // 2) ONNX 모델 파일 로드
            LogLoading(Strings.LoadingMeasuringSize);
            MosaicProcessor preloadedProcessor;
            try
            {
                // The model is constructed on a thread-pool thread so the loading window keeps
                // repainting. The await then resumes on the UI thread, where the later UI calls
                // run.
                preloadedProcessor = await System.Threading.Tasks.Task.Run(() =>
                    new MosaicProcessor(Program.STANDARD_MODEL_PATH));
            }
            catch (Exception ex)
            {
                // 모델 로드 실패 — 진단 로그 기록 후 사용자 안내
                MosaicCensorSystem.Utils.DiagLog.Log("INIT", "모델 로드 실패", ex);
                _ui.LogMessage(Strings.LogAiModelLoadFailed);
                // The exception is rethrown after logging, so startup stops here and the failure
                // handler in InitializeWithLoadingAsync takes over.
                throw;
            }
            Console.WriteLine("[INIT] 모델 로드 완료");

            // 실행 방식 안내 — 로딩창에 가속기 상태 표시
            string provider = preloadedProcessor.CurrentExecutionProvider;
            // The provider name is classified for the loading text. A name starting with "CPU"
            // (any case) gets the warning, a name containing "CUDA" or "DirectML" gets the OK
            // message, and any other name also gets the warning. For example,
            // "CPUExecutionProvider" gives a warning and "DmlExecutionProvider" gives a warning
            // too, because the check needs the exact substring "DirectML".
            if (provider.StartsWith("CPU", StringComparison.OrdinalIgnoreCase))
                LogLoading(string.Format(Strings.LoadingAcceleratorWarn, provider));
            else if (provider.Contains("CUDA") || provider.Contains("DirectML"))
                LogLoading(string.Format(Strings.LoadingAcceleratorOk, provider));
            else
                LogLoading(string.Format(Strings.LoadingAcceleratorWarn, provider));
            // Holds the accelerator message on screen for 800 ms before the next status replaces
            // it.
            await System.Threading.Tasks.Task.Delay(800); // 경고/알림을 읽을 시간 확보

            // 3) CensorService 생성 (로딩창이 덮는 동안)
            LogLoading(Strings.LoadingConnectingCensor);
            // The service takes the already loaded processor. Later code reads the model and its
            // provider through censorService.Processor.
            censorService = new CensorService(_ui, _subInfo, preloadedProcessor);
            // The handlers wired here reference _prefs, which is only assigned a few lines below
            // in step 4.
            ConnectEvents();

            // The countdown overlay may be absent, so its RunningChanged hookup is skipped in that
            // case.
            if (censorService.CountdownOverlay != null)
            {
                censorService.CountdownOverlay.RunningChanged += running =>
                {
                    // The call is posted through the dispatcher, so SetCountdownRunning runs on
                    // the UI thread whichever thread raises RunningChanged.
                    Root.Dispatcher.BeginInvoke(new Action(() => _ui.SetCountdownRunning(running)));
                };
            }

            // 4) 구독 티어 및 환경 설정 반영 (로딩창이 덮는 동안 진행)
            LogLoading(Strings.LoadingCalculatingTier);
            _prefs = UserPreferences.Load();
            // Preferences are applied after the service exists, because ApplyPreferences pushes
            // every saved value into censorService as well as into the UI.
            ApplyPreferences(_prefs);

            _ui.UpdatePatreonStatus(_subInfo.Email, _subInfo.Tier);
            _ui.UpdateTierUI(_subInfo.Tier);
            _ui.UpdateGpuStatus(censorService.Processor.CurrentExecutionProvider);
            // The title shows the tier in upper case, so tier "plus" becomes "... PLUS Edition".
            Root.Title = $"IxlaVio - {_subInfo.Tier.ToUpper()} Edition";

            // 5) 실시간 구독 동기화 서비스 시작
            if (_tierSync != null)
            {
                // Handlers are attached before Start so that no tier change or notification raised
                // by the first sync is missed.
                _tierSync.TierChanged += OnTierChanged;
                _tierSync.NotificationReceived += OnNotificationReceived;
                _tierSync.Start();
            }

            // OBB 모델이 없으면 라디오 버튼 비활성화
            if (string.IsNullOrEmpty(Program.OBB_MODEL_PATH))
            {
                _ui.LogMessage(Strings.LogObbNotInstalled);
                _ui.SetObbModelAvailable(false);
            }
        }

        // ════════════════════════════════════════════════════
        //  이벤트 처리 메서드들
        // ════════════════════════════════════════════════════

        /// <summary>Windows 바이오스 시리얼 기반 SHA256 하드웨어 ID (서버용)</summary>
        public static string GetHardwareId()
        {
            // Reads the BIOS serial number through WMI, appends a fixed suffix, and hashes the
            // UTF-8 bytes with SHA-256. It returns the first 16 characters of the Base64 text. A
            // 32-byte hash encodes to 44 Base64 characters, so the substring is always in range.
            // The first object with a non-empty serial wins. No serial or any exception gives
            // "UNKNOWN".
            try
            {
                using var searcher = new System.Management.ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BIOS");
                foreach (var obj in searcher.Get())
                {
                    string serial = obj["SerialNumber"]?.ToString() ?? "";
                    if (!string.IsNullOrEmpty(serial))
                    {
                        using var sha = System.Security.Cryptography.SHA256.Create();
                        byte[] hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(serial + "IxlaVio_HWID"));
                        return Convert.ToBase64String(hash).Substring(0, 16);
                    }
                }
            }
            catch { }
            return "UNKNOWN";
        }

        /// <summary>[v5.1] 박스 확장 설정 창 — 검열 실행 중에도 누를 수 있도록 비활성화 없음</summary>
        private void OnBboxExpandSetupRequested()
        {
            // With no current target classes there is nothing to configure, so no dialog opens.
            var currentClasses = _ui.GetCurrentTargetClasses();
            if (currentClasses == null || currentClasses.Length == 0) return;

            // The dialog reads each class's starting values from the processor. Every change
            // pushes a (class, horizontal, vertical) tuple to the service right away and stores it
            // as the text "h,v", which is the format ApplyPreferences parses back at startup.
            var dlg = new UI.Wpf.BboxExpandWindow(
                currentClasses,
                getInitial: cls => censorService.Processor.GetPerTargetBboxExpand(cls),
                onLiveUpdate: (cls, h, v) =>
                {
                    // MosaicProcessor에 즉시 반영
                    censorService.UpdateSetting("PerTargetBboxExpand", (cls, h, v));
                    // 저장
                    if (_prefs != null)
                    {
                        // Created on first use, because older preference files may not contain
                        // this dictionary.
                        _prefs.PerTargetBboxExpand ??= new Dictionary<string, string>();
                        _prefs.PerTargetBboxExpand[cls] = $"{h},{v}";
                        SavePreferences();
                    }
                }
            );
            // The window is prepared (ownership and placement) by the main window before the modal
            // ShowDialog call blocks until it closes.
            _ui.PrepareOwnedWindow(dlg);
            dlg.ShowDialog();
        }

        /// <summary>
        /// Started fire-and-forget after startup. Every exception is swallowed, so a failed update
        /// check never affects the running app. A null result means no newer version.
        /// </summary>
        private async System.Threading.Tasks.Task CheckForUpdatesAsync()
        {
            try
            {
                var update = await UpdateChecker.CheckAsync();
                if (update == null) return;
                var info = update.Value;

                _ui.LogMessage(string.Format(Strings.LogUpdateAvailable, "5.6.0", info.Version));
                _ui.LogMessage(string.Format(Strings.LogUpdateDownload, info.Url));

                // The message box is posted to the dispatcher so it opens on the UI thread with
                // Root as its owner.
                Root.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // A Korean UI culture gets the Korean changelog and any other culture gets the
                    // English one. A missing changelog becomes an empty string before formatting.
                    string culture = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
                    string changes = culture == "ko" ? info.ChangelogKo : info.ChangelogEn;
                    if (changes == null) changes = "";
                    string message = string.Format(Strings.MsgUpdateAvailableText, "5.6.0", info.Version, changes);
                    var result = MessageBox.Show(Root, message,
                        Strings.MsgUpdateAvailableCaption,
                        MessageBoxButton.YesNo, MessageBoxImage.Information);
                    // The download link opens only when the user answers Yes and a URL exists.
                    // UseShellExecute passes it to the system's default handler, and a failure to
                    // launch is ignored.
                    if (result == MessageBoxResult.Yes && !string.IsNullOrEmpty(info.Url))
                    {
                        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = info.Url, UseShellExecute = true }); }
                        catch { }
                    }
                }));
            }
            catch { }
        }

        /// <summary>
        /// Each setting handler follows the same pattern: push the value into the service under a
        /// string key, mirror it into _prefs, then save the whole preferences file. A change
        /// therefore takes effect and persists at once.
        /// </summary>
        private void ConnectEvents()
        {
            // 버튼
            _ui.StartClicked += censorService.Start;
            _ui.StopClicked += censorService.Stop;
            _ui.CaptureAndSaveClicked += censorService.CaptureAndSave;

            // 환경 설정 동적 적용 + 저장
            _ui.StickerToggled += (val) =>
            {
                // The service and _prefs are updated before saving, so the file always matches the
                // live setting.
                censorService.UpdateSetting("EnableStickers", val);
                _prefs.EnableStickers = val;
                SavePreferences();
            };
            _ui.CaptionToggled += (val) =>
            {
                censorService.UpdateSetting("EnableCaptions", val);
                _prefs.EnableCaptions = val;
                SavePreferences();
            };
            _ui.CensorTypeChanged += (type) =>
            {
                censorService.UpdateSetting("CensorType", type);
                // The enum is stored by name, which is the form Enum.TryParse in ApplyPreferences
                // reads back.
                _prefs.CensorType = type.ToString();
                SavePreferences();
            };
            _ui.StrengthChanged += (val) =>
            {
                censorService.UpdateSetting("Strength", val);
                _prefs.Strength = val;
                SavePreferences();
            };
            _ui.ConfidenceChanged += (val) =>
            {
                censorService.UpdateSetting("Confidence", val);
                _prefs.Confidence = val;
                SavePreferences();
            };
            _ui.TargetsChanged += (targets) =>
            {
                censorService.UpdateSetting("Targets", targets);
                _prefs.CensorTargets = targets;
                SavePreferences();
            };
            _ui.ReverseTargetsChanged += (targets) =>
            {
                censorService.UpdateSetting("ReverseTargets", targets);
                _prefs.ReverseCensorTargets = targets;
                SavePreferences();
            };

            // v5.2: UI 반투명도 환경 설정
            _ui.UiOpacityChanged += (percent) =>
            {
                // This setting only affects the UI and persistence, so nothing is sent to the
                // service. The handler returns before preferences exist.
                if (_prefs == null) return;
                _prefs.UiOpacityPercent = percent;
                SavePreferences();
            };

            // ✨ 캡처 시 확장 박스: 대상별 설정
            _ui.BboxExpandSetupRequested += OnBboxExpandSetupRequested;

            // Null hotkeys are stored as empty strings, so the saved file never holds nulls for
            // these five fields.
            _ui.HotkeysChanged += (start, stop, capture, reverseCensor, countdown) =>
            {
                if (_prefs == null) return;
                _prefs.HotkeyStart = start ?? "";
                _prefs.HotkeyStop = stop ?? "";
                _prefs.HotkeyCapture = capture ?? "";
                _prefs.HotkeyReverseCensor = reverseCensor ?? "";
                _prefs.HotkeyCountdown = countdown ?? "";
                SavePreferences();
                _ui.LogMessage($"단축키 저장: 시작={start}, 중지={stop}, 캡처={capture}, 리버스 검열={reverseCensor}, 카운트다운={countdown}");
            };

            // The service gets the new configuration first. Persisting it needs _prefs, so before
            // preferences exist only the live setting changes.
            _ui.TargetStickerConfigChanged += (target, enabled, pngs) =>
            {
                censorService.SetTargetStickerConfig(target, enabled, pngs);
                if (_prefs == null) return;

                _prefs.TargetStickerPaths ??= new Dictionary<string, List<string>>();
                // An empty or null image list removes the target's entry instead of saving an
                // empty list. A non-empty list is stored as a copy, so later changes to the
                // caller's list do not leak into _prefs.
                if (pngs == null || pngs.Count == 0)
                    _prefs.TargetStickerPaths.Remove(target);
                else
                    _prefs.TargetStickerPaths[target] = new List<string>(pngs);

                SavePreferences();
                // 대상별 스티커 이미지 목록을 UI에 다시 반영
                _ui.SetInitialTargetStickerPaths(_prefs.TargetStickerPaths);
            };

            // ─── ★★★ 오버레이 제로 확률 ★★★ ───
            _ui.ZeroProbabilityChanged += (val) =>
            {
                if (_prefs == null) return;
                // Clamped to 0–100 before it is stored or applied. For example, 150 becomes 100
                // and -5 becomes 0.
                int clamped = Math.Max(0, Math.Min(100, val));
                _prefs.ZeroProbability = clamped;
                SavePreferences();
                if (censorService?.CountdownOverlay != null)
                    censorService.CountdownOverlay.ZeroProbability = clamped;
            };

            // ─── ★★★ 카운트다운 중 자막 출력 (v5.3.29) ★★★ ───
            _ui.SuppressCaptionsDuringCountdownChanged += (suppress) =>
            {
                if (_prefs == null) return;
                _prefs.SuppressCaptionsDuringCountdown = suppress;
                SavePreferences();
                // Written only when the service exists, so a change made before initialization is
                // kept in _prefs alone.
                if (censorService != null)
                    censorService.SuppressCaptionsDuringCountdown = suppress;
            };

            // ─── ★★★ 카운트다운 ★★★ ───
            _ui.CountdownTriggered += () =>
            {
                // Plus 전용
                string curTier = _subInfo?.Tier;
                // The countdown needs the exact lowercase tier "plus". Any other tier, or a
                // missing subscription, makes the trigger do nothing.
                if (curTier != "plus") { return; }
                var ov = censorService?.CountdownOverlay;
                if (ov == null || !ov.IsAvailable) { return; }

                // The same trigger toggles: it cancels a running countdown or starts a stopped
                // one.
                if (ov.IsRunning) ov.Cancel();
                else ov.Start();
            };

            // 오버레이 타이밍 변경 시 저장
            _ui.CountdownIntervalChanged += (minSec, maxSec) =>
            {
                if (_prefs == null) return;
                // The minimum is clamped to 1–60 seconds and the maximum to the range from the
                // minimum up to 60. For example, (0, 90) becomes (1, 60) and (20, 5) becomes (20,
                // 20). Both are sent to the overlay in milliseconds.
                int clampedMin = Math.Max(1, Math.Min(60, minSec));
                int clampedMax = Math.Max(clampedMin, Math.Min(60, maxSec));
                _prefs.CountdownMinIntervalSec = clampedMin;
                _prefs.CountdownMaxIntervalSec = clampedMax;
                SavePreferences();
                if (censorService?.CountdownOverlay != null)
                {
                    censorService.CountdownOverlay.MinIntervalMs = clampedMin * 1000;
                    censorService.CountdownOverlay.MaxIntervalMs = clampedMax * 1000;
                }
            };
            _ui.BlackedToggled += (enabled) =>
            {
                // The change is applied to the service only and is not saved to preferences.
                censorService.SetBlackedEnabled(enabled);
                _ui.LogMessage(enabled
                    ? Strings.LogBlackedOn
                    : Strings.LogBlackedOff);
            };


            _ui.SafeZoneTargetsChanged += (targets) =>
            {
                censorService.SetSafeZoneTargets(targets);
                // Stored as a list copy of the incoming targets so the preference file has its own
                // collection.
                _prefs.SafeZoneTargets = targets.ToList();
                SavePreferences();
            };
            // GPU 상태 클릭
            _ui.GpuStatusClicked += () =>
            {
                var result = MosaicCensorSystem.Helpers.GpuDetector.Detect();
                string currentEp = censorService?.Processor?.CurrentExecutionProvider;
                // The WinForms dialog is disposed when the handler ends, after its modal loop
                // returns.
                using var dlg = new MosaicCensorSystem.UI.GpuStatusForm(result, currentEp);
                Root.PrepareWinFormsDialog(dlg);
                dlg.ShowDialog();
            };

            // Standard / Oriented(OBB) 라디오버튼 변경
            _ui.ModelTypeChanged += async (isObb) =>
            {
                var modelDef = isObb ? ModelRegistry.Oriented : ModelRegistry.Standard;
                string newModelPath = isObb ? Program.OBB_MODEL_PATH : Program.STANDARD_MODEL_PATH;
                // The switch needs a non-empty path that also exists on disk. Otherwise only a log
                // line is written and the current model stays loaded.
                bool modelFileExists = !string.IsNullOrEmpty(newModelPath) && System.IO.File.Exists(newModelPath);

                // 모델 미설치 → 경고
                if (!modelFileExists)
                {
                    _ui.LogMessage(Strings.LogModelNotInstalled);
                    return;
                }

                // 모델 칩 교체 (일반 라디오 변경 시)
                string chipName = isObb ? Strings.ChipPrecision : Strings.ChipStandard;
                _ui.ShowModelSwitchOverlay(true, chipName);
                _ui.LogMessage(string.Format(Strings.LogChipSwitching, chipName));

                // A disabled Start button is taken to mean censoring is currently running.
                bool wasRunning = !_ui.IsStartEnabled();
                // Censoring is stopped before the swap and is not restarted afterwards. The log
                // line after a successful switch tells the user it is idle.
                if (wasRunning) censorService.Stop();

                await System.Threading.Tasks.Task.Delay(500);

                bool success;
                try
                {
                    // SwitchModel runs off the UI thread. If it throws, the overlay is hidden and
                    // the handler returns without touching the radio selection or the target list.
                    success = await System.Threading.Tasks.Task.Run(() =>
                        censorService.Processor.SwitchModel(newModelPath, isObb));
                }
                catch (Exception ex)
                {
                    _ui.ShowModelSwitchOverlay(false);
                    _ui.LogMessage(string.Format(Strings.LogChipSwitchFailed, ex.Message));
                    return;
                }

                _ui.ShowModelSwitchOverlay(false);

                if (success)
                {
                    _ui.LogMessage(string.Format(Strings.LogChipSwitchDone, chipName));
                    // The target checkboxes are rebuilt from the new model's class list, because
                    // the two models define different classes.
                    _ui.RebuildTargetCheckboxes(modelDef.Classes);
                    if (wasRunning) _ui.LogMessage(Strings.LogModelSwitchedIdle);
                }
                else
                {
                    _ui.LogMessage(Strings.LogChipSwitchFailedRestart);
                    // When the switch reports failure, the radio selection goes back to the other
                    // option so the UI matches the model that is still loaded.
                    _ui.SetModelSelection(!isObb);
                }
            };

            // 패트리온 계정 연결
            _ui.PatreonConnectRequested += OnPatreonConnect;

            // 패트리온 연결 해제
            _ui.PatreonDisconnectRequested += OnPatreonDisconnect;

            // PLUS 업그레이드 요청
            _ui.UpgradeRequested += OnUpgradeRequested;

            // 언어 설정 변경
            _ui.LanguageChanged += (langDisplay) =>
            {
                // The display name is turned into a language code, and that code is what gets
                // stored and passed to the countdown overlay.
                string code = LanguageCodes.DisplayToCode(langDisplay);
                _prefs.Language = code;
                censorService?.SetCountdownLanguage(code);
                SavePreferences();
            };
        }

        // ─────────────────────────────────────────────────────
        //  환경 설정 적용
        // ─────────────────────────────────────────────────────

        private void ApplyPreferences(UserPrefs prefs)
        {
            // An empty or unknown stored name fails to parse, which leaves both the service and
            // the UI at their current censor type.
            if (Enum.TryParse<CensorType>(prefs.CensorType, out var ct))
            {
                censorService.UpdateSetting("CensorType", ct);
                _ui.SetCensorTypeSelection(ct);
            }
            
            censorService.UpdateSetting("Strength", prefs.Strength);
            censorService.UpdateSetting("Confidence", prefs.Confidence);
            _ui.SetStrength(prefs.Strength);
            _ui.SetConfidence(prefs.Confidence);
            censorService.UpdateSetting("BboxExpand", prefs.BboxExpandPercent);
            _ui.SetHotkeys(prefs.HotkeyStart, prefs.HotkeyStop, prefs.HotkeyCapture, prefs.HotkeyReverseCensor, prefs.HotkeyCountdown);

            // v5.1: 클래스별 개별 확장값 로드 (string "h,v" → int tuple)
            if (prefs.PerTargetBboxExpand != null)
            {
                // Each saved "h,v" value is split and parsed. For example, "10,5" applies (10, 5).
                // An entry that is null, has any other number of parts, or is not an integer, such
                // as "10" or "a,3", is skipped.
                foreach (var kvp in prefs.PerTargetBboxExpand)
                {
                    var parts = kvp.Value?.Split(',');
                    if (parts != null && parts.Length == 2 &&
                        int.TryParse(parts[0], out int eh) && int.TryParse(parts[1], out int ev))
                    {
                        censorService.UpdateSetting("PerTargetBboxExpand", (kvp.Key, eh, ev));
                    }
                }
            }
            
            if (prefs.CensorTargets != null && prefs.CensorTargets.Count > 0)
            {
                // Only saved names that exist in the loaded model's class list are applied, chosen
                // by whether the processor is in oriented mode. If no names survive the filter,
                // the service and UI keep their defaults.
                var currentClasses = new HashSet<string>(censorService.Processor.isObbMode ? ModelRegistry.Oriented.Classes : ModelRegistry.Standard.Classes);
                var validTargets = prefs.CensorTargets.Where(t => currentClasses.Contains(t)).ToList();
                if (validTargets.Count > 0)
                {
                    censorService.UpdateSetting("Targets", validTargets);
                    _ui.SetCensorTargets(validTargets);
                }
            }

            if (prefs.ReverseCensorTargets != null && prefs.ReverseCensorTargets.Count > 0)
            {
                var currentClasses = new HashSet<string>(censorService.Processor.isObbMode ? ModelRegistry.Oriented.Classes : ModelRegistry.Standard.Classes);
                var validTargets = prefs.ReverseCensorTargets.Where(t => currentClasses.Contains(t)).ToList();
                if (validTargets.Count > 0)
                {
                    censorService.UpdateSetting("ReverseTargets", validTargets);
                    _ui.SetReverseTargets(validTargets);
                }
            }

            // Safe-zone targets follow the same filter against the current model's classes and are
            // passed on as a set.
            if (prefs.SafeZoneTargets != null && prefs.SafeZoneTargets.Count > 0)
            {
                var currentClasses = new HashSet<string>(censorService.Processor.isObbMode ? ModelRegistry.Oriented.Classes : ModelRegistry.Standard.Classes);
                var validSafe = prefs.SafeZoneTargets.Where(t => currentClasses.Contains(t)).ToHashSet();
                if (validSafe.Count > 0)
                {
                    censorService.SetSafeZoneTargets(validSafe);
                    _ui.SetSafeZoneTargets(validSafe);
                }
            }

            censorService.UpdateSetting("EnableStickers", prefs.EnableStickers);
            censorService.UpdateSetting("EnableCaptions", prefs.EnableCaptions);
            _ui.SetFeatureToggles(prefs.EnableStickers, prefs.EnableCaptions);
            _ui.SetUiOpacityPercent(prefs.UiOpacityPercent);

            // Only image files that still exist are enabled for a target. A target whose files are
            // all gone is not configured in the service, but the UI still receives the full saved
            // map, missing paths included.
            if (prefs.TargetStickerPaths != null && prefs.TargetStickerPaths.Count > 0)
            {
                foreach (var kvp in prefs.TargetStickerPaths)
                {
                    string target = kvp.Key;
                    List<string> savedPngs = kvp.Value ?? new List<string>();
                    var validPngs = savedPngs.Where(System.IO.File.Exists).ToList();
                    if (validPngs.Count > 0)
                        censorService.SetTargetStickerConfig(target, true, validPngs);
                }
                // 대상별 스티커 이미지 목록을 UI에 반영
                _ui.SetInitialTargetStickerPaths(prefs.TargetStickerPaths);
            }

            // ─── ★★★ 오버레이 제로 확률 적용 ★★★ ───
            int zeroProb = Math.Max(0, Math.Min(100, prefs.ZeroProbability));
            _ui.SetZeroProbability(zeroProb);
            if (censorService?.CountdownOverlay != null)
                censorService.CountdownOverlay.ZeroProbability = zeroProb;

            // ─── ★★★ 카운트다운 중 자막 출력 적용 (v5.3.29) ★★★ ───
            _ui.SetSuppressCaptionsDuringCountdown(prefs.SuppressCaptionsDuringCountdown);
            if (censorService != null)
                censorService.SuppressCaptionsDuringCountdown = prefs.SuppressCaptionsDuringCountdown;

            // ─── ★★★ 오버레이 타이밍 초기 로드 ★★★ ───
            int minSec = Math.Max(1, Math.Min(60, prefs.CountdownMinIntervalSec));
            int maxSec = Math.Max(minSec, Math.Min(60, prefs.CountdownMaxIntervalSec));
            _ui.SetCountdownInterval(minSec, maxSec);
            if (censorService?.CountdownOverlay != null)
            {
                censorService.CountdownOverlay.MinIntervalMs = minSec * 1000;
                censorService.CountdownOverlay.MaxIntervalMs = maxSec * 1000;
            }

            // ─── ★★★ 언어 설정 적용 ★★★ ───
            if (!string.IsNullOrEmpty(prefs.Language))
            {
                // The stored code is normalized first, and the display name is derived from that
                // normalized code so the overlay and the selector agree.
                string normalizedCode = LanguageCodes.Resolve(prefs.Language);
                censorService?.SetCountdownLanguage(normalizedCode);
                _ui.SetLanguage(LanguageCodes.CodeToDisplay(normalizedCode));
            }
            
            _ui.LogMessage(Strings.LogPrefsLoaded);
        }

        /// <summary>
        /// The whole preferences object is written on every call. Calls made before preferences are
        /// loaded are ignored.
        /// </summary>
        private void SavePreferences()
        {
            if (_prefs == null) return;
            UserPreferences.Save(_prefs);
        }

        // ════════════════════════════════════════════════════
        //  실행
        // ════════════════════════════════════════════════════

        /// <summary>
        /// 로딩 창으로 WPF 메시지 루프를 시작합니다.
        ///
        /// 초기화 중에는 ShutdownMode 가 OnExplicitShutdown 이므로 로딩 창을 닫아도
        /// 앱이 종료되지 않으며, 초기화가 끝나면 MainWindow 로 전환됩니다.
        /// </summary>
        public void Run()
        {
            // Run depends on the Application created in the constructor and fails at once if none
            // exists.
            var app = System.Windows.Application.Current
                ?? throw new InvalidOperationException("WPF Application이 초기화되지 않았습니다.");

            _loadingWindow = new LoadingWindow();
            // Initialization waits for ContentRendered so the loading window is on screen before
            // any work or login dialog starts.
            _loadingWindow.ContentRendered += async (s, e) =>
                await InitializeWithLoadingAsync();

            // Blocks inside the WPF message loop until the application shuts down.
            app.Run(_loadingWindow);
        }

        /// <summary>
        /// ContentRendered(로딩창 실제 렌더링 완료 후) 에서 초기화를 실행합니다.
        /// InitializeAsync() 진행 중에는 로딩창이 계속 표시되며, 완료 시 닫힙니다.
        /// </summary>
        private async System.Threading.Tasks.Task InitializeWithLoadingAsync()
        {
            // Any exception from InitializeAsync, including the rethrown model load failure,
            // reaches the catch below.
            try
            {
                // 로딩창에 모델/서버 초기화 상태 표시 후 백그라운드에서 초기화
                await InitializeAsync();

                // 로딩창 닫기 전에 MainWindow를 Show() 해서 대체 창 확보
                Root.Show();
                // The main window is shown before the loading window closes, so there is always an
                // open window during the switch.
                _loadingWindow.Close();

                // 정상 동작 — 이제부터는 MainWindow 가 닫히면 앱 종료
                System.Windows.Application.Current.ShutdownMode = System.Windows.ShutdownMode.OnLastWindowClose;
                // Shutdown mode and MainWindow change only after initialization succeeds. From
                // here on, closing the main window ends the app.
                System.Windows.Application.Current.MainWindow = Root;

                // The task is discarded on purpose. CheckForUpdatesAsync catches all of its own
                // exceptions.
                _ = CheckForUpdatesAsync();
            }
            catch (Exception ex)
            {
                MosaicCensorSystem.Utils.DiagLog.Log("INIT", "초기화 실패 — 앱을 종료합니다", ex);
                MessageBox.Show(
                    Strings.MsgInitFailedText,
                    Strings.MsgInitFailedCaption,
                    MessageBoxButton.OK, MessageBoxImage.Error);
                // Shutdown is explicit because OnExplicitShutdown is still in effect on this path.
                System.Windows.Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// 패트리온 로그인 처리.
        ///
        /// 시작 시 우선순위:
        ///   1) 로컬 토큰이 살아있으면 세션 복원 시도
        ///   2) 실패하면 PatreonLoginWindow 모달 표시 → 로그인
        ///   3) 사용자가 "로그인 없이 시작" 누르면 free 등급
        ///
        /// 로그인 모달 창은 LoadingWindow 를 Owner 로 지정해 그 위에 띄운다.
        /// </summary>
        private async System.Threading.Tasks.Task<SubscriptionInfo> ResolveLoginAsync()
        {
            // Without an auth service there is no login at all, and the app starts as free with an
            // empty email.
            if (_authService == null)
                return new SubscriptionInfo { Tier = "free", Email = "" };

            // 1) 세션 복원 시도 (15초 타임아웃)
            bool restored = false;
            try
            {
                LogLoading(Strings.LoadingRestoringSession);
                // Session restore is cancelled after 15 seconds. A timeout or any other exception
                // counts as a failed restore and leads to the login window.
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(15));
                restored = await _authService.RestoreSessionAsync(cts.Token);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[INIT] 세션 복원 실패 → 로그인 화면으로: {ex.Message}");
                restored = false;
            }
            // A restore counts only when it reports success and a current session is also present.
            if (restored && _authService.Current != null)
            {
                Console.WriteLine($"[INIT] 세션 복원 성공: {_authService.Current.Email} ({_authService.Current.Tier})");
                return SessionToSubInfo(_authService.Current);
            }

            // 2) 로그인 창 표시 (모달, UI 스레드)
            var dlg = new PatreonLoginWindow(_authService);
            // The login dialog is owned by the loading window so it stays above it. ShowDialog
            // blocks the rest of startup until the dialog closes.
            dlg.Owner = _loadingWindow; // LoadingWindow 위에 표시
            var dlgResult = dlg.ShowDialog();
            // ShowDialog returns a nullable bool. Only an explicit true together with a result
            // counts as a login, and anything else falls through to free.
            if (dlgResult == true && dlg.Result != null)
            {
                Console.WriteLine($"[INIT] 수동 로그인 성공: {dlg.Result.Email} ({dlg.Result.Tier})");
                return dlg.Result;
            }

            // 3) 로그인 없이 시작 → free
            Console.WriteLine("[INIT] 로그인 건너뛰기 → free");
            return new SubscriptionInfo { Tier = "free", Email = "" };
        }

        // ════════════════════════════════════════════════════
        //  관리자 이메일 해시 화이트리스트
        // ════════════════════════════════════════════════════
        // 관리자 이메일의 SHA256 해시(소문자 hex)만 보관. 평문 이메일은 EXE 어디에도 남지 않음.
        // 로그인한 이메일을 동일 방식으로 해시해 비교 → 일치 시 plus 부여.
        //
        // 새 관리자 추가: PowerShell 로
        //   [BitConverter]::ToString([System.Security.Cryptography.SHA256]::Create().ComputeHash([Text.Encoding]::UTF8.GetBytes("admin@example.com"))).Replace("-","").ToLower()
        // 결과 hex 64자를 목록에 추가.
        private static readonly HashSet<string> AdminEmailHashes = new(StringComparer.Ordinal)
        {
            "7dab67265684c62c354edd1087cf38a2e139249cf86e91ba441a2ce437fdf2f3",
        };

        private static bool IsAdminEmail(string email)
        {
            if (string.IsNullOrEmpty(email)) return false;
            using var sha = System.Security.Cryptography.SHA256.Create();
            byte[] hashBytes = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(email.ToLowerInvariant()));
            string hash = System.BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant();
            return AdminEmailHashes.Contains(hash);
        }

        /// <summary>
        /// 세션(SessionToken) → SubscriptionInfo 변환.
        /// 화이트리스트(해시) 매칭 시 tier=plus 강제 부여.
        /// </summary>
        private static SubscriptionInfo SessionToSubInfo(SessionTokenStore.StoredSession s)
        {
            // A null session gives an empty email and the free tier, so callers can pass the auth
            // service's current session without checking it first.
            string email = s?.Email ?? "";
            string tier = s?.Tier ?? "free";

            // 관리자 이메일 해시 매칭 시 서버 응답 무시하고 plus 강제 부여.
            if (IsAdminEmail(email)) tier = "plus";

            // A matching admin hash overrides the tier from the session. ExpiresAt is set to 30
            // days from the local current time and does not come from the session.
            return new SubscriptionInfo
            {
                // ✨ [v5.2-patch16] User ID (UUID) 지원
                Id = s?.UserId,
                Email = email,
                Tier = tier,
                // 만료일은 30일 후로 가정.
                ExpiresAt = DateTime.Now.AddDays(30),
            };
        }

        /// <summary>
        /// 패트리온 계정 연결 핸들러.
        ///   - AuthService.LoginAsync 로 로그인 처리
        ///   - 성공 시 티어/UI 즉시 갱신 + 업그레이드 대기 모드 진입
        /// </summary>
        private async System.Threading.Tasks.Task OnPatreonConnect()
        {
            // Exceptions from the login flow are caught and reported as a failed login, because
            // callers such as the upgrade handler await this method.
            try
            {
                if (_authService == null)
                {
                    _ui.LogMessage(Strings.LogPatreonNoConfig);
                    return;
                }

                _ui.LogMessage(Strings.LogPatreonLoginStart);
                // The default token means the login waits with no timeout. Progress messages go to
                // the UI log.
                bool loginOk = await _authService.LoginAsync(
                    msg => _ui.LogMessage(msg), default);
                if (!loginOk || _authService.Current == null)
                {
                    _ui.LogMessage(Strings.LogPatreonLoginFailed);
                    return;
                }

                // SessionToSubInfo 안에서 화이트리스트 해시 매칭 시 tier=plus 강제 부여
                _subInfo = SessionToSubInfo(_authService.Current);
                _ui.UpdatePatreonStatus(_subInfo.Email, _subInfo.Tier);
                _ui.UpdateTierUI(_subInfo.Tier);
                censorService.UpdateTier(_subInfo);
                Root.Title = $"IxlaVio - {_subInfo.Tier.ToUpper()} Edition";

                _ui.LogMessage(string.Format(Strings.LogPatreonConnected,
                    _subInfo.Email, _subInfo.Tier.ToUpper()));

                // After a fresh connection the sync service is asked to watch closely for a tier
                // upgrade.
                _tierSync?.EnterUpgradePendingMode();
            }
            catch (Exception)
            {
                _ui.LogMessage(Strings.LogPatreonLoginFailed);
            }
        }

        /// <summary>PLUS 업그레이드 요청 핸들러 — 결제 페이지를 열고 서버 결제 확인을 시작.</summary>
        private async System.Threading.Tasks.Task OnUpgradeRequested(string targetTier)
        {
            try
            {
                // Only "patreon" (any case) asks for that tier. Every other value, including null,
                // asks for "plus".
                string requestedTier = string.Equals(targetTier, "patreon", StringComparison.OrdinalIgnoreCase)
                    ? "patreon"
                    : "plus";
                if (_authService == null || _apiClient == null)
                {
                    _ui.LogMessage(Strings.LogPatreonNoConfig);
                    return;
                }

                // A session must exist before checkout. If none does, the connect flow runs first
                // and the upgrade stops if a session still does not exist afterwards.
                if (_authService.Current == null || string.IsNullOrEmpty(_authService.GetSessionToken()))
                {
                    _ui.LogMessage("Patreon 결제 전 앱에 계정을 먼저 연결합니다. 결제한 Patreon 계정과 같은 계정으로 로그인해주세요.");
                    await OnPatreonConnect();
                    if (_authService.Current == null || string.IsNullOrEmpty(_authService.GetSessionToken()))
                    {
                        _ui.LogMessage("Patreon 계정 연결이 완료되지 않아 결제 페이지를 열지 않았습니다.");
                        return;
                    }
                }

                // The tier is re-read from the session so the checks below use current data, not a
                // stale _subInfo.
                _subInfo = SessionToSubInfo(_authService.Current);
                // A plus user is never upgraded again. A patreon user asking for patreon stops,
                // but a patreon user asking for plus goes on.
                if (string.Equals(_subInfo?.Tier, "plus", StringComparison.OrdinalIgnoreCase))
                {
                    _ui.LogMessage("이미 PLUS 등급이 활성화되어 있습니다.");
                    return;
                }
                if (string.Equals(_subInfo?.Tier, "patreon", StringComparison.OrdinalIgnoreCase)
                    && requestedTier == "patreon")
                {
                    _ui.LogMessage("이미 PATREON 등급이 활성화되어 있습니다.");
                    return;
                }

                string deepLink = null;
                UpgradeStartResponse upgradeStart = null;
                try
                {
                    // The server may return a checkout link and an upgrade session id. Both stay
                    // null if the call fails.
                    upgradeStart = await _apiClient.StartUpgradeAsync(
                        _authService.GetSessionToken(),
                        requestedTier);
                    deepLink = upgradeStart?.DeepLink;
                }
                catch (System.Net.Http.HttpRequestException ex) when (ex.Message.Contains("(401)"))
                {
                    Console.WriteLine($"[Upgrade] session expired: {ex.Message}");
                    await _authService.LogoutAsync();
                    _subInfo = new SubscriptionInfo { Tier = "free", Email = "" };
                    _ui.UpdatePatreonStatus("", "free");
                    _ui.UpdateTierUI("free");
                    censorService.UpdateTier(_subInfo);
                    Root.Title = "IxlaVio - FREE Edition";
                    _ui.LogMessage("Patreon 세션이 만료되었습니다. 같은 Patreon 계정으로 다시 연결한 뒤 업그레이드를 시도해주세요.");
                    return;
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[Upgrade] /upgrade/start 실패, 기본 링크로 폴백: {ex.Message}");
                    _ui.LogMessage($"{requestedTier.ToUpper()} 업그레이드 세션 생성에 실패했습니다. 연결된 Patreon 계정 기준으로 결제 페이지를 엽니다.");
                }

                // Used whenever the server gave no link, whether the call failed or returned an
                // empty one.
                if (string.IsNullOrEmpty(deepLink))
                {
                    deepLink = "https://www.patreon.com/c/examplecreator/membership";
                }

                try
                {
                    // UseShellExecute hands the link to the system's default browser. If the
                    // launch fails, the link is written to the log for manual use.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(deepLink)
                    {
                        UseShellExecute = true
                    });
                    _ui.LogMessage($"🌐 {requestedTier.ToUpper()} 결제 페이지를 열었습니다. 결제 완료 후 같은 Patreon 계정의 앱 연결 상태를 기준으로 등급이 자동 반영됩니다.");
                }
                catch (Exception ex)
                {
                    _ui.LogMessage($"⚠️ 브라우저를 열 수 없습니다: {ex.Message}");
                    _ui.LogMessage($"   수동으로 접속하세요: {deepLink}");
                }

                // Pending mode starts in every case. Per-session polling starts only when the
                // server returned an upgrade session id.
                _tierSync?.EnterUpgradePendingMode();
                if (!string.IsNullOrWhiteSpace(upgradeStart?.UpgradeSessionId))
                {
                    // Recording the newest session id here makes any older watcher loop exit at
                    // its next check.
                    _activeUpgradeSessionId = upgradeStart.UpgradeSessionId;
                    _ = WatchUpgradeStatusAsync(
                        upgradeStart.UpgradeSessionId,
                        requestedTier,
                        upgradeStart.PollIntervalMs,
                        upgradeStart.PollUntil);
                }
                else
                {
                    _ui.LogMessage("업그레이드 확인 세션이 없어 기본 동기화로 구독 반영을 확인합니다.");
                }
            }
            catch (Exception ex)
            {
                _ui.LogMessage($"⚠️ 업그레이드 처리 실패: {ex.Message}");
            }
        }

        /// <summary>
        /// Read by each running watch loop across awaits. Writing a new upgrade session id is how a
        /// newer request stops the older loops.
        /// </summary>
        private volatile string _activeUpgradeSessionId;

        private async System.Threading.Tasks.Task WatchUpgradeStatusAsync(
            string upgradeSessionId,
            string requestedTier,
            int pollIntervalMs,
            long pollUntil)
        {
            // The server's poll interval is bounded. A value of zero or less becomes 5000 ms, and
            // the result is clamped to 2000–15000 ms. For example, 500 becomes 2000, 0 becomes
            // 5000 and 60000 becomes 15000.
            int intervalMs = Math.Min(15000, Math.Max(2000, pollIntervalMs <= 0 ? 5000 : pollIntervalMs));
            var interval = TimeSpan.FromMilliseconds(intervalMs);
            // pollUntil is a Unix time in milliseconds. A value of zero or less means polling
            // stops 10 minutes from now.
            var deadline = pollUntil > 0
                ? DateTimeOffset.FromUnixTimeMilliseconds(pollUntil)
                : DateTimeOffset.UtcNow.AddMinutes(10);

            _ui.LogMessage($"{requestedTier.ToUpperInvariant()} 결제 확인을 시작합니다. 결제 완료 후 자동 반영됩니다.");
            DateTimeOffset lastReasonLogAt = DateTimeOffset.MinValue;
            DateTimeOffset lastErrorLogAt = DateTimeOffset.MinValue;

            while (DateTimeOffset.UtcNow < deadline)
            {
                // A newer upgrade request has replaced this session, so this loop gives way.
                if (!string.Equals(_activeUpgradeSessionId, upgradeSessionId, StringComparison.Ordinal))
                    break;

                try
                {
                    string sessionToken = _authService?.GetSessionToken();
                    if (string.IsNullOrEmpty(sessionToken))
                    {
                        _ui.LogMessage("결제 확인을 중단했습니다. Patreon 계정 연결이 끊어졌습니다.");
                        break;
                    }

                    var status = await _apiClient.GetUpgradeStatusAsync(sessionToken, upgradeSessionId);
                    // The status is trimmed and lowercased before matching. A null status or
                    // response falls to the default case and keeps polling.
                    string statusLower = status?.Status?.Trim().ToLowerInvariant();
                    switch (statusLower)
                    {
                        case "completed":
                            // On completion the subscription is refreshed first. The log message
                            // then prefers the refreshed tier, then the server's tier, then the
                            // requested one.
                            await RefreshSubscriptionAfterUpgradeAsync(status.Tier);
                            _ui.LogMessage($"Patreon 결제가 확인되어 {(_subInfo?.Tier ?? status.Tier ?? requestedTier).ToUpperInvariant()} 등급으로 반영했습니다.");
                            return;
                        case "expired":
                            _ui.LogMessage("결제 확인 시간이 만료되었습니다. 결제를 완료했다면 Patreon 계정 연결을 다시 누르거나 잠시 후 자동 동기화를 기다려주세요.");
                            return;
                        case "error":
                            _ui.LogMessage($"결제 확인 중 서버 오류가 발생했습니다: {status?.Error ?? "알 수 없는 오류"}");
                            return;
                        default:
                            // Waiting reasons are logged at most every 15 seconds. Because the
                            // timestamp starts at MinValue, the first wait is logged at once.
                            if (DateTimeOffset.UtcNow - lastReasonLogAt >= TimeSpan.FromSeconds(15))
                            {
                                _ui.LogMessage($"결제 반영 대기 중: {DescribeUpgradeStatusReason(status)}");
                                lastReasonLogAt = DateTimeOffset.UtcNow;
                            }
                            break;
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    _ui.LogMessage("결제 확인 중 세션이 만료되었습니다. 같은 Patreon 계정으로 다시 연결해주세요.");
                    return;
                }
                catch (Exception ex)
                {
                    // Other errors are logged at most every 20 seconds and the loop keeps polling
                    // until the deadline.
                    if (DateTimeOffset.UtcNow - lastErrorLogAt >= TimeSpan.FromSeconds(20))
                    {
                        _ui.LogMessage($"결제 확인 네트워크 오류: {ex.Message}");
                        lastErrorLogAt = DateTimeOffset.UtcNow;
                    }
                }

                try
                {
                    // If the delay itself throws, the loop ends.
                    await System.Threading.Tasks.Task.Delay(interval);
                }
                catch
                {
                    break;
                }
            }

            // Reached on the deadline and on each break: session replaced, token missing or delay
            // failure. So those exits also show this message.
            _ui.LogMessage("결제 확인 대기 시간이 끝났습니다. 결제가 완료되었는데 반영되지 않으면 Patreon 계정 연결을 다시 눌러주세요.");
        }

        /// <summary>
        /// Server data is fetched and applied to the session. If that fails, the tier from the
        /// status response is written locally instead. In both cases the UI is then refreshed on
        /// the dispatcher, except when there is no token, which returns early with no refresh.
        /// </summary>
        private async System.Threading.Tasks.Task RefreshSubscriptionAfterUpgradeAsync(string fallbackTier)
        {
            try
            {
                string sessionToken = _authService?.GetSessionToken();
                if (string.IsNullOrEmpty(sessionToken)) return;

                var me = await _apiClient.GetMeAsync(sessionToken);
                _authService.ApplyMeResponse(me);
            }
            catch (Exception ex)
            {
                _ui.LogMessage($"구독 정보 새로고침 실패: {ex.Message}");
                ApplyFallbackTierAfterUpgrade(fallbackTier);
            }

            await Root.Dispatcher.InvokeAsync(ApplyCurrentSubscriptionToUi);
        }

        private void ApplyFallbackTierAfterUpgrade(string tier)
        {
            // Needs a current session and a non-blank tier. The changed session is saved so the
            // tier survives a restart.
            if (_authService?.Current == null || string.IsNullOrWhiteSpace(tier)) return;
            _authService.Current.Tier = tier;
            _authService.Current.LastVerifiedAt = DateTime.UtcNow;
            SessionTokenStore.Save(_authService.Current);
        }

        private void ApplyCurrentSubscriptionToUi()
        {
            // The session goes through SessionToSubInfo again, so the admin override applies here
            // too, and a null session shows as free.
            _subInfo = SessionToSubInfo(_authService?.Current);
            _ui.UpdatePatreonStatus(_subInfo.Email, _subInfo.Tier);
            _ui.UpdateTierUI(_subInfo.Tier);
            censorService?.UpdateTier(_subInfo);
            Root.Title = $"IxlaVio - {_subInfo.Tier.ToUpper()} Edition";
        }

        private static string DescribeUpgradeStatusReason(UpgradeStatusResponse status)
        {
            // The entitled tier IDs are listed only for the catalog-mapping reason.
            string tierIds = status?.EntitledTierIds?.Count > 0
                ? " Patreon tier IDs: " + string.Join(", ", status.EntitledTierIds)
                : "";

            // Known reason codes map to fixed messages. An unknown non-blank reason is shown as it
            // is, and a null or blank reason gets a generic waiting message.
            return status?.Reason switch
            {
                "patreon_member_not_found_yet" =>
                    "Patreon 멤버십 목록에 아직 계정이 보이지 않습니다. 결제 완료 직후라면 잠시만 기다려주세요.",
                "payment_not_active_yet" =>
                    "Patreon 결제가 아직 active 상태로 확정되지 않았습니다. 결제 승인 또는 Patreon 반영을 기다리는 중입니다.",
                "tier_catalog_unclassified_or_lower_tier" =>
                    "Patreon 멤버십은 확인됐지만 앱 티어 매핑이 아직 충분하지 않습니다. 관리자 티어 매핑 확인이 필요합니다." + tierIds,
                _ when !string.IsNullOrWhiteSpace(status?.Reason) => status.Reason,
                _ => "Patreon 결제 또는 멤버십 반영을 기다리는 중입니다."
            };
        }

        /// <summary>패트리온 연결 해제 핸들러</summary>
        private async void OnPatreonDisconnect()
        {
            // An async void handler. The logout is awaited before the local state switches to
            // free.
            if (_authService != null)
                await _authService.LogoutAsync();

            _subInfo = new SubscriptionInfo { Tier = "free", Email = "" };
            _ui.UpdatePatreonStatus("", "free");
            _ui.UpdateTierUI("free");
            censorService.UpdateTier(_subInfo);
            Root.Title = "IxlaVio - FREE Edition";

            _ui.LogMessage(Strings.LogPatreonDisconnected);
        }

        /// <summary>
        /// 구독 동기화 서비스가 티어 변경을 감지했을 때 호출.
        /// 옛 등급 → 새 등급 단계에 따라 다른 로그 문구를 출력한다:
        ///   free → 유료 등급 : 멤버십 활성화 안내
        ///   유료 → free     : 멤버십 만료 안내
        ///   그 외           : 등급 교체 안내
        /// 같은 등급이면 아무것도 하지 않는다.
        /// </summary>
        private void OnTierChanged(string oldTier, string newTier)
        {
            // A null tier counts as free. Tiers that differ only in case count as no change and
            // are ignored.
            oldTier = oldTier ?? "free";
            newTier = newTier ?? "free";
            if (string.Equals(oldTier, newTier, StringComparison.OrdinalIgnoreCase)) return;

            // The sync service may raise this event off the UI thread, so all UI work is posted to
            // the dispatcher.
            Root.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    // The UI shows the tier from the current session, not the newTier argument, so
                    // the admin override still applies.
                    _subInfo = SessionToSubInfo(_authService?.Current);
                    _ui.UpdatePatreonStatus(_subInfo.Email, _subInfo.Tier);
                    _ui.UpdateTierUI(_subInfo.Tier);
                    censorService?.UpdateTier(_subInfo);
                    Root.Title = $"IxlaVio - {_subInfo.Tier.ToUpper()} Edition";

                    // These checks are case-sensitive, unlike the equality check above. For
                    // example, "free"→"plus" logs an activation, "plus"→"free" logs an expiry, and
                    // "plus"→"patreon" logs a tier change.
                    if (oldTier == "free" && newTier != "free")
                    {
                        // 플러스/창작자 등급 활성화
                        _ui.LogMessage(string.Format(Strings.LogPatreonBecamePatron, newTier.ToUpper()));
                    }
                    else if (newTier == "free")
                    {
                        // 멤버십 만료
                        _ui.LogMessage(Strings.LogPatreonBecameFree);
                    }
                    else
                    {
                        // 플러스 ↔ 창작자 등 등급 교체
                        _ui.LogMessage(string.Format(
                            Strings.LogPatreonTierChanged,
                            oldTier.ToUpper(), newTier.ToUpper()));
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[TierChanged] UI 갱신 실패: {ex.Message}");
                }
            }));
        }

        /// <summary>실시간 알림 수신 시 호출 (payment_failed / session_revoked / admin_override_applied)</summary>
        private void OnNotificationReceived(string eventType, string payloadJson)
        {
            Root.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    // Event types other than the three listed are ignored.
                    switch (eventType)
                    {
                        case "payment_failed":
                            _ui.LogMessage("⚠️ Patreon 결제 실패가 감지됐습니다. 카드 정보를 확인해주세요.");
                            break;
                        case "session_revoked":
                            _ui.LogMessage("🔒 세션이 서버에서 종료되었습니다. 재로그인이 필요합니다.");
                            // 로컬 세션 무효화 후 free 등급으로 전환
                            OnPatreonDisconnect();
                            break;
                        case "admin_override_applied":
                            _ui.LogMessage("🎫 관리자가 수동으로 티어를 설정했습니다.");
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[Notification] 처리 실패: {ex.Message}");
                }
            }));
        }
    }
}
