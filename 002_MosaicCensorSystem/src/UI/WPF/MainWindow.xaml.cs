/*
 * Main application window that turns control actions into events and takes saved settings back
 * through Set* methods. Those methods wrap their changes in _suppressEvents so echoes are not sent
 * back. It builds one censor row and one reverse row of checkboxes for the current model classes,
 * and keeps sticker paths and safe-zone classes locally. It registers five global hotkeys through
 * RegisterHotKey, with an HwndSource hook sending WM_HOTKEY ids 0–4 to the same handlers the
 * buttons use. The window's opacity is set by layered-window alpha from a slider. SetHotkeys
 * installs the hook on first use, and Dispose unregisters the keys and removes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using MosaicCensorSystem.Detection;
using MosaicCensorSystem.Properties;
using MosaicCensorSystem.Utils;

namespace MosaicCensorSystem.UI.Wpf
{
    /// <summary>
    /// 메인 창. 컨트롤이 이벤트를 올리고 MosaicApp 이 처리·저장한다.
    /// Set* 메서드는 저장된 설정을 화면에 반영할 뿐 이벤트를 올리지 않는다.
    /// </summary>
    public partial class MainWindow : Window, IDisposable
    {
        // ── 버튼 ──
        public event Action StartClicked;
        public event Action StopClicked;
        public event Action CaptureAndSaveClicked;

        // ── 설정 ──
        public event Action<bool> StickerToggled;
        public event Action<bool> CaptionToggled;
        public event Action<CensorType> CensorTypeChanged;
        public event Action<int> StrengthChanged;
        public event Action<float> ConfidenceChanged;
        public event Action<List<string>> TargetsChanged;
        public event Action<List<string>> ReverseTargetsChanged;
        public event Action<int> UiOpacityChanged;
        public event Action BboxExpandSetupRequested;
        /// <summary>
        /// Hotkey strings in the order start, stop, capture, reverse censor and countdown, the same
        /// order as the registration ids.
        /// </summary>
        public event Action<string, string, string, string, string> HotkeysChanged;
        /// <summary>
        /// Target class, whether at least one sticker file is selected, and the selected files.
        /// </summary>
        public event Action<string, bool, List<string>> TargetStickerConfigChanged;
        public event Action<int> ZeroProbabilityChanged;
        public event Action<bool> SuppressCaptionsDuringCountdownChanged;
        public event Action CountdownTriggered;
        /// <summary>
        /// Minimum and maximum countdown seconds, always sent together from the two sliders.
        /// </summary>
        public event Action<int, int> CountdownIntervalChanged;
        public event Action<bool> BlackedToggled;
        public event Action<HashSet<string>> SafeZoneTargetsChanged;
        public event Action GpuStatusClicked;
        public event Action<bool> ModelTypeChanged;
        public event Func<Task> PatreonConnectRequested;
        public event Action PatreonDisconnectRequested;
        public event Func<string, Task> UpgradeRequested;
        public event Action<string> LanguageChanged;

        /// <summary>
        /// Message posted to the registering window when a registered hotkey is pressed. Its wParam
        /// carries the registration id.
        /// </summary>
        private const int WM_HOTKEY = 0x0312;
        [DllImport("user32.dll")] private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint modifiers, uint vk);
        [DllImport("user32.dll")] private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        private const int GWL_EXSTYLE = -20, WS_EX_LAYERED = 0x80000;
        private const uint LWA_ALPHA = 0x2;
        [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr hWnd, int index);
        [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr hWnd, int index, int value);
        [DllImport("user32.dll")] private static extern bool SetLayeredWindowAttributes(IntPtr hWnd, uint colorKey, byte alpha, uint flags);

        /// <summary>
        /// Class name to checkbox for the censor row. It is cleared and refilled whenever the rows
        /// are rebuilt.
        /// </summary>
        private readonly Dictionary<string, CheckBox> _targetChecks = new Dictionary<string, CheckBox>();
        private readonly Dictionary<string, CheckBox> _reverseChecks = new Dictionary<string, CheckBox>();
        private Dictionary<string, List<string>> _stickerPaths = new Dictionary<string, List<string>>();
        private HashSet<string> _safeZoneTargets = new HashSet<string>();
        /// <summary>
        /// Compared by reference in BuildTargetRow to pick display names, so its array instance
        /// matters as well as its contents.
        /// </summary>
        private string[] _currentClasses = ModelRegistry.Standard.Classes;
        /// <summary>
        /// Index is the RegisterHotKey id, and it matches the case numbers in HotkeyHook.
        /// </summary>
        private string[] _hotkeys = { "F1", "F2", "F3", "F4", "F5" };
        /// <summary>
        /// Null until SetHotkeys first runs. Being non-null also means the hook is installed.
        /// </summary>
        private HwndSource _hwndSource;
        private ModelSwitchWindow _modelSwitchWindow;
        /// <summary>
        /// While true, user-facing handlers skip raising events, but slider labels and opacity
        /// still update.
        /// </summary>
        private bool _suppressEvents;

        public MainWindow()
        {
            InitializeComponent();
            // Suppresses events while the initial rows and labels are built, so building the
            // window sends nothing to listeners.
            _suppressEvents = true;
            LanguageCombo.ItemsSource = new[] { LanguageCodes.CodeToDisplay("ko"), LanguageCodes.CodeToDisplay("en") };
            RebuildTargetCheckboxes(_currentClasses);
            UpdateSliderLabels();
            _suppressEvents = false;
        }

        // ════════════════════════════════════════════════════
        //  로그 / 상태
        // ════════════════════════════════════════════════════

        /// <summary>어느 스레드에서든 로그 한 줄 추가.</summary>
        public void LogMessage(string message)
        {
            // Off the UI thread the call is queued with BeginInvoke and returns before the line
            // appears.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => LogMessage(message)));
                return;
            }
            LogBox.AppendText($"[{DateTime.Now:HH:mm:ss}] {message}{Environment.NewLine}");
            LogBox.ScrollToEnd();
        }

        public void SetCountdownRunning(bool running) =>
            CountdownBtn.Content = running ? Strings.ButtonStop : Strings.ButtonCountdown;

        public void UpdatePatreonStatus(string email, string tier)
        {
            // A null or empty email counts as not connected. A null tier shows as empty after the
            // dot.
            bool connected = !string.IsNullOrEmpty(email);
            PatreonStatusText.Text = connected ? $"{email} · {tier?.ToUpper()}" : Strings.PatreonNotConnected;
            ConnectBtn.Visibility = connected ? Visibility.Collapsed : Visibility.Visible;
            DisconnectBtn.Visibility = connected ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>free: 스티커·자막 잠금, 카운트다운은 plus 전용, 업그레이드 버튼은 등급에 맞게.</summary>
        public void UpdateTierUI(string tier)
        {
            // Only "patreon" and "plus" count as paid. "free" disables stickers, captions and the
            // countdown and shows both upgrade buttons, "patreon" hides only the Patreon upgrade,
            // and "plus" enables everything and hides both.
            bool paid = tier == "patreon" || tier == "plus";
            StickerCheck.IsEnabled = paid;
            CaptionCheck.IsEnabled = paid;
            StickerCheck.Content = paid ? Strings.LabelStickers : Strings.FeatureStickerShort;
            CaptionCheck.Content = paid ? Strings.LabelCaptions : Strings.FeatureCaptionShort;
            CountdownPanel.IsEnabled = tier == "plus";
            UpgradePatreonBtn.Visibility = paid ? Visibility.Collapsed : Visibility.Visible;
            UpgradePlusBtn.Visibility = tier == "plus" ? Visibility.Collapsed : Visibility.Visible;
        }

        public void UpdateGpuStatus(string executionProvider) =>
            GpuStatusText.Text = $"{Strings.LabelExecutionMode}: {executionProvider}";

        public void SetObbModelAvailable(bool available) => ObbRadio.IsEnabled = available;

        public string[] GetCurrentTargetClasses() => _currentClasses;

        public bool IsStartEnabled() => StartBtn.IsEnabled;

        /// <summary>CensorService 가 시작·중지할 때 버튼을 실제 상태에 맞춘다.</summary>
        public void SetRunning(bool running)
        {
            StartBtn.IsEnabled = !running;
            StopBtn.IsEnabled = running;
        }

        public void PrepareOwnedWindow(Window window)
        {
            window.Owner = this;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        /// <summary>
        /// A WinForms dialog cannot take this WPF window as owner, so it is centered on screen and
        /// copies this window's Topmost.
        /// </summary>
        public void PrepareWinFormsDialog(System.Windows.Forms.Form dialog)
        {
            dialog.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            dialog.TopMost = Topmost;
        }

        public void ShowModelSwitchOverlay(bool show, string chipName = null)
        {
            // Any earlier overlay is closed first, so show = false only closes, and showing twice
            // never leaves two overlays open.
            _modelSwitchWindow?.Close();
            _modelSwitchWindow = null;
            if (!show) return;
            _modelSwitchWindow = new ModelSwitchWindow(chipName);
            PrepareOwnedWindow(_modelSwitchWindow);
            _modelSwitchWindow.Show();
        }

        // ════════════════════════════════════════════════════
        //  대상 체크박스 (검열 행 / 역검열 행)
        // ════════════════════════════════════════════════════

        public void RebuildTargetCheckboxes(string[] classes)
        {
            // Clears the safe-zone set for the new class list. The rebuilt checkboxes start
            // unchecked and no event is raised, so callers reapply targets with SetCensorTargets
            // and SetReverseTargets.
            _currentClasses = classes;
            _safeZoneTargets = new HashSet<string>();
            BuildTargetRow(TargetsPanel, _targetChecks, () => TargetsChanged?.Invoke(Checked(_targetChecks)));
            BuildTargetRow(ReverseTargetsPanel, _reverseChecks, () => ReverseTargetsChanged?.Invoke(Checked(_reverseChecks)));
        }

        private void BuildTargetRow(Panel panel, Dictionary<string, CheckBox> checks, Action onChanged)
        {
            // Only the exact Oriented.Classes array selects oriented display names. An equal copy
            // falls back to Standard.
            var definition = _currentClasses == ModelRegistry.Oriented.Classes ? ModelRegistry.Oriented : ModelRegistry.Standard;
            panel.Children.Clear();
            checks.Clear();
            foreach (var cls in _currentClasses)
            {
                var check = new CheckBox { Content = definition.GetDisplayName(cls), Margin = new Thickness(0, 4, 2, 4) };
                // Click fires only on user interaction, not when IsChecked is set in code. The
                // handler sends the full list of checked classes, not just the one that changed.
                check.Click += (s, e) => { if (!_suppressEvents) onChanged(); };
                var stickerBtn = new Button { Content = "⋯", Padding = new Thickness(4, 0, 4, 0), Margin = new Thickness(0, 2, 12, 2), ToolTip = Strings.ButtonStickerSetup };
                stickerBtn.Click += (s, e) => PickStickers(cls);
                checks[cls] = check;
                panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Children = { check, stickerBtn } });
            }
        }

        /// <summary>
        /// IsChecked == true counts an indeterminate (null) checkbox as unchecked.
        /// </summary>
        private static List<string> Checked(Dictionary<string, CheckBox> checks) =>
            checks.Where(kv => kv.Value.IsChecked == true).Select(kv => kv.Key).ToList();

        private void PickStickers(string target)
        {
            // current stays null when the class has no stored stickers.
            _stickerPaths.TryGetValue(target, out var current);
            var picker = new StickerPickerWindow(target, current);
            PrepareOwnedWindow(picker);
            picker.ShowDialog();
            // A cancelled picker leaves the stored paths unchanged. A confirmed empty selection is
            // stored and reported with false.
            if (!picker.Confirmed) return;
            _stickerPaths[target] = picker.SelectedFiles;
            TargetStickerConfigChanged?.Invoke(target, picker.SelectedFiles.Count > 0, picker.SelectedFiles);
        }

        public void SetCensorTargets(List<string> targets) => SetChecks(_targetChecks, targets);

        public void SetReverseTargets(List<string> targets) => SetChecks(_reverseChecks, targets);

        private static void SetChecks(Dictionary<string, CheckBox> checks, List<string> targets)
        {
            // Classes missing from targets are unchecked, and target names with no checkbox are
            // ignored.
            foreach (var (cls, check) in checks)
                check.IsChecked = targets.Contains(cls);
        }

        public void SetInitialTargetStickerPaths(Dictionary<string, List<string>> paths) =>
            _stickerPaths = new Dictionary<string, List<string>>(paths);

        // ════════════════════════════════════════════════════
        //  저장된 설정 반영
        // ════════════════════════════════════════════════════

        private void Quietly(Action apply)
        {
            _suppressEvents = true;
            // The finally always leaves the flag false afterwards, even if apply throws.
            try { apply(); }
            finally { _suppressEvents = false; }
        }

        public void SetCensorTypeSelection(CensorType type) => Quietly(() =>
        {
            MosaicRadio.IsChecked = type == CensorType.Mosaic;
            BlurRadio.IsChecked = type == CensorType.Blur;
            BlackBoxRadio.IsChecked = type == CensorType.BlackBox;
        });

        /// <summary>
        /// Not wrapped in Quietly because these checkboxes only raise events on Click, which
        /// setting IsChecked does not trigger.
        /// </summary>
        public void SetFeatureToggles(bool stickers, bool captions)
        {
            StickerCheck.IsChecked = stickers;
            CaptionCheck.IsChecked = captions;
        }

        public void SetStrength(int strength) => Quietly(() => StrengthSlider.Value = strength);

        /// <summary>
        /// The stored fraction becomes a percent slider value, so 0.45 gives 45, and the label
        /// shows it back as 0.45.
        /// </summary>
        public void SetConfidence(float confidence) => Quietly(() => ConfidenceSlider.Value = confidence * 100);

        public void SetSafeZoneTargets(HashSet<string> targets) => _safeZoneTargets = new HashSet<string>(targets);

        /// <summary>
        /// Only the chosen radio is set. Its group unchecks the other one.
        /// </summary>
        public void SetModelSelection(bool isObb) => Quietly(() => (isObb ? ObbRadio : StandardRadio).IsChecked = true);

        public void SetUiOpacityPercent(int percent) => Quietly(() => UiOpacitySlider.Value = percent);

        public void SetZeroProbability(int percent) => Quietly(() => ZeroProbabilitySlider.Value = percent);

        public void SetSuppressCaptionsDuringCountdown(bool suppress) => SuppressCaptionsCheck.IsChecked = suppress;

        /// <summary>
        /// Labels still refresh through Slider_ValueChanged, but no CountdownIntervalChanged is
        /// sent for either value.
        /// </summary>
        public void SetCountdownInterval(int minSec, int maxSec) => Quietly(() =>
        {
            CountdownMinSlider.Value = minSec;
            CountdownMaxSlider.Value = maxSec;
        });

        /// <summary>
        /// Selects only if display equals one of the strings placed in LanguageCombo.ItemsSource.
        /// </summary>
        public void SetLanguage(string display) => Quietly(() => LanguageCombo.SelectedItem = display);

        private void UpdateSliderLabels()
        {
            StrengthLabel.Text = $"{Strings.SliderStrength}: {(int)StrengthSlider.Value}";
            // The slider holds a percent and the label shows it as a fraction, so 45 shows 0.45.
            ConfidenceLabel.Text = $"{Strings.SliderConfidenceThreshold}: {ConfidenceSlider.Value / 100:F2}";
            ZeroProbabilityLabel.Text = $"{Strings.LabelZeroProbability}: {(int)ZeroProbabilitySlider.Value}%";
            CountdownIntervalLabel.Text = $"{Strings.LabelCountdownInterval}: {(int)CountdownMinSlider.Value}–{(int)CountdownMaxSlider.Value}s";
            UiOpacityLabel.Text = $"{Strings.LabelUiOpacity}: {(int)UiOpacitySlider.Value}%";
        }

        /// <summary>제목 표시줄을 둔 채 창 전체를 반투명하게: 레이어드 창의 알파 (핸들이 생긴 뒤부터).</summary>
        private void ApplyWindowOpacity()
        {
            // Before the handle exists this returns, and OnSourceInitialized applies the opacity
            // once the handle is created.
            IntPtr hwnd = new WindowInteropHelper(this).Handle;
            if (hwnd == IntPtr.Zero) return;
            SetWindowLong(hwnd, GWL_EXSTYLE, GetWindowLong(hwnd, GWL_EXSTYLE) | WS_EX_LAYERED);
            // Scales the percent to a 0–255 alpha, so 80 gives 204 and 100 gives 255.
            SetLayeredWindowAttributes(hwnd, 0, (byte)(UiOpacitySlider.Value * 255 / 100), LWA_ALPHA);
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            ApplyWindowOpacity();
        }

        // ════════════════════════════════════════════════════
        //  전역 단축키 (RegisterHotKey)
        // ════════════════════════════════════════════════════

        /// <summary>시작 / 중지 / 캡처 / 리버스 검열 / 카운트다운 단축키를 전역으로 등록.</summary>
        public void SetHotkeys(string start, string stop, string capture, string reverseCensor, string countdown)
        {
            _hotkeys = new[] { start, stop, capture, reverseCensor, countdown };
            if (_hwndSource == null)
            {
                // EnsureHandle creates the HWND even if the window is not shown yet, so the hook
                // is added once no matter when this is first called.
                _hwndSource = HwndSource.FromHwnd(new WindowInteropHelper(this).EnsureHandle());
                _hwndSource.AddHook(HotkeyHook);
            }
            // Clears every earlier id before re-registering. An entry that doesn't parse is
            // skipped, leaving its id unregistered.
            UnregisterHotkeys();
            for (int id = 0; id < _hotkeys.Length; id++)
            {
                if (TryParseHotkey(_hotkeys[id], out uint modifiers, out uint vk))
                    RegisterHotKey(_hwndSource.Handle, id, modifiers, vk);
            }
        }

        private void UnregisterHotkeys()
        {
            if (_hwndSource == null) return;
            // Unregisters all ids, whether or not each one was registered.
            for (int id = 0; id < _hotkeys.Length; id++) UnregisterHotKey(_hwndSource.Handle, id);
        }

        private static bool TryParseHotkey(string text, out uint modifiers, out uint vk)
        {
            modifiers = 0;
            vk = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            // Every part but the last is a modifier, and unknown names add nothing.
            // "Ctrl+Shift+F5" gives modifiers 2|4 = 6 and key F5, while "F1" has no modifiers.
            var parts = text.Split('+');
            foreach (var mod in parts.Take(parts.Length - 1))
            {
                modifiers |= mod switch { "Alt" => 1u, "Ctrl" => 2u, "Shift" => 4u, "Win" => 8u, _ => 0u };
            }
            // The last part must parse as a WPF Key name. An empty last part, as from "Ctrl+",
            // fails.
            if (!Enum.TryParse(parts[^1], out Key key)) return false;
            vk = (uint)KeyInterop.VirtualKeyFromKey(key);
            // Keys with no virtual-key mapping give 0 and count as failed.
            return vk != 0;
        }

        private IntPtr HotkeyHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg != WM_HOTKEY) return IntPtr.Zero;
            // Every WM_HOTKEY reaching this window is marked handled, including ids not listed
            // below.
            handled = true;
            switch (wParam.ToInt32())
            {
                // Start and Stop follow the buttons' enabled state, so a hotkey cannot start an
                // already running service.
                case 0: if (StartBtn.IsEnabled) StartBtn_Click(this, null); break;
                case 1: if (StopBtn.IsEnabled) StopBtn_Click(this, null); break;
                case 2: CaptureBtn_Click(this, null); break;
                case 3:
                    // Toggles the checkbox first so its state matches, then runs the click
                    // handler. A null state becomes checked.
                    BlackedCheck.IsChecked = BlackedCheck.IsChecked != true;
                    BlackedCheck_Click(this, null);
                    break;
                case 4: CountdownTriggered?.Invoke(); break;
            }
            return IntPtr.Zero;
        }

        // ════════════════════════════════════════════════════
        //  컨트롤 이벤트
        // ════════════════════════════════════════════════════

        private void StartBtn_Click(object sender, RoutedEventArgs e) => StartClicked?.Invoke();

        private void StopBtn_Click(object sender, RoutedEventArgs e) => StopClicked?.Invoke();

        private void CaptureBtn_Click(object sender, RoutedEventArgs e) => CaptureAndSaveClicked?.Invoke();

        private void ConnectBtn_Click(object sender, RoutedEventArgs e) => PatreonConnectRequested?.Invoke();

        private void DisconnectBtn_Click(object sender, RoutedEventArgs e) => PatreonDisconnectRequested?.Invoke();

        private void UpgradePatreonBtn_Click(object sender, RoutedEventArgs e) => UpgradeRequested?.Invoke("patreon");

        private void UpgradePlusBtn_Click(object sender, RoutedEventArgs e) => UpgradeRequested?.Invoke("plus");

        private void GpuStatusText_Click(object sender, MouseButtonEventArgs e) => GpuStatusClicked?.Invoke();

        private void ModelRadio_Checked(object sender, RoutedEventArgs e)
        {
            // Handles Checked only, so one event is sent per switch. The IsLoaded check ignores
            // Checked events raised while the XAML sets initial values.
            if (!_suppressEvents && IsLoaded) ModelTypeChanged?.Invoke(ObbRadio.IsChecked == true);
        }

        private void CensorTypeRadio_Checked(object sender, RoutedEventArgs e)
        {
            if (_suppressEvents || !IsLoaded) return;
            // Any sender other than Blur or BlackBox maps to Mosaic.
            var type = sender == BlurRadio ? CensorType.Blur : sender == BlackBoxRadio ? CensorType.BlackBox : CensorType.Mosaic;
            CensorTypeChanged?.Invoke(type);
        }

        private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // ValueChanged fires during InitializeComponent, while UpdateSliderLabels's label
            // fields may still be unset.
            if (!IsInitialized) return;
            UpdateSliderLabels();
            if (sender == UiOpacitySlider) ApplyWindowOpacity();
            if (_suppressEvents) return;
            if (sender == StrengthSlider) StrengthChanged?.Invoke((int)StrengthSlider.Value);
            else if (sender == ConfidenceSlider) ConfidenceChanged?.Invoke((float)(ConfidenceSlider.Value / 100));
            else if (sender == ZeroProbabilitySlider) ZeroProbabilityChanged?.Invoke((int)ZeroProbabilitySlider.Value);
            else if (sender == UiOpacitySlider) UiOpacityChanged?.Invoke((int)UiOpacitySlider.Value);
            else CountdownIntervalChanged?.Invoke((int)CountdownMinSlider.Value, (int)CountdownMaxSlider.Value);
        }

        private void StickerCheck_Click(object sender, RoutedEventArgs e) => StickerToggled?.Invoke(StickerCheck.IsChecked == true);

        private void CaptionCheck_Click(object sender, RoutedEventArgs e) => CaptionToggled?.Invoke(CaptionCheck.IsChecked == true);

        private void BlackedCheck_Click(object sender, RoutedEventArgs e) => BlackedToggled?.Invoke(BlackedCheck.IsChecked == true);

        private void SuppressCaptionsCheck_Click(object sender, RoutedEventArgs e) =>
            SuppressCaptionsDuringCountdownChanged?.Invoke(SuppressCaptionsCheck.IsChecked == true);

        private void CountdownBtn_Click(object sender, RoutedEventArgs e) => CountdownTriggered?.Invoke();

        private void HotkeyBtn_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new HotkeySetupWindow(_hotkeys[0], _hotkeys[1], _hotkeys[2], _hotkeys[3], _hotkeys[4]);
            dlg.OnSave = (start, stop, capture, reverseCensor, countdown) =>
            {
                // OnSave replaces _hotkeys only when the dialog saves, so a cancel keeps the old
                // keys for re-registration below.
                _hotkeys = new[] { start, stop, capture, reverseCensor, countdown };
                HotkeysChanged?.Invoke(start, stop, capture, reverseCensor, countdown);
            };
            PrepareOwnedWindow(dlg);
            UnregisterHotkeys(); // 창이 열린 동안 등록된 키도 눌러서 기록할 수 있도록
            dlg.ShowDialog();
            // Re-registers after the dialog closes, whether it saved or not. If no hook exists
            // yet, this creates it.
            SetHotkeys(_hotkeys[0], _hotkeys[1], _hotkeys[2], _hotkeys[3], _hotkeys[4]);
        }

        private void SafeZoneBtn_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new SafeZoneSetupWindow(_currentClasses, _safeZoneTargets, selected =>
            {
                // Keeps the set instance returned by the dialog without copying it.
                _safeZoneTargets = selected;
                SafeZoneTargetsChanged?.Invoke(selected);
            });
            PrepareOwnedWindow(dlg);
            dlg.ShowDialog();
        }

        private void BboxExpandBtn_Click(object sender, RoutedEventArgs e) => BboxExpandSetupRequested?.Invoke();

        private void LanguageCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressEvents || LanguageCombo.SelectedItem is not string display) return;
            // Sends the display string, not a language code. The restart notice follows every
            // change the user makes.
            LanguageChanged?.Invoke(display);
            MessageBox.Show(this, Strings.MsgLanguageRestartText, Strings.MsgLanguageRestartCaption,
                MessageBoxButton.OK, MessageBoxImage.Information);
        }

        public void Dispose()
        {
            // Unregisters before removing the hook while the handle is still known. A second call
            // skips this block because _hwndSource is null.
            if (_hwndSource != null)
            {
                UnregisterHotkeys();
                _hwndSource.RemoveHook(HotkeyHook);
                _hwndSource = null;
            }
            _modelSwitchWindow?.Close();
        }
    }
}
