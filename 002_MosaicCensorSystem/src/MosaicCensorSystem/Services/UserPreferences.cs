using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MosaicCensorSystem.Services
{
    /// <summary>
    /// v5.4.1: 사용자 UI 설정 로컬 영속화 (%LOCALAPPDATA%\BetaChip\preferences.json).
    /// 전에는 앱 재시작 시 모든 체크박스/슬라이더 초기화되던 것을 복원.
    /// </summary>
    public static class UserPreferences
    {
        private static readonly string DirectoryPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "IxlaVio");

        private static readonly string FilePath = Path.Combine(DirectoryPath, "preferences.json");

        /// <summary>
        /// WhenWritingNull leaves null lists and strings out of the file. On load, an omitted
        /// property keeps its initializer default.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        /// <summary>
        /// Never returns null. A missing, unreadable or unparsable file, or a body of "null",
        /// yields a fresh UserPrefs with defaults.
        /// </summary>
        public static UserPrefs Load()
        {
            try
            {
                if (!File.Exists(FilePath)) return new UserPrefs();
                string json = File.ReadAllText(FilePath);
                // A list present in the file replaces its default rather than merging with it. A
                // saved empty list stays empty.
                var prefs = JsonSerializer.Deserialize<UserPrefs>(json, JsonOptions);
                return prefs ?? new UserPrefs();
            }
            catch { return new UserPrefs(); }
        }

        /// <summary>
        /// Errors are swallowed, so a failed save loses the changes without any notice to the
        /// caller.
        /// </summary>
        public static void Save(UserPrefs prefs)
        {
            try
            {
                if (!Directory.Exists(DirectoryPath)) Directory.CreateDirectory(DirectoryPath);
                string json = JsonSerializer.Serialize(prefs, JsonOptions);
                File.WriteAllText(FilePath, json);
            }
            catch { /* silent — UI 설정 저장 실패는 치명적 아님 */ }
        }
    }

    public class UserPrefs
    {
        // ── Toggles ──
        public bool EnableStickers { get; set; }
        public bool EnableCaptions { get; set; }

        // ── Slider values ──
        public int BboxExpandPercent { get; set; }

        // ── Target selections ──
        // 기본값 = 기존 하드코딩 체크박스 상태(얼굴/가슴/보지 체크). ⚙️설정 외 탭에서
        // 관리하던 타겟을 ⚙️설정 행=검열 / 🚫제외 행=역검열 구조로 통일 (사용자 결정 2026-06-05).
        public List<string> CensorTargets { get; set; } = new List<string>
            { "얼굴", "가슴", "보지" };
        /// <summary>
        /// Same three defaults as CensorTargets, but a separate list instance, so editing one never
        /// changes the other.
        /// </summary>
        public List<string> ReverseCensorTargets { get; set; } = new List<string>
            { "얼굴", "가슴", "보지" };
        /// <summary>
        /// Empty by default: there are no safe-zone targets until the user picks some.
        /// </summary>
        public List<string> SafeZoneTargets { get; set; } = new List<string>();

        // ── Enum dropdowns ──
        public string CensorType { get; set; } = "Mosaic";

        // ── Numeric settings ──
        public int Strength { get; set; } = 20;
        /// <summary>
        /// Confidence is a fraction (0.3 means 30%), unlike the int percent fields.
        /// </summary>
        public float Confidence { get; set; } = 0.3f;

        // ── Per-target overrides (target name → percent string) ──
        public Dictionary<string, string> PerTargetBboxExpand { get; set; } = new Dictionary<string, string>();

        // ── UI Appearance (설정 탭 통합 — 전엔 최상단 바) ──
        public bool IsDarkMode { get; set; } = true;
        public int UiOpacityPercent { get; set; } = 100;
        public string Language { get; set; } = "auto";

        // ── Hotkeys (설정 탭 통합, 전엔 MetadataBar 컨트롤) ──
        public string HotkeyStart { get; set; } = "F1";
        public string HotkeyStop { get; set; } = "F2";
        public string HotkeyCapture { get; set; } = "F3";
        public string HotkeyReverseCensor { get; set; } = "F4";
        public string HotkeyCountdown { get; set; } = "F5";

        // ── Per-target 스티커 선택 (타겟 배지 ⋯ 다이얼로그, v5.6.0) ──
        // key: 타겟/역검열 이름 (얼굴/가슴/보지/손), value: 선택한 스티커 경로 리스트.
        // 키 없음 또는 빈 리스트 = 전부 사용. 세션 한정이 아닌 영속화.
        public Dictionary<string, List<string>> TargetStickerPaths { get; set; } = new Dictionary<string, List<string>>();

        // ── Zero-prob 스케줄링 (v5.5.4, 전에는 세션 한정 — 설정 탭 통합으로 영속화) ──
        public int ZeroProbability { get; set; } = 50;
        public bool SuppressCaptionsDuringCountdown { get; set; } = true;
        /// <summary>
        /// Countdown bounds are in seconds, 10 to 30 by default. Nothing here checks that min is at
        /// most max.
        /// </summary>
        public int CountdownMinIntervalSec { get; set; } = 10;
        public int CountdownMaxIntervalSec { get; set; } = 30;
    }
}
