/*
 * Lets the user rebind five hotkeys (start, stop, capture, reverse censor, countdown) and hands
 * them back as strings through OnSave. Clicking a key button arms capture by remembering that
 * button in _capturingBtn; the window's PreviewKeyDown then turns the next non-modifier key into
 * text such as "Ctrl+Shift+F6", stores it in the matching field and disarms. RefreshButtons
 * redraws all five buttons from the fields after every change, showing a placeholder label for
 * empty ones. Nothing leaves the window until Save, which passes all five strings to OnSave and
 * closes only if that call does not throw.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MosaicCensorSystem.UI.Wpf
{
    public partial class HotkeySetupWindow : Window
    {
        private string _start;
        private string _stop;
        private string _capture;
        private string _reverseCensor;
        private string _countdown;
        /// <summary>
        /// Button whose binding is waiting for a key press, or null when not capturing; a later
        /// click on another key button replaces it.
        /// </summary>
        private Button? _capturingBtn;

        public Action<string, string, string, string, string>? OnSave { get; set; }

        public HotkeySetupWindow(string start, string stop, string capture, string reverseCensor, string countdown)
        {
            InitializeComponent();
            _start = start ?? "";
            _stop = stop ?? "";
            _capture = capture ?? "";
            // Blank or whitespace reverse-censor and countdown keys fall back to F4 and F5, while
            // the other three keep an empty string meaning unbound; so a cleared reverse-censor
            // key saved as "" returns as F4 when passed back in.
            _reverseCensor = string.IsNullOrWhiteSpace(reverseCensor) ? "F4" : reverseCensor;
            _countdown = string.IsNullOrWhiteSpace(countdown) ? "F5" : countdown;
            RefreshButtons();
        }

        // =========================================================================
        // 버튼 표시
        // =========================================================================
        private void RefreshButtons()
        {
            StartKeyBtn.Content    = string.IsNullOrEmpty(_start)    ? "(미지정)" : _start;
            StopKeyBtn.Content     = string.IsNullOrEmpty(_stop)     ? "(미지정)" : _stop;
            CaptureKeyBtn.Content  = string.IsNullOrEmpty(_capture)  ? "(미지정)" : _capture;
            ReverseCensorKeyBtn.Content = string.IsNullOrEmpty(_reverseCensor) ? "(미지정)" : _reverseCensor;
            CountdownKeyBtn.Content = string.IsNullOrEmpty(_countdown) ? "(미지정)" : _countdown;
        }

        // =========================================================================
        // 키 캡처 — 버튼 클릭 후 다음 키 입력 대기
        // =========================================================================
        private void BeginCapture(Button btn, string targetLabel)
        {
            _capturingBtn = btn;
            btn.Content = "⌨ 키를 누르세요...";
            StatusLabel.Text = $"'{targetLabel}'에 바인딩할 키를 누르세요 (ESC=취소)";
            StatusLabel.Foreground = Brushes.Yellow;
            Focus();
        }

        private void StartKeyBtn_Click(object sender, RoutedEventArgs e)  => BeginCapture(StartKeyBtn,   "시작");
        private void StopKeyBtn_Click(object sender, RoutedEventArgs e)   => BeginCapture(StopKeyBtn,    "중지");
        private void CaptureKeyBtn_Click(object sender, RoutedEventArgs e) => BeginCapture(CaptureKeyBtn, "캡처");
        private void ReverseCensorKeyBtn_Click(object sender, RoutedEventArgs e) => BeginCapture(ReverseCensorKeyBtn, "리버스 검열");
        private void CountdownKeyBtn_Click(object sender, RoutedEventArgs e) => BeginCapture(CountdownKeyBtn, "카운트다운");

        private void StartClearBtn_Click(object sender, RoutedEventArgs e)  { _start = "";    RefreshButtons(); }
        private void StopClearBtn_Click(object sender, RoutedEventArgs e)   { _stop = "";     RefreshButtons(); }
        private void CaptureClearBtn_Click(object sender, RoutedEventArgs e) { _capture = ""; RefreshButtons(); }
        private void ReverseCensorClearBtn_Click(object sender, RoutedEventArgs e) { _reverseCensor = ""; RefreshButtons(); }
        private void CountdownClearBtn_Click(object sender, RoutedEventArgs e) { _countdown = ""; RefreshButtons(); }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (_capturingBtn == null) return;

            // With Alt held, WPF reports Key.System and puts the real key in SystemKey, so Alt+F4
            // is read as F4 here.
            Key k = e.Key == Key.System ? e.SystemKey : e.Key;
            // A lone modifier is swallowed and capture stays armed, waiting for the key it
            // modifies.
            if (k == Key.LeftCtrl || k == Key.RightCtrl ||
                k == Key.LeftAlt  || k == Key.RightAlt  ||
                k == Key.LeftShift || k == Key.RightShift ||
                k == Key.LWin || k == Key.RWin)
            {
                // 수식키 단독 무시
                e.Handled = true;
                return;
            }

            if (k == Key.Escape)
            {
                // Cancelling leaves the field unchanged, so RefreshButtons restores the button's
                // previous text.
                _capturingBtn = null;
                RefreshButtons();
                StatusLabel.Text = "취소됨.";
                StatusLabel.Foreground = Brushes.Orange;
                e.Handled = true;
                return;
            }

            // 수식키 + 키 조합 수집
            ModifierKeys mods = Keyboard.Modifiers;
            // Modifiers come from the current keyboard state and are always written in Ctrl, Alt,
            // Shift, Win order, e.g. pressing Shift+Ctrl+S yields "Ctrl+Shift+S".
            StringBuilder desc = new StringBuilder();
            if ((mods & ModifierKeys.Control) != 0) desc.Append("Ctrl+");
            if ((mods & ModifierKeys.Alt)     != 0) desc.Append("Alt+");
            if ((mods & ModifierKeys.Shift)   != 0) desc.Append("Shift+");
            if ((mods & ModifierKeys.Windows) != 0) desc.Append("Win+");
            desc.Append(k.ToString());

            string result = desc.ToString();
            // The armed button decides which of the five fields receives the text.
            if (_capturingBtn == StartKeyBtn)         _start = result;
            else if (_capturingBtn == StopKeyBtn)     _stop = result;
            else if (_capturingBtn == CaptureKeyBtn)  _capture = result;
            else if (_capturingBtn == ReverseCensorKeyBtn) _reverseCensor = result;
            else if (_capturingBtn == CountdownKeyBtn) _countdown = result;

            _capturingBtn = null;
            RefreshButtons();
            StatusLabel.Text = $"✔ 바인딩됨: {result}";
            StatusLabel.Foreground = Brushes.LightGreen;
            // Marking the key handled keeps it from reaching the focused control as well.
            e.Handled = true;
        }

        // =========================================================================
        // 리셋 / 저장 / 취소
        // =========================================================================
        private void ResetBtn_Click(object sender, RoutedEventArgs e)
        {
            // Restores F1 through F5 in memory only; nothing is applied until Save.
            _start = "F1"; _stop = "F2"; _capture = "F3"; _reverseCensor = "F4"; _countdown = "F5";
            RefreshButtons();
            StatusLabel.Text = "기본값으로 초기화. 저장을 눌러 적용하세요.";
            StatusLabel.Foreground = Brushes.LightGreen;
        }

        private void SaveBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // With no OnSave handler attached nothing is invoked, and the window still closes
                // with DialogResult true.
                OnSave?.Invoke(_start ?? "", _stop ?? "", _capture ?? "", _reverseCensor ?? "", _countdown ?? "");
            }
            catch (Exception ex)
            {
                // When the handler throws, the window stays open with the message shown so the
                // user can retry or cancel.
                StatusLabel.Text = "저장 실패: " + ex.Message;
                StatusLabel.Foreground = Brushes.Orange;
                return;
            }
            DialogResult = true;
            Close();
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
