/*
 * Builds a click-through, always-on-top overlay window that is hidden from screen capture, and
 * uses it to show a large seconds countdown. The window only gets its native styles once its
 * handle exists. Start picks a random end time, shows the window and starts a 100 ms timer. Each
 * Tick shows the whole seconds left. At zero it either shows 0 with a word, stops and hides the
 * window two seconds later, or starts a new count right away. RunningChanged tells subscribers
 * when the countdown starts and stops, and a failed window build makes Start do nothing.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using MosaicCensorSystem.Utils;

namespace MosaicCensorSystem.UI.Wpf
{
    /// <summary>항상 위·클릭 통과·화면 캡처 제외 오버레이 창 설정 (검열 오버레이와 카운트다운이 함께 씀).</summary>
    internal static class OverlayInterop
    {
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_TRANSPARENT = 0x20;
        private const int WS_EX_TOOLWINDOW = 0x80;
        private const int WS_EX_LAYERED = 0x80000;
        private const uint WDA_EXCLUDEFROMCAPTURE = 0x11;

        [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr hWnd, int index);
        [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr hWnd, int index, int value);
        [DllImport("user32.dll")] private static extern bool SetWindowDisplayAffinity(IntPtr hWnd, uint affinity);

        /// <summary>
        /// Returns the window unshown. Its extended styles can only be set in SourceInitialized,
        /// because no HWND exists before that.
        /// </summary>
        public static Window Create(UIElement content)
        {
            var window = new Window
            {
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                Topmost = true,
                ShowInTaskbar = false,
                ShowActivated = false,
                IsHitTestVisible = false,
                Content = content,
            };
            window.SourceInitialized += (s, e) =>
            {
                IntPtr hwnd = new WindowInteropHelper(window).Handle;
                // Reads the current extended style first, so existing bits are kept. TRANSPARENT
                // with LAYERED lets mouse input fall through to windows below, and TOOLWINDOW
                // keeps the window out of Alt+Tab.
                SetWindowLong(hwnd, GWL_EXSTYLE, GetWindowLong(hwnd, GWL_EXSTYLE) | WS_EX_TRANSPARENT | WS_EX_LAYERED | WS_EX_TOOLWINDOW);
                // 검열 루프가 자기 출력을 다시 캡처하지 않도록 화면 캡처에서 제외
                SetWindowDisplayAffinity(hwnd, WDA_EXCLUDEFROMCAPTURE);
            };
            return window;
        }
    }

    /// <summary>
    /// 카운트다운 오버레이 (PLUS 전용). MinIntervalMs~MaxIntervalMs 사이 임의 길이를 초 단위로 세고,
    /// 끝에서 ZeroProbability % 확률로 0 과 한마디를 보여 주고 멈추며, 아니면 새 카운트를 시작한다.
    /// </summary>
    public class CountdownOverlay
    {
        private readonly Window _window;
        private readonly TextBlock _count = new TextBlock { FontSize = 160, FontWeight = FontWeights.Bold, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center };
        private readonly TextBlock _word = new TextBlock { FontSize = 48, FontWeight = FontWeights.Bold, Foreground = Brushes.OrangeRed, HorizontalAlignment = HorizontalAlignment.Center };
        /// <summary>
        /// A 100 ms tick keeps the shown second within a tenth of a second of the real time left,
        /// and it also times the delayed hide after a stop.
        /// </summary>
        private readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        private readonly Random _random = new Random();
        /// <summary>
        /// UTC instant when the current count reaches zero. NewCount replaces it on every restart.
        /// </summary>
        private DateTime _endAt;
        /// <summary>
        /// MaxValue means no hide is pending. After a zero stop it holds the time when Tick hides
        /// the window.
        /// </summary>
        private DateTime _hideAt = DateTime.MaxValue;

        public event Action<bool> RunningChanged;

        /// <summary>
        /// Percent chance of stopping at zero, compared with Random.Next(100). At 50 the rolls 0–49
        /// stop, 0 never stops, and 100 or more always stops.
        /// </summary>
        public int ZeroProbability { get; set; } = 50;
        public int MinIntervalMs { get; set; } = 10000;
        public int MaxIntervalMs { get; set; } = 30000;
        /// <summary>0 과 함께 보일 말의 언어 (ko / en).</summary>
        public string Language { get; set; } = "ko";
        public bool IsAvailable => _window != null;
        public bool IsRunning { get; private set; }

        /// <summary>
        /// A failure while building the window is logged and swallowed, leaving _window null so
        /// IsAvailable is false.
        /// </summary>
        public CountdownOverlay()
        {
            try
            {
                var panel = new StackPanel { Effect = new DropShadowEffect { BlurRadius = 12, ShadowDepth = 0 } };
                panel.Children.Add(_count);
                panel.Children.Add(_word);
                _window = OverlayInterop.Create(panel);
                _window.SizeToContent = SizeToContent.WidthAndHeight;
                _window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
            catch (Exception ex)
            {
                DiagLog.Log("Countdown", "카운트다운 창 생성 실패", ex);
                _window = null;
            }
            _timer.Tick += (s, e) => Tick();
        }

        public void Start()
        {
            if (!IsAvailable) return;
            NewCount();
            // Clears a hide left pending by an earlier stop, so it cannot hide the newly shown
            // window.
            _hideAt = DateTime.MaxValue;
            _window.Show();
            _timer.Start();
            IsRunning = true;
            RunningChanged?.Invoke(true);
        }

        /// <summary>
        /// Hides at once and raises RunningChanged(false) only if still running, so a Cancel after
        /// a zero stop sends no second event.
        /// </summary>
        public void Cancel()
        {
            _timer.Stop();
            _window?.Hide();
            if (IsRunning) SetStopped();
        }

        private void NewCount()
        {
            int min = Math.Max(1000, MinIntervalMs);
            // Both bounds are clamped to at least 1000 ms, and the +1 makes MaxIntervalMs
            // reachable because Next's upper bound is exclusive. With 500 and 800, both become
            // 1000, so the count is exactly one second.
            _endAt = DateTime.UtcNow.AddMilliseconds(_random.Next(min, Math.Max(min, MaxIntervalMs) + 1));
            _word.Text = "";
        }

        private void Tick()
        {
            // After a stop the timer keeps running only so it can hide the window once _hideAt
            // passes.
            if (!IsRunning)
            {
                if (DateTime.UtcNow >= _hideAt) { _timer.Stop(); _window.Hide(); }
                return;
            }
            double remainingMs = (_endAt - DateTime.UtcNow).TotalMilliseconds;
            if (remainingMs > 0)
            {
                // Rounds up, so 2300 ms shows 3 and 50 ms still shows 1. The display only reads 0
                // on the stop path.
                _count.Text = ((int)Math.Ceiling(remainingMs / 1000)).ToString();
                return;
            }
            if (_random.Next(100) < ZeroProbability)
            {
                _count.Text = "0";
                _word.Text = Language == "en" ? "STOP!" : "멈춰!";
                _hideAt = DateTime.UtcNow.AddSeconds(2);
                SetStopped();
            }
            else
            {
                // The roll failed, so a fresh random count starts on this tick with no pause and
                // no RunningChanged event.
                NewCount();
            }
        }

        private void SetStopped()
        {
            IsRunning = false;
            RunningChanged?.Invoke(false);
        }

        /// <summary>
        /// Stops the timer before closing, so no Tick touches a closed window.
        /// </summary>
        public void Close()
        {
            _timer.Stop();
            _window?.Close();
        }
    }
}
