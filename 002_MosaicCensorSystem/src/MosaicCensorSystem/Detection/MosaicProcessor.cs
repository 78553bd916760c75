/*
 * Finds targets in a BGR frame with an ONNX detection model and builds a censored copy of the
 * frame plus a mask of covered pixels. Process takes the lock, calls Detect (letterbox, inference,
 * best class per candidate, per-class NMS), then calls Paint for each chosen box, which covers it
 * with ApplyEffect and optional stickers or restores the original pixels. Settings and model swaps
 * from other threads take the same lock, so each frame sees one consistent configuration. Because
 * C# locks are re-entrant, Process can call Detect and Paint can call GetPerTargetBboxExpand while
 * already holding it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using MosaicCensorSystem.Utils;
using OpenCvSharp;
using OpenCvSharp.Dnn;

namespace MosaicCensorSystem.Detection
{
    /// <summary>검출 하나: 클래스 이름, 신뢰도, 프레임 좌표의 박스(일반 모델은 Angle = 0).</summary>
    public sealed class DetectedObject
    {
        public string ClassName { get; set; }
        public float Confidence { get; set; }
        /// <summary>
        /// Center and size are in frame pixels; the angle is in degrees.
        /// </summary>
        public RotatedRect Box { get; set; }
    }

    /// <summary>한 프레임의 검열 결과: 검열된 프레임, 가린 영역 마스크(255), 가린 검출(자막용).</summary>
    public sealed class CensorResult : IDisposable
    {
        /// <summary>
        /// Owned by the result and released in Dispose, together with Mask.
        /// </summary>
        public Mat Frame { get; init; }
        /// <summary>
        /// A single-channel mask: 255 marks pixels the overlay shows, 0 marks pixels left
        /// transparent.
        /// </summary>
        public Mat Mask { get; init; }
        /// <summary>
        /// Filled only in normal mode, in painting order. That order also picks each box's sticker.
        /// </summary>
        public List<DetectedObject> Covered { get; } = new List<DetectedObject>();

        public void Dispose()
        {
            Frame?.Dispose();
            Mask?.Dispose();
        }
    }

    /// <summary>
    /// ONNX(YOLO) 모델로 대상을 찾고 프레임을 검열하는 파이프라인. UI 와 무관한 순수 OpenCvSharp 코드.
    /// 설정은 CensorService.UpdateSetting 을 거쳐 들어오며 다음 프레임부터 적용된다.
    /// </summary>
    public class MosaicProcessor : IDisposable
    {
        /// <summary>
        /// The overlap threshold above which NMS drops the lower-scoring box of the same class.
        /// </summary>
        private const float NmsThreshold = 0.45f;

        /// <summary>
        /// Guards the session and every setting field below.
        /// </summary>
        private readonly object _lock = new object();
        private InferenceSession _session;

        private CensorType _censorType = CensorType.Mosaic;
        /// <summary>
        /// For Blur this sets the kernel size; for Mosaic it is the block size in pixels.
        /// </summary>
        private int _strength = 20;
        private float _confidence = 0.3f;
        /// <summary>
        /// The target sets are replaced with new sets rather than modified.
        /// </summary>
        private HashSet<string> _targets = new HashSet<string>();
        private HashSet<string> _reverseTargets = new HashSet<string>();
        private HashSet<string> _safeZoneTargets = new HashSet<string>();
        private bool _blacked;
        private int _bboxExpand;
        private readonly Dictionary<string, (int h, int v)> _perTargetBboxExpand = new Dictionary<string, (int h, int v)>();
        private bool _stickersEnabled;
        /// <summary>
        /// Per-target sticker images, disposed when replaced and in Dispose.
        /// </summary>
        private readonly Dictionary<string, List<Mat>> _targetStickers = new Dictionary<string, List<Mat>>();
        /// <summary>
        /// Loaded from disk on the first request only; later changes in the folder are not picked
        /// up.
        /// </summary>
        private List<Mat> _allStickers;

        /// <summary>사용 중인 실행 프로바이더 (CUDA / DirectML / CPU).</summary>
        public string CurrentExecutionProvider { get; private set; }

        /// <summary>정밀(OBB) 모델 사용 중 여부.</summary>
        public bool isObbMode { get; private set; }

        /// <summary>모델을 불러온다. 파일이 없거나 깨졌으면 예외.</summary>
        public MosaicProcessor(string modelPath)
        {
            (_session, CurrentExecutionProvider) = LoadSession(modelPath);
        }

        /// <summary>CUDA(제공될 때) → DirectML → CPU 순서로 시도하고, 실패는 기록한 뒤 다음으로 넘어간다.</summary>
        private static (InferenceSession, string) LoadSession(string modelPath)
        {
            // Fails before touching ONNX Runtime, so a missing path never creates a session.
            if (string.IsNullOrEmpty(modelPath) || !File.Exists(modelPath))
                throw new FileNotFoundException("모델 파일을 찾을 수 없습니다.", modelPath);

            var available = OrtEnv.Instance().GetAvailableProviders();
            if (available.Contains("CUDAExecutionProvider"))
            {
                try
                {
                    var options = new SessionOptions();
                    // Uses GPU device 0.
                    options.AppendExecutionProvider_CUDA(0);
                    return (new InferenceSession(modelPath, options), "CUDA");
                }
                catch (Exception ex) { DiagLog.Log("Model", "CUDA 프로바이더 로드 실패 — DirectML 시도", ex); }
            }
            if (available.Contains("DmlExecutionProvider"))
            {
                try
                {
                    // DirectML is set up with memory pattern disabled and sequential execution,
                    // the options that provider needs.
                    var options = new SessionOptions { EnableMemoryPattern = false, ExecutionMode = ExecutionMode.ORT_SEQUENTIAL };
                    options.AppendExecutionProvider_DML(0);
                    return (new InferenceSession(modelPath, options), "DirectML");
                }
                catch (Exception ex) { DiagLog.Log("Model", "DirectML 프로바이더 로드 실패 — CPU 사용", ex); }
            }
            // The CPU session is created without a try, so a broken model throws to the
            // constructor or to SwitchModel.
            return (new InferenceSession(modelPath), "CPU");
        }

        /// <summary>새 모델로 교체한다. 실패하면 기존 모델을 유지하고 false.</summary>
        public bool SwitchModel(string modelPath, bool isObb)
        {
            // Loading happens outside the lock, so frames keep running on the old model until the
            // swap.
            InferenceSession session;
            string provider;
            try
            {
                (session, provider) = LoadSession(modelPath);
            }
            catch (Exception ex)
            {
                DiagLog.Log("Model", "모델 교체 실패 — 기존 모델 유지: " + modelPath, ex);
                return false;
            }

            InferenceSession old;
            lock (_lock)
            {
                old = _session;
                _session = session;
                CurrentExecutionProvider = provider;
                isObbMode = isObb;
                // 클래스가 바뀌었다: 대상 행은 모두 꺼진 채 다시 그려지므로 이전 모델의 대상도 비운다
                _targets = new HashSet<string>();
                _reverseTargets = new HashSet<string>();
                _safeZoneTargets = new HashSet<string>();
            }
            // Disposed after the lock is released. No frame can still be using the old session,
            // because inference holds the same lock.
            old?.Dispose();
            return true;
        }

        /// <summary>
        /// CensorType, Strength, Confidence, Targets, ReverseTargets, SafeZoneTargets, Blacked,
        /// BboxExpand(%), PerTargetBboxExpand((cls, h, v)), EnableStickers, TargetStickers((target, files)).
        /// </summary>
        public void UpdateSetting(string key, object value)
        {
            lock (_lock)
            {
                switch (key)
                {
                    case "CensorType": _censorType = (CensorType)value; break;
                    // Clamped to at least 1, so the blur kernel and mosaic block never become
                    // zero.
                    case "Strength": _strength = Math.Max(1, Convert.ToInt32(value)); break;
                    case "Confidence": _confidence = Convert.ToSingle(value); break;
                    // The cast throws if value is not an IEnumerable<string>.
                    case "Targets": _targets = new HashSet<string>((IEnumerable<string>)value); break;
                    case "ReverseTargets": _reverseTargets = new HashSet<string>((IEnumerable<string>)value); break;
                    case "SafeZoneTargets": _safeZoneTargets = new HashSet<string>((IEnumerable<string>)value); break;
                    case "Blacked": _blacked = (bool)value; break;
                    case "BboxExpand": _bboxExpand = Convert.ToInt32(value); break;
                    case "PerTargetBboxExpand":
                        // The value must be exactly a (string, int, int) tuple, or the unboxing
                        // cast throws.
                        var (cls, h, v) = ((string, int, int))value;
                        _perTargetBboxExpand[cls] = (h, v);
                        break;
                    case "EnableStickers": _stickersEnabled = (bool)value; break;
                    case "TargetStickers":
                        var (target, files) = ((string, IEnumerable<string>))value;
                        // Old stickers are disposed before reloading. A null or empty file list
                        // leaves no entry, so StickersFor falls back to the shared folder.
                        if (_targetStickers.Remove(target, out var oldStickers)) oldStickers.ForEach(m => m.Dispose());
                        var loaded = LoadStickers(files ?? Enumerable.Empty<string>());
                        if (loaded.Count > 0) _targetStickers[target] = loaded;
                        break;
                    default:
                        // Unknown keys are logged and ignored. CensorService forwards every key it
                        // does not handle to this method.
                        DiagLog.Log("Processor", "알 수 없는 설정: " + key);
                        break;
                }
            }
        }

        /// <summary>대상별 (가로, 세로) 확장 %, 없으면 전체 확장 % 를 둘 다에.</summary>
        public (int h, int v) GetPerTargetBboxExpand(string cls)
        {
            lock (_lock)
            {
                // Per-class values win; otherwise the global percentage applies to both axes.
                return _perTargetBboxExpand.TryGetValue(cls, out var hv) ? hv : (_bboxExpand, _bboxExpand);
            }
        }

        // ════════════════════════════════════════════════════
        //  검출
        // ════════════════════════════════════════════════════

        /// <summary>프레임(BGR)에서 신뢰도 이상인 객체를 찾는다 (클래스별 NMS, 프레임 픽셀 좌표).</summary>
        public List<DetectedObject> Detect(Mat frame)
        {
            lock (_lock)
            {
                var input = _session.InputMetadata.First();
                int[] dims = input.Value.Dimensions;
                // A non-positive dimension means the model accepts any size, so 640 is used.
                int inH = dims.Length == 4 && dims[2] > 0 ? dims[2] : 640;
                int inW = dims.Length == 4 && dims[3] > 0 ? dims[3] : 640;

                // 레터박스: 비율 유지 축소 + 가운데 배치 (나머지는 회색 114)
                float scale = Math.Min((float)inW / frame.Width, (float)inH / frame.Height);
                int newW = Math.Max(1, (int)Math.Round(frame.Width * scale));
                int newH = Math.Max(1, (int)Math.Round(frame.Height * scale));
                int padX = (inW - newW) / 2, padY = (inH - newH) / 2;
                using var boxed = new Mat(inH, inW, MatType.CV_8UC3, new Scalar(114, 114, 114));
                using (var resized = frame.Resize(new Size(newW, newH)))
                using (var roi = new Mat(boxed, new Rect(padX, padY, newW, newH)))
                    resized.CopyTo(roi);

                var data = new float[3 * inH * inW];
                // Scales pixels to 0..1, swaps BGR to RGB and lays the data out as NCHW, matching
                // the tensor shape built next.
                using (var blob = CvDnn.BlobFromImage(boxed, 1.0 / 255, new Size(inW, inH), new Scalar(), swapRB: true, crop: false))
                    Marshal.Copy(blob.Data, data, 0, data.Length);
                var tensor = new DenseTensor<float>(data, new[] { 1, 3, inH, inW });

                using var results = _session.Run(new[] { NamedOnnxValue.CreateFromTensor(input.Key, tensor) });
                var output = results.First().AsTensor<float>();
                // The output is [1, rows, count]. Candidate i's value in row r is at index r *
                // count + i, and the first four rows are center x, center y, width and height.
                int rows = output.Dimensions[1], count = output.Dimensions[2];
                float[] o = output.ToArray();

                // 일반: [1, 4+classes, N] / 정밀: [1, 4+classes+1, N] (마지막 행이 각도, 라디안)
                int classCount = rows - 4 - (isObbMode ? 1 : 0);
                string[] names = (isObbMode ? ModelRegistry.Oriented : ModelRegistry.Standard).Classes;

                var candidates = new List<DetectedObject>();
                for (int i = 0; i < count; i++)
                {
                    int best = -1;
                    float bestScore = 0;
                    for (int c = 0; c < classCount; c++)
                    {
                        float s = o[(4 + c) * count + i];
                        if (s > bestScore) { bestScore = s; best = c; }
                    }
                    // A candidate is skipped if no class scored above 0, the best score is under
                    // the confidence setting, or the class index has no name in the registry.
                    if (best < 0 || bestScore < _confidence || best >= names.Length) continue;

                    // Undoes the letterbox. With the example above, a model y of 320 maps to (320
                    // - 140) / 0.333 = 540 in the frame.
                    var center = new Point2f((o[i] - padX) / scale, (o[count + i] - padY) / scale);
                    var size = new Size2f(o[2 * count + i] / scale, o[3 * count + i] / scale);
                    // The model gives radians; RotatedRect expects degrees.
                    float angle = isObbMode ? (float)(o[(4 + classCount) * count + i] * 180 / Math.PI) : 0f;
                    candidates.Add(new DetectedObject { ClassName = names[best], Confidence = bestScore, Box = new RotatedRect(center, size, angle) });
                }

                var kept = new List<DetectedObject>();
                // NMS runs per class, so overlapping boxes of different classes all survive.
                foreach (var group in candidates.GroupBy(d => d.ClassName))
                {
                    var list = group.ToList();
                    CvDnn.NMSBoxes(list.Select(d => d.Box), list.Select(d => d.Confidence),
                        _confidence, NmsThreshold, out int[] indices);
                    kept.AddRange(indices.Select(k => list[k]));
                }
                return kept;
            }
        }

        // ════════════════════════════════════════════════════
        //  검열
        // ════════════════════════════════════════════════════

        /// <summary>
        /// 프레임을 검열한다. 일반 모드: 대상 박스(확장 포함)를 효과로 덮고 스티커를 얹는다.
        /// 역검열(blacked) 모드: 전체를 검게, 역검열 대상 박스만 드러낸다. 세이프존 대상 박스는 어느 모드에서도 가리지 않는다.
        /// </summary>
        public CensorResult Process(Mat frame)
        {
            lock (_lock)
            {
                var detections = Detect(frame);
                var result = new CensorResult
                {
                    Frame = _blacked ? new Mat(frame.Size(), frame.Type(), Scalar.Black) : frame.Clone(),
                    Mask = new Mat(frame.Size(), MatType.CV_8UC1, Scalar.All(_blacked ? 255 : 0)),
                };

                if (_blacked)
                {
                    // In reversed mode only reverse targets are revealed, and Covered stays empty,
                    // so no captions appear.
                    foreach (var d in detections.Where(d => _reverseTargets.Contains(d.ClassName)))
                        Paint(frame, result, d, reveal: true, 0);
                }
                else
                {
                    // A class in both the target and safe-zone sets is never covered.
                    foreach (var d in detections.Where(d => _targets.Contains(d.ClassName) && !_safeZoneTargets.Contains(d.ClassName)))
                    {
                        // The index is the number of boxes already covered, so stickers cycle.
                        // With 3 stickers, the fourth covered box gets stickers[0] again.
                        if (Paint(frame, result, d, reveal: false, result.Covered.Count))
                            result.Covered.Add(d);
                    }
                }

                // Safe-zone boxes are restored last in both modes, which also undoes any covering
                // that spilled into them from neighbouring boxes.
                foreach (var d in detections.Where(d => _safeZoneTargets.Contains(d.ClassName)))
                    Paint(frame, result, d, reveal: true, 0);

                return result;
            }
        }

        /// <summary>검출 박스(확장 적용) 안을 덮거나(reveal=false) 원본으로 되돌린다(reveal=true).</summary>
        private bool Paint(Mat frame, CensorResult result, DetectedObject d, bool reveal, int index)
        {
            var (h, v) = GetPerTargetBboxExpand(d.ClassName);
            // The box grows around the same center. For example, 100x50 with h = 20 and v = 10
            // becomes 120x55.
            var grown = new RotatedRect(d.Box.Center,
                new Size2f(d.Box.Size.Width * (1 + h / 100f), d.Box.Size.Height * (1 + v / 100f)), d.Box.Angle);
            // 박스는 [x0, x1) 픽셀 범위 — FillConvexPoly 는 꼭짓점을 포함하므로 큰 쪽 꼭짓점은 한 픽셀 안으로
            Point[] polygon = grown.Points().Select(p => new Point(
                p.X > grown.Center.X ? (int)Math.Ceiling(p.X) - 1 : (int)Math.Floor(p.X),
                p.Y > grown.Center.Y ? (int)Math.Ceiling(p.Y) - 1 : (int)Math.Floor(p.Y))).ToArray();
            // Clipped to the frame. A box entirely outside returns false, so it is not added to
            // Covered.
            Rect rect = Cv2.BoundingRect(polygon) & new Rect(0, 0, frame.Width, frame.Height);
            if (rect.Width <= 0 || rect.Height <= 0) return false;

            using var shape = new Mat(rect.Size, MatType.CV_8UC1, Scalar.All(0));
            // The polygon is shifted into rect-local coordinates so it lines up with the ROI
            // views.
            Cv2.FillConvexPoly(shape, polygon.Select(p => new Point(p.X - rect.X, p.Y - rect.Y)), Scalar.All(255));
            // These ROI views share memory with the frame, the result frame and the mask, so
            // writing to them changes the result directly.
            using var source = new Mat(frame, rect);
            using var target = new Mat(result.Frame, rect);
            using var mask = new Mat(result.Mask, rect);

            if (reveal)
            {
                // Restores original pixels inside the rotated shape and marks them as uncovered.
                source.CopyTo(target, shape);
                mask.SetTo(Scalar.All(0), shape);
                return true;
            }

            // The effect runs on the whole bounding rect, but only pixels inside the rotated shape
            // are copied into the result.
            using var covered = ApplyEffect(source);
            var stickers = _stickersEnabled ? StickersFor(d.ClassName) : null;
            if (stickers != null && stickers.Count > 0)
                DrawSticker(covered, stickers[index % stickers.Count]);
            covered.CopyTo(target, shape);
            mask.SetTo(Scalar.All(255), shape);
            return true;
        }

        private Mat ApplyEffect(Mat source)
        {
            switch (_censorType)
            {
                case CensorType.Blur:
                    // The kernel must be odd; a strength of 20 gives 41.
                    int k = _strength * 2 + 1;
                    return source.GaussianBlur(new Size(k, k), 0);
                case CensorType.BlackBox:
                    return new Mat(source.Size(), source.Type(), Scalar.Black);
                default: // Mosaic — 강도 = 블록 크기(px)
                    // Example: a 100x60 region with a strength of 20 shrinks to 5x3, then scales
                    // back up with nearest-neighbour to form blocks.
                    int block = Math.Max(2, _strength);
                    using (var small = source.Resize(new Size(Math.Max(1, source.Width / block), Math.Max(1, source.Height / block)), 0, 0, InterpolationFlags.Area))
                        return small.Resize(source.Size(), 0, 0, InterpolationFlags.Nearest);
            }
        }

        // ════════════════════════════════════════════════════
        //  스티커
        // ════════════════════════════════════════════════════

        /// <summary>대상이 고른 스티커, 없으면 Stickers 폴더의 모든 이미지 (StickerPickerWindow 와 같은 폴더).</summary>
        private List<Mat> StickersFor(string cls)
        {
            // A target's own chosen stickers come before the shared folder set.
            if (_targetStickers.TryGetValue(cls, out var chosen)) return chosen;
            if (_allStickers == null)
            {
                string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Stickers");
                // Falls back to a Resources subfolder when the Stickers folder is absent.
                if (!Directory.Exists(dir)) dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "Stickers");
                var files = Directory.Exists(dir)
                    ? new[] { "*.png", "*.jpg", "*.jpeg" }.SelectMany(pattern => Directory.GetFiles(dir, pattern))
                    : Enumerable.Empty<string>();
                // An empty list is cached when no images are found, and Paint then draws no
                // sticker.
                _allStickers = LoadStickers(files);
            }
            return _allStickers;
        }

        private static List<Mat> LoadStickers(IEnumerable<string> files)
        {
            var stickers = new List<Mat>();
            foreach (var file in files)
            {
                // Unchanged keeps any alpha channel. Unreadable files give an empty Mat and are
                // skipped.
                var img = Cv2.ImRead(file, ImreadModes.Unchanged);
                if (img.Empty()) { img.Dispose(); continue; }
                // Grayscale images are converted to BGR so every sticker has 3 or 4 channels.
                if (img.Channels() == 1) Cv2.CvtColor(img, img, ColorConversionCodes.GRAY2BGR);
                stickers.Add(img);
            }
            return stickers;
        }

        /// <summary>스티커를 박스 크기로 늘려 알파대로 덮는다.</summary>
        private static void DrawSticker(Mat dst, Mat sticker)
        {
            // The sticker is stretched to the box without keeping its aspect ratio.
            using var resized = sticker.Resize(dst.Size());
            // A sticker without alpha replaces the whole region.
            if (resized.Channels() != 4)
            {
                resized.CopyTo(dst);
                return;
            }
            Mat[] ch = Cv2.Split(resized);
            using var bgr = new Mat();
            using var alpha = new Mat();
            using var inverse = new Mat();
            Cv2.Merge(ch.Take(3).ToArray(), bgr);
            // Alpha is converted to float weights from 0 to 1.
            ch[3].ConvertTo(alpha, MatType.CV_32FC1, 1.0 / 255);
            Cv2.Subtract(Scalar.All(1.0), alpha, inverse);
            // Each pixel becomes bgr * alpha + dst * (1 - alpha), written back into dst.
            Cv2.BlendLinear(bgr, dst, alpha, inverse, dst);
            foreach (var c in ch) c.Dispose();
        }

        public void Dispose()
        {
            lock (_lock)
            {
                _session?.Dispose();
                _session = null;
                // Releases the session and every loaded sticker, the per-target ones and the
                // shared set.
                foreach (var m in _targetStickers.Values.SelectMany(l => l).Concat(_allStickers ?? new List<Mat>()))
                    m.Dispose();
            }
        }
    }
}
