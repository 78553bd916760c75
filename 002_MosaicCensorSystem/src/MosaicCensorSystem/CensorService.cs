/*
 * Runs the live censoring loop. A background thread captures the primary screen, passes each frame
 * through MosaicProcessor.Process, turns the result into a BGRA bitmap whose alpha is the
 * covered-area mask, and posts it to a full-screen overlay through the overlay's dispatcher. UI
 * settings arrive through UpdateSetting, which keeps the sticker and caption wishes here and gates
 * them on the subscription tier; every other key goes straight to the processor. Start builds the
 * overlay once and reuses it, and Stop waits for the loop thread before hiding the overlay.
 * CaptureAndSave runs one frame through the same capture and processing path and writes it to
 * disk.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MosaicCensorSystem.Detection;
using MosaicCensorSystem.Models;
using MosaicCensorSystem.Properties;
using MosaicCensorSystem.UI.Wpf;
using OpenCvSharp;

namespace MosaicCensorSystem
{
    /// <summary>
    /// 실시간 검열 루프: 주 화면 캡처 → MosaicProcessor 파이프라인 → 캡처에서 제외된 클릭 통과 오버레이에 가린 영역 표시.
    /// 이미지 처리는 하지 않는다 (MosaicProcessor 담당). 스티커·자막은 유료 등급(patreon, plus)에만 적용.
    /// </summary>
    public class CensorService : IDisposable
    {
        private readonly MainWindow _ui;
        private SubscriptionInfo _subInfo;
        /// <summary>
        /// Volatile because the loop thread reads it on every iteration while Start and Stop write
        /// it from another thread. ShowFrame also checks it so that frames queued after Stop are
        /// dropped.
        /// </summary>
        private volatile bool _running;
        private Thread _loop;
        /// <summary>
        /// These hold what the user asked for, regardless of tier. The effective sticker state is
        /// recomputed in ApplyTierFeatures, and the effective caption state in CaptionsVisible.
        /// </summary>
        private bool _stickersWanted;
        private bool _captionsWanted;

        private System.Windows.Window _overlay;
        /// <summary>
        /// Stretch.Fill scales the capture-sized bitmap to the overlay's size, so ShowFrame has to
        /// rescale caption positions by the same ratio.
        /// </summary>
        private readonly System.Windows.Controls.Image _overlayImage = new System.Windows.Controls.Image { Stretch = Stretch.Fill };
        /// <summary>
        /// Added to the grid after the image, so captions draw on top of the censored pixels.
        /// </summary>
        private readonly Canvas _captionCanvas = new Canvas();

        public MosaicProcessor Processor { get; }
        public CountdownOverlay CountdownOverlay { get; }
        public bool SuppressCaptionsDuringCountdown { get; set; } = true;

        public CensorService(MainWindow ui, SubscriptionInfo subInfo, MosaicProcessor processor)
        {
            _ui = ui;
            _subInfo = subInfo;
            Processor = processor;
            CountdownOverlay = new CountdownOverlay();
        }

        /// <summary>
        /// A null subscription counts as unpaid because both null-conditional comparisons are
        /// false.
        /// </summary>
        private bool IsPaidTier => _subInfo?.Tier == "patreon" || _subInfo?.Tier == "plus";

        /// <summary>
        /// Captions hide while the countdown runs only when SuppressCaptionsDuringCountdown is
        /// true. Otherwise, wish plus a paid tier is enough.
        /// </summary>
        private bool CaptionsVisible =>
            _captionsWanted && IsPaidTier && !(SuppressCaptionsDuringCountdown && CountdownOverlay.IsRunning);

        // ════════════════════════════════════════════════════
        //  설정 (다음 프레임부터 적용)
        // ════════════════════════════════════════════════════

        public void UpdateSetting(string key, object value)
        {
            // A sticker change must be re-gated by tier at once. A caption change is only stored,
            // because CaptionsVisible is read on every frame. Every other key is forwarded to the
            // processor unchanged.
            switch (key)
            {
                case "EnableStickers":
                    // The cast throws if value is not a bool.
                    _stickersWanted = (bool)value;
                    ApplyTierFeatures();
                    break;
                case "EnableCaptions":
                    _captionsWanted = (bool)value;
                    break;
                default:
                    Processor.UpdateSetting(key, value);
                    break;
            }
        }

        /// <summary>
        /// Disabling sends a null file list. The processor treats it as empty, drops that target's
        /// stickers, and falls back to the shared sticker folder for it.
        /// </summary>
        public void SetTargetStickerConfig(string target, bool enabled, List<string> pngs) =>
            Processor.UpdateSetting("TargetStickers", (target, enabled ? (IEnumerable<string>)pngs : null));

        public void SetBlackedEnabled(bool enabled) => Processor.UpdateSetting("Blacked", enabled);

        public void SetSafeZoneTargets(IEnumerable<string> targets) => Processor.UpdateSetting("SafeZoneTargets", targets);

        public void SetCountdownLanguage(string code) => CountdownOverlay.Language = code;

        /// <summary>
        /// A downgrade turns stickers off in the processor but keeps _stickersWanted, so upgrading
        /// again restores them without asking the user.
        /// </summary>
        public void UpdateTier(SubscriptionInfo subInfo)
        {
            _subInfo = subInfo;
            ApplyTierFeatures();
        }

        private void ApplyTierFeatures() => Processor.UpdateSetting("EnableStickers", _stickersWanted && IsPaidTier);

        // ════════════════════════════════════════════════════
        //  시작 / 중지 / 캡처
        // ════════════════════════════════════════════════════

        public void Start()
        {
            // Calling Start again while running is a no-op.
            if (_running) return;
            // The overlay is created on the first Start only and is reused across later Start/Stop
            // cycles.
            if (_overlay == null)
            {
                var grid = new Grid();
                grid.Children.Add(_overlayImage);
                grid.Children.Add(_captionCanvas);
                _overlay = OverlayInterop.Create(grid);
                _overlay.Left = 0;
                _overlay.Top = 0;
                // Sized to the primary screen in WPF units, matching CaptureScreen, which also
                // captures only the primary screen.
                _overlay.Width = System.Windows.SystemParameters.PrimaryScreenWidth;
                _overlay.Height = System.Windows.SystemParameters.PrimaryScreenHeight;
            }
            _overlay.Show();
            // Set before the thread starts so the loop's while condition is already true.
            _running = true;
            _ui.SetRunning(true);
            _ui.LogMessage(Strings.LogScreenWatchStart);
            // A background thread does not keep the process alive on exit.
            _loop = new Thread(RunLoop) { IsBackground = true, Name = "CensorLoop" };
            _loop.Start();
        }

        public void Stop()
        {
            if (!_running) return;
            _running = false;
            // Join waits for the frame in progress to finish before the overlay is hidden and the
            // UI is told it stopped.
            _loop.Join();
            _overlay?.Hide();
            _ui.SetRunning(false);
        }

        private void RunLoop()
        {
            // The session stopwatch feeds the final average; the interval stopwatch feeds the FPS
            // line logged every 10 seconds.
            var session = Stopwatch.StartNew();
            var interval = Stopwatch.StartNew();
            int frames = 0, intervalFrames = 0;
            while (_running)
            {
                try
                {
                    // frame and result are disposed at the end of each iteration. Only the frozen
                    // bitmap, the caption list and the width cross into the dispatcher call.
                    using var frame = CaptureScreen();
                    using var result = Processor.Process(frame);
                    var bitmap = ToOverlayBitmap(result);
                    // The display-name table must match the model that produced the class names.
                    var names = Processor.isObbMode ? ModelRegistry.Oriented : ModelRegistry.Standard;
                    // Captions are built on the loop thread from the axis-aligned bounds of each
                    // covered box. When captions are hidden, the list is empty, so ShowFrame just
                    // clears the canvas.
                    var captions = CaptionsVisible
                        ? result.Covered.Select(d => (names.GetDisplayName(d.ClassName), d.Box.BoundingRect())).ToList()
                        : new List<(string, Rect)>();
                    // Copied into a local so the lambda does not read the disposed frame.
                    int frameWidth = frame.Width;
                    // BeginInvoke does not block, so capture continues while the UI thread draws
                    // the previous frame.
                    _overlay.Dispatcher.BeginInvoke(new Action(() => ShowFrame(bitmap, captions, frameWidth)));

                    frames++;
                    intervalFrames++;
                    // For example, 300 frames over 10.0 seconds logs "30.0" along with the
                    // execution provider; then the interval counters reset.
                    if (interval.Elapsed.TotalSeconds >= 10)
                    {
                        _ui.LogMessage(string.Format(Strings.LogFpsAndDevice,
                            (intervalFrames / interval.Elapsed.TotalSeconds).ToString("F1"), Processor.CurrentExecutionProvider));
                        interval.Restart();
                        intervalFrames = 0;
                    }
                }
                catch (Exception ex)
                {
                    // After an error the loop pauses 500 ms, so a persistent failure logs about
                    // twice a second instead of spinning.
                    _ui.LogMessage(string.Format(Strings.LogProcessFrameError, ex.Message));
                    Thread.Sleep(500);
                }
            }
            // Math.Max keeps the divisor above zero if the loop stopped almost immediately.
            _ui.LogMessage(string.Format(Strings.LogSessionAvgFps, (frames / Math.Max(0.001, session.Elapsed.TotalSeconds)).ToString("F1")));
        }

        private void ShowFrame(BitmapSource bitmap, List<(string name, Rect box)> captions, int frameWidth)
        {
            // Drops frames that were queued before Stop but ran after it.
            if (!_running) return;
            _overlayImage.Source = bitmap;
            _captionCanvas.Children.Clear();
            // Converts capture pixels to overlay units. For example, a 1920-pixel capture shown on
            // an overlay 1280 units wide gives a scale of about 0.667.
            double scale = _overlay.ActualWidth / frameWidth;
            foreach (var (name, box) in captions)
            {
                var label = new TextBlock
                {
                    Text = name,
                    FontSize = 14,
                    FontWeight = System.Windows.FontWeights.Bold,
                    Foreground = Brushes.White,
                    Background = new SolidColorBrush(Color.FromArgb(160, 0, 0, 0)),
                    Padding = new System.Windows.Thickness(4, 1, 4, 1),
                };
                Canvas.SetLeft(label, box.X * scale);
                // The label sits 22 units above the box, clamped to 0 so boxes touching the top
                // edge keep their label on screen.
                Canvas.SetTop(label, Math.Max(0, box.Y * scale - 22));
                _captionCanvas.Children.Add(label);
            }
        }

        /// <summary>한 번 캡처해 같은 파이프라인으로 검열한 뒤 사진\IxlaVio 에 PNG 로 저장.</summary>
        public void CaptureAndSave()
        {
            try
            {
                using var frame = CaptureScreen();
                using var result = Processor.Process(frame);
                // A subfolder of the user's Pictures folder, created if it is missing.
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "IxlaVio");
                Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, $"IxlaVio_{DateTime.Now:yyyyMMdd_HHmmss}.png");
                // Writes the full censored frame, not the transparent overlay bitmap.
                Cv2.ImWrite(path, result.Frame);
                _ui.LogMessage(string.Format(Strings.LogCaptureSaved, path));
            }
            catch (Exception ex)
            {
                _ui.LogMessage(string.Format(Strings.LogCaptureError, ex.Message));
            }
        }

        /// <summary>주 화면을 BGR Mat 으로 캡처.</summary>
        private static Mat CaptureScreen()
        {
            var bounds = System.Windows.Forms.Screen.PrimaryScreen.Bounds;
            // In memory, 32bpp ARGB is stored in B, G, R, A byte order, which is why it can be
            // wrapped as a BGRA Mat below.
            using var bmp = new System.Drawing.Bitmap(bounds.Width, bounds.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var g = System.Drawing.Graphics.FromImage(bmp))
                g.CopyFromScreen(bounds.X, bounds.Y, 0, 0, bounds.Size);
            var data = bmp.LockBits(new System.Drawing.Rectangle(0, 0, bmp.Width, bmp.Height),
                System.Drawing.Imaging.ImageLockMode.ReadOnly, bmp.PixelFormat);
            try
            {
                // The Mat wraps the locked bitmap memory. The colour conversion therefore has to
                // finish before UnlockBits, and the returned bgr Mat owns its own data.
                using var bgra = Mat.FromPixelData(bmp.Height, bmp.Width, MatType.CV_8UC4, data.Scan0, data.Stride);
                var bgr = new Mat();
                Cv2.CvtColor(bgra, bgr, ColorConversionCodes.BGRA2BGR);
                return bgr;
            }
            finally
            {
                bmp.UnlockBits(data);
            }
        }

        /// <summary>검열된 프레임 + 가린 영역 마스크를 알파로 → 가린 곳만 보이는 BGRA 비트맵.</summary>
        private static BitmapSource ToOverlayBitmap(CensorResult result)
        {
            // The mask becomes the alpha channel: 255 where something is covered, so the censored
            // pixels show, and 0 elsewhere, so the real screen shows through the overlay.
            Mat[] channels = Cv2.Split(result.Frame);
            using var bgra = new Mat();
            Cv2.Merge(new[] { channels[0], channels[1], channels[2], result.Mask }, bgra);
            // The split channels are separate Mats and are released once merged.
            foreach (var c in channels) c.Dispose();
            // The Mat's step is passed as the stride, and the buffer size is step times height.
            var bitmap = BitmapSource.Create(bgra.Width, bgra.Height, 96, 96, PixelFormats.Bgra32, null,
                bgra.Data, (int)(bgra.Step() * bgra.Height), (int)bgra.Step());
            // Freezing makes the bitmap usable from the overlay's dispatcher thread, not just the
            // loop thread that created it.
            bitmap.Freeze();
            return bitmap;
        }

        public void Dispose()
        {
            // The loop is stopped first so no frame touches the processor after it is disposed.
            Stop();
            _overlay?.Close();
            CountdownOverlay.Close();
            Processor.Dispose();
        }
    }
}
