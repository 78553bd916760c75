/*
 * Builds a fixed-size dark dialog that reports GPU acceleration state from a
 * GpuDetector.DetectionResult, combined with its own scan of local folders for the bundled CUDA
 * runtime and cuDNN DLLs. The constructor stores the detection and provider text, scans for the
 * bundle, sets form properties and then builds content; the scan must come first because the
 * bundle section reads its result. Section builders stack labels and buttons down a scrolling
 * panel by taking a y coordinate and returning the next free one. Buttons open download links or
 * the runtime folder, or rename backend.json so the next launch re-detects the backend.
 */
using MosaicCensorSystem.Helpers;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace MosaicCensorSystem.UI
{
    public class GpuStatusForm : Form
    {
        /// <summary>
        /// Result of scanning one probe directory: the chosen directory plus the required CUDA
        /// runtime and cuDNN DLL names it lacks. The flags are recomputed from the lists on each
        /// read, and MissingDlls builds a new list on each call, with CUDA runtime names before
        /// cuDNN names.
        /// </summary>
        private sealed class BundleRuntimeStatus
        {
            public BundleRuntimeStatus(
                string bestDirectory,
                List<string> missingCudaRuntime,
                List<string> missingCuDnn)
            {
                BestDirectory = bestDirectory;
                MissingCudaRuntime = missingCudaRuntime;
                MissingCuDnn = missingCuDnn;
            }

            public string BestDirectory { get; }
            public List<string> MissingCudaRuntime { get; }
            public List<string> MissingCuDnn { get; }

            public bool HasAllCudaRuntime => MissingCudaRuntime.Count == 0;
            public bool HasAllCuDnn => MissingCuDnn.Count == 0;
            public bool IsComplete => HasAllCudaRuntime && HasAllCuDnn;
            public List<string> MissingDlls => MissingCudaRuntime.Concat(MissingCuDnn).ToList();
        }

        private readonly GpuDetector.DetectionResult detection;
        private readonly BundleRuntimeStatus bundleStatus;
        /// <summary>
        /// Provider text reported by the running engine; null or blank means detection has not
        /// started yet, and the session section shows a placeholder instead.
        /// </summary>
        private readonly string? currentExecutionProvider;
        /// <summary>
        /// Assigned only in CreateContent; every builder below adds to it with the null-forgiving
        /// operator, so none of them may run before CreateContent creates it.
        /// </summary>
        private Panel? contentPanel;

        public GpuStatusForm(GpuDetector.DetectionResult result, string? currentEp = null)
        {
            detection = result;
            currentExecutionProvider = currentEp;
            // Runs once per dialog, so files added to or removed from the runtime folder while the
            // dialog is open are not reflected until it is reopened.
            bundleStatus = InspectBundleRuntime();
            InitializeForm();
            CreateContent();
        }

        private void InitializeForm()
        {
            Text = "GPU 가속 상태 진단";
            Size = new Size(600, 760);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = Color.FromArgb(30, 30, 30);
            ForeColor = Color.White;
        }

        private void CreateContent()
        {
            // The panel stops at height 675 so the close button at y 700 can sit below it on the
            // form itself and stay fixed while the content scrolls.
            contentPanel = new Panel
            {
                Location = new Point(0, 0),
                Size = new Size(585, 675),
                AutoScroll = true
            };
            Controls.Add(contentPanel);

            // Running vertical cursor; each builder receives it and returns the y just below what
            // it added, so the order of these calls is the order on screen.
            int y = 20;
            y = AddLabel(y, "GPU 가속 상태 진단", 16, FontStyle.Bold, Color.White, 20, 540, 28);
            y = AddLabel(
                y,
                "IxlaVio은 사용자가 직접 GPU 가속기를 설치하는 방식이 아니라 engine/cuda 번들 런타임을 사용합니다.",
                9,
                FontStyle.Bold,
                Color.Yellow,
                20,
                540,
                35);

            y += 8;
            y = CreateCurrentSessionSection(y);
            y = CreateGpuSection(y);
            y = CreateSeparator(y + 10);

            // Three cases: any NVIDIA GPU that the detector marks eligible gets the CUDA
            // checklist; NVIDIA without eligibility gets the criteria explanation; no NVIDIA at
            // all gets a single DirectML line.
            bool hasNvidiaGpu = detection.DetectedGpus.Any(g => g.Vendor == GpuDetector.GpuVendor.Nvidia);
            bool hasEligibleNvidiaGpu = detection.HasEligibleNvidiaGpu;

            if (hasNvidiaGpu && hasEligibleNvidiaGpu)
            {
                y = AddLabel(y + 15, "CUDA bundle runtime checklist", 12, FontStyle.Bold, Color.White, 20, 540, 28);
                y = CreateComponentRow(y, detection.NvidiaDriver, allowDownload: true);
                y = CreateBundleRuntimeSection(y);
                y = CreateOnnxStatusRow(y + 5);
            }
            else if (hasNvidiaGpu)
            {
                y = CreateIneligibleNvidiaSection(y + 15);
            }
            else
            {
                y = AddLabel(
                    y + 15,
                    detection.CanUseDirectML
                        ? "DirectML GPU 가속을 사용할 수 있습니다."
                        : "DirectML을 사용할 수 없습니다. Windows 업데이트와 그래픽 드라이버를 확인해 주세요.",
                    10,
                    FontStyle.Regular,
                    detection.CanUseDirectML ? Color.LimeGreen : Color.Orange,
                    20,
                    540,
                    40);
            }

            y = CreateFinalStatus(y + 10);

            // Because DialogResult is OK, clicking the button closes the dialog when it is shown
            // modally, and AcceptButton also lets Enter trigger it.
            Button closeButton = new Button
            {
                Text = "확인",
                Location = new Point(250, 700),
                Size = new Size(100, 35),
                BackColor = Color.FromArgb(60, 60, 60),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                DialogResult = DialogResult.OK
            };
            Controls.Add(closeButton);
            AcceptButton = closeButton;
        }

        /// <summary>
        /// Picks the probe directory that best satisfies the DLL requirements. It returns the first
        /// directory holding every required DLL; otherwise it returns the existing directory with
        /// the most DLLs present, falling back to the first existing directory, then the first
        /// candidate, then an empty string.
        /// </summary>
        private static BundleRuntimeStatus InspectBundleRuntime()
        {
            var probeDirectories = GetRuntimeProbeDirectories();
            var best = probeDirectories.FirstOrDefault(Directory.Exists)
                       ?? probeDirectories.FirstOrDefault()
                       ?? "";
            // Score is the count of present DLLs across both lists. The strict greater-than keeps
            // the earlier directory on a tie, and a directory with zero present never replaces the
            // initial choice. Example: candidates with 4 and 7 present, neither complete, leave
            // the 7-present directory as best.
            int bestPresent = 0;
            foreach (var dir in probeDirectories)
            {
                if (!Directory.Exists(dir)) continue;
                var cuda = GetMissingDlls(dir, GpuDetector.RequiredCudaRuntimeDlls);
                var cudnn = GetMissingDlls(dir, GpuDetector.RequiredCuDnnDlls);
                var present = GpuDetector.RequiredCudaRuntimeDlls.Length - cuda.Count + (GpuDetector.RequiredCuDnnDlls.Length - cudnn.Count);
                if (present > bestPresent) { best = dir; bestPresent = present; }
                if (cuda.Count == 0 && cudnn.Count == 0) return new BundleRuntimeStatus(dir, cuda, cudnn);
            }
            // Recomputed for the final choice; when best is empty or does not exist, both lists
            // come back as the full required sets, so the section reports every DLL missing.
            var missingCudaRuntime = GetMissingDlls(best, GpuDetector.RequiredCudaRuntimeDlls);
            var missingCuDnn = GetMissingDlls(best, GpuDetector.RequiredCuDnnDlls);
            return new BundleRuntimeStatus(best, missingCudaRuntime, missingCuDnn);
        }

        /// <summary>
        /// Returns the required names absent from dir, compared by File.Exists on the combined
        /// path; a blank or nonexistent dir counts every name as missing.
        /// </summary>
        private static List<string> GetMissingDlls(string? dir, IEnumerable<string> requiredDlls)
        {
            if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
                return requiredDlls.ToList();
            return requiredDlls.Where(dll => !File.Exists(Path.Combine(dir, dll))).ToList();
        }

        /// <summary>
        /// Builds an ordered, duplicate-free list of candidate runtime folders; order matters
        /// because InspectBundleRuntime prefers earlier entries. Each entry is normalized with
        /// trailing separators removed and GetFullPath applied, then compared case-insensitively,
        /// and a path that makes GetFullPath throw is silently skipped.
        /// </summary>
        private static IReadOnlyList<string> GetRuntimeProbeDirectories()
        {
            var dirs = new List<string>();
            void Add(string? dir)
            {
                if (string.IsNullOrWhiteSpace(dir)) return;
                try
                {
                    var full = Path.GetFullPath(dir.TrimEnd('\\', '/'));
                    if (!dirs.Contains(full, StringComparer.OrdinalIgnoreCase)) dirs.Add(full);
                }
                catch { }
            }

            Add(AppDomain.CurrentDomain.BaseDirectory);
            try
            {
                // Reading the main module can throw for some processes, so it is guarded; usually
                // it yields the same folder as the base directory and the duplicate check drops
                // it.
                using var proc = Process.GetCurrentProcess();
                Add(Path.GetDirectoryName(proc.MainModule?.FileName ?? ""));
            }
            catch { }

            // Iterates a copy because Add appends to dirs inside the loop; only the two seed
            // folders get derived siblings. Example: seed C:\app\bin gives C:\app\cuda and then
            // C:\engine\cuda from its grandparent.
            foreach (var d in dirs.ToArray())
            {
                var parent = Directory.GetParent(d);
                if (parent != null)
                {
                    Add(Path.Combine(parent.FullName, "cuda"));
                    var grand = parent.Parent;
                    if (grand != null) Add(Path.Combine(grand.FullName, "engine", "cuda"));
                }
            }
            // Working-directory candidates come last, so they are used only when no folder derived
            // from the executable location exists.
            Add(Path.Combine(Environment.CurrentDirectory, "engine", "cuda"));
            Add(Path.Combine(Environment.CurrentDirectory, "dist", "engine", "cuda"));
            Add(Path.Combine(Environment.CurrentDirectory, "engine-deps", "cuda"));
            return dirs;
        }

        /// <summary>
        /// Opens a folder in the shell. A blank or missing path shows a warning asking for
        /// reinstallation instead, and a launch failure is reported through the shared error
        /// message strings.
        /// </summary>
        private static void OpenDirectory(string? directory)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
                {
                    MessageBox.Show("engine/cuda 폴더를 찾을 수 없습니다. IxlaVio을 재설치해 주세요.", "폴더 없음", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                Process.Start(new ProcessStartInfo { FileName = directory, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format(Properties.Strings.MsgUrlOpenError, ex.Message), Properties.Strings.MsgGenericErrorCaption, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Passes the URL to the shell via UseShellExecute so the default handler opens it; any
        /// failure is shown in a message box instead of propagating to the click handler.
        /// </summary>
        private static void OpenUrl(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    string.Format(Properties.Strings.MsgUrlOpenError, ex.Message),
                    Properties.Strings.MsgGenericErrorCaption,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Describes the running session: which engine build is loaded, the actual execution
        /// provider, and the backend config contents with a button that schedules re-detection.
        /// </summary>
        private int CreateCurrentSessionSection(int y)
        {
            y = AddLabel(y, "현재 세션", 12, FontStyle.Bold, Color.White, 20, 540, 28);

            // The engine build label is inferred solely from whether the CUDA runtime loaded in
            // this process.
            bool cudaBuild = detection.CudaRuntimeAvailable;
            y = AddLabel(y, "  실행 중인 엔진: " + (cudaBuild ? "CUDA 빌드" : "DirectML 빌드"),
                10, FontStyle.Regular, Color.LightGray, 20, 540, 25);

            if (!string.IsNullOrWhiteSpace(currentExecutionProvider))
            {
                // Provider text that starts with CPU, ignoring leading whitespace and case, is
                // treated as a fallback and drawn bold orange; any other value is green.
                bool cpuFallback = currentExecutionProvider!.TrimStart().StartsWith("CPU", StringComparison.OrdinalIgnoreCase);
                y = AddLabel(
                    y,
                    "  실행 프로바이더: " + currentExecutionProvider,
                    10,
                    cpuFallback ? FontStyle.Bold : FontStyle.Regular,
                    cpuFallback ? Color.Orange : Color.LimeGreen,
                    20, 540, 25);
            }
            else
            {
                y = AddLabel(y, "  실행 프로바이더: (검열 시작 전 — 시작 후 실제 값이 표시됩니다)",
                    9, FontStyle.Regular, Color.Gray, 20, 540, 25);
            }

            // When no backend.json is found, the config line and reset button are omitted
            // entirely.
            string? backendPath = FindBackendConfigPath();
            if (backendPath != null)
            {
                string currentCfg;
                // Line breaks are flattened to spaces so the JSON fits one label; a read error
                // shows a placeholder instead. Text over 90 characters keeps the first 90 plus an
                // ellipsis, so a 120-character config shows 91 characters.
                try { currentCfg = File.ReadAllText(backendPath).Replace("\r", "").Replace("\n", " ").Trim(); }
                catch { currentCfg = "(읽기 실패)"; }
                if (currentCfg.Length > 90) currentCfg = currentCfg.Substring(0, 90) + "…";

                y = AddLabel(y, "  백엔드 설정: " + currentCfg, 8, FontStyle.Regular, Color.Gray, 20, 540, 30);

                Button resetBtn = new Button
                {
                    Text = "백엔드 재감지 (다음 실행 시)",
                    Location = new Point(30, y),
                    Size = new Size(200, 28),
                    BackColor = Color.FromArgb(0, 120, 215),
                    ForeColor = Color.White,
                    FlatStyle = FlatStyle.Flat,
                    Cursor = Cursors.Hand
                };
                resetBtn.Click += (s, e) => ResetBackendConfig(backendPath);
                contentPanel!.Controls.Add(resetBtn);
                // 28 for the button height plus an 8-pixel gap.
                y += 36;
            }

            return y + 6;
        }

        /// <summary>
        /// Looks for config/backend.json beside the base directory, then one and two levels up,
        /// returning the first that exists; any path error yields null.
        /// </summary>
        private static string? FindBackendConfigPath()
        {
            try
            {
                string baseDir = AppContext.BaseDirectory.TrimEnd('\\', '/');
                string[] candidates =
                {
                    Path.Combine(baseDir, "config", "backend.json"),
                    Path.GetFullPath(Path.Combine(baseDir, "..", "config", "backend.json")),
                    Path.GetFullPath(Path.Combine(baseDir, "..", "..", "config", "backend.json"))
                };
                return candidates.FirstOrDefault(File.Exists);
            }
            catch { return null; }
        }

        /// <summary>
        /// Renames the config to .bak instead of deleting it, which only takes effect on the next
        /// launch. An existing .bak is removed first because the two-argument File.Move throws when
        /// the target exists; if that delete fails, the move throws and the warning box reports it.
        /// </summary>
        private void ResetBackendConfig(string backendPath)
        {
            try
            {
                string bak = backendPath + ".bak";
                try { if (File.Exists(bak)) File.Delete(bak); } catch { }
                File.Move(backendPath, bak);
                MessageBox.Show(this,
                    "백엔드 설정을 초기화했습니다.\n\nIxlaVio을 완전히 종료한 뒤 다시 실행하면 GPU 백엔드를 새로 감지합니다.",
                    "백엔드 재감지", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "백엔드 설정 초기화에 실패했습니다: " + ex.Message,
                    "백엔드 재감지", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Lists each detected GPU on its own line; with none detected it shows a single red line
        /// and returns early.
        /// </summary>
        private int CreateGpuSection(int y)
        {
            y = AddLabel(y, "감지된 GPU", 12, FontStyle.Bold, Color.White, 20, 540, 28);
            if (detection.DetectedGpus.Count == 0)
            {
                return AddLabel(y, "GPU를 찾을 수 없습니다.", 10, FontStyle.Regular, Color.Red, 30, 540, 28);
            }

            foreach (var gpu in detection.DetectedGpus)
            {
                string vendorBadge;
                switch (gpu.Vendor)
                {
                    case GpuDetector.GpuVendor.Nvidia:
                        vendorBadge = "[NVIDIA]";
                        break;
                    case GpuDetector.GpuVendor.Amd:
                        vendorBadge = "[AMD]";
                        break;
                    case GpuDetector.GpuVendor.Intel:
                        vendorBadge = "[Intel]";
                        break;
                    default:
                        vendorBadge = "[Unknown]";
                        break;
                }

                List<string> details = new List<string>();
                // Only NVIDIA entries get details. Example: VramMb 6144 gives 6.0 GB and
                // ComputeCapability 7.5 gives SM 7.5; an Unknown architecture or a zero value is
                // left out of the parentheses.
                if (gpu.Vendor == GpuDetector.GpuVendor.Nvidia)
                {
                    if (gpu.Architecture != "Unknown")
                        details.Add(gpu.Architecture);
                    if (gpu.VramMb > 0)
                        details.Add($"{gpu.VramMb / 1024.0:F1} GB");
                    if (gpu.ComputeCapability > 0)
                        details.Add($"SM {gpu.ComputeCapability:F1}");
                }

                string extra = details.Count > 0 ? " (" + string.Join(", ", details) + ")" : "";
                // NVIDIA lines are green when CUDA-eligible and orange otherwise; other vendors
                // stay light gray regardless of capability.
                Color color = gpu.Vendor == GpuDetector.GpuVendor.Nvidia
                    ? (gpu.CudaEligible ? Color.LimeGreen : Color.Orange)
                    : Color.LightGray;

                y = AddLabel(y, $"  {vendorBadge} {gpu.Name}{extra}", 10, FontStyle.Regular, color, 20, 540, 25);

                if (gpu.Vendor == GpuDetector.GpuVendor.Nvidia && !gpu.CudaEligible && !string.IsNullOrWhiteSpace(gpu.IneligibleReason))
                {
                    y = AddLabel(y, "    " + gpu.IneligibleReason, 9, FontStyle.Regular, Color.Orange, 20, 540, 35);
                }
            }

            return y;
        }

        /// <summary>
        /// Draws one checklist row: a status label at x 30 and version text at x 280 on the same y,
        /// then advances 28. A component that is not installed also gets its install guide, plus a
        /// download button only when allowDownload is set and a URL exists.
        /// </summary>
        private int CreateComponentRow(int y, GpuDetector.ComponentStatus component, bool allowDownload)
        {
            string symbol = component.IsInstalled ? "OK" : "NO";
            Color color = component.IsInstalled ? Color.LimeGreen : Color.Red;

            AddText(symbol + " " + component.Name, 30, y, 230, 24, 10, FontStyle.Bold, color);
            AddText(
                component.IsInstalled ? "설치됨: " + component.InstalledVersion : "필요: " + component.RequiredVersion,
                280,
                y + 2,
                260,
                24,
                9,
                FontStyle.Regular,
                Color.Gray);
            y += 28;

            if (!component.IsInstalled)
            {
                // Guide text gets a fixed 55-pixel label, so long guides may be clipped rather
                // than pushing later content down.
                y = AddLabel(y, component.InstallGuide, 9, FontStyle.Regular, Color.LightGray, 50, 480, 55);

                if (allowDownload && !string.IsNullOrWhiteSpace(component.DownloadUrl))
                {
                    Button btn = new Button
                    {
                        Text = component.Name + " 다운로드",
                        Location = new Point(50, y),
                        Size = new Size(190, 28),
                        BackColor = Color.FromArgb(0, 120, 215),
                        ForeColor = Color.White,
                        FlatStyle = FlatStyle.Flat,
                        Cursor = Cursors.Hand
                    };
                    btn.Click += (s, e) => OpenUrl(component.DownloadUrl);
                    contentPanel!.Controls.Add(btn);
                    y += 35;
                }
            }

            return y + 8;
        }

        /// <summary>
        /// Shows separate OK or NO rows for the CUDA runtime and cuDNN sets found by
        /// InspectBundleRuntime, the directory checked, and either a readiness message or the
        /// missing list with a folder button.
        /// </summary>
        private int CreateBundleRuntimeSection(int y)
        {
            Color cudaColor = bundleStatus.HasAllCudaRuntime ? Color.LimeGreen : Color.Red;
            Color cudnnColor = bundleStatus.HasAllCuDnn ? Color.LimeGreen : Color.Red;

            AddText(
                (bundleStatus.HasAllCudaRuntime ? "OK" : "NO") + " CUDA Runtime 번들",
                30, y, 230, 24, 10, FontStyle.Bold, cudaColor);
            AddText(
                bundleStatus.HasAllCudaRuntime ? "CUDA 12 DLL 확인됨" : $"{bundleStatus.MissingCudaRuntime.Count}개 누락",
                280,
                y + 2,
                260,
                24,
                9,
                FontStyle.Regular,
                Color.Gray);
            y += 28;

            AddText(
                (bundleStatus.HasAllCuDnn ? "OK" : "NO") + " cuDNN 번들",
                30, y, 230, 24, 10, FontStyle.Bold, cudnnColor);
            AddText(
                bundleStatus.HasAllCuDnn ? "cuDNN 9 DLL 확인됨" : $"{bundleStatus.MissingCuDnn.Count}개 누락",
                280,
                y + 2,
                260,
                24,
                9,
                FontStyle.Regular,
                Color.Gray);
            y += 28;

            if (!string.IsNullOrWhiteSpace(bundleStatus.BestDirectory))
            {
                y = AddLabel(y, "확인 경로: " + bundleStatus.BestDirectory, 8, FontStyle.Regular, Color.Gray, 50, 500, 35);
            }

            // A complete bundle ends the section early, skipping the missing list and folder
            // button. CUDA counts as running only when the provider text does not start with CPU
            // and contains CUDA; otherwise the message depends on whether this process loaded the
            // CUDA build or DirectML.
            if (bundleStatus.IsComplete)
            {
                bool cudaRunning = !string.IsNullOrWhiteSpace(currentExecutionProvider)
                                   && !currentExecutionProvider!.TrimStart().StartsWith("CPU", StringComparison.OrdinalIgnoreCase)
                                   && currentExecutionProvider!.IndexOf("CUDA", StringComparison.OrdinalIgnoreCase) >= 0;
                if (cudaRunning)
                {
                    return AddLabel(y, "번들 런타임이 준비되었고, 현재 CUDA GPU 가속이 활성화되어 있습니다.", 9, FontStyle.Bold, Color.LimeGreen, 50, 500, 35);
                }
                return detection.CudaRuntimeAvailable
                    ? AddLabel(y, "번들 런타임이 준비되었습니다. 앱을 재시작하면 CUDA GPU 가속이 활성화됩니다.", 9, FontStyle.Bold, Color.LimeGreen, 50, 500, 35)
                    : AddLabel(y, "번들 런타임은 준비되어 있지만, 현재 DirectML 엔진으로 실행 중이라 재시작만으로는 CUDA가 활성화되지 않습니다. 위 '현재 세션'의 [백엔드 재감지] 버튼을 사용해 주세요.", 9, FontStyle.Bold, Color.Orange, 50, 500, 55);
            }

            // At most eight names are listed. Example: 11 missing shows eight names followed by a
            // suffix counting the remaining 3.
            string missing = string.Join(", ", bundleStatus.MissingDlls.Take(8));
            if (bundleStatus.MissingDlls.Count > 8)
            {
                missing += $" 외 {bundleStatus.MissingDlls.Count - 8}개";
            }

            y = AddLabel(
                y,
                "번들 런타임이 불완전합니다. Downloads 폴더의 cuDNN zip을 복사하지 말고 IxlaVio을 재설치하거나 배포본을 다시 받아 주세요.",
                9,
                FontStyle.Bold,
                Color.Orange,
                50,
                500,
                55);

            y = AddLabel(y, "누락 DLL: " + missing, 8, FontStyle.Regular, Color.LightGray, 50, 500, 45);

            Button openFolderButton = new Button
            {
                Text = "engine/cuda 폴더 열기",
                Location = new Point(50, y),
                Size = new Size(180, 30),
                BackColor = Color.FromArgb(60, 60, 60),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand
            };
            // Opens whatever directory was chosen, which may be empty or nonexistent;
            // OpenDirectory then shows its warning.
            openFolderButton.Click += (s, e) => OpenDirectory(bundleStatus.BestDirectory);
            contentPanel!.Controls.Add(openFolderButton);

            // 30 for the button plus a 10-pixel gap.
            return y + 40;
        }

        /// <summary>
        /// Reports whether ONNX Runtime loaded with CUDA in this process, taken from detection
        /// rather than the bundle scan, so a complete bundle can still show NO here until the app
        /// restarts.
        /// </summary>
        private int CreateOnnxStatusRow(int y)
        {
            string symbol = detection.CudaRuntimeAvailable ? "OK" : "NO";
            Color color = detection.CudaRuntimeAvailable ? Color.LimeGreen : Color.Red;

            AddText(symbol + " ONNX Runtime CUDA", 30, y, 230, 24, 10, FontStyle.Bold, color);
            AddText(
                detection.CudaRuntimeAvailable ? "CUDA 가속 사용 가능" : "앱 재시작 또는 재설치 필요",
                280,
                y + 2,
                260,
                24,
                9,
                FontStyle.Regular,
                Color.Gray);

            return y + 32;
        }

        /// <summary>
        /// Explains why an NVIDIA GPU is not used for CUDA: the detector's primary reason if any,
        /// the minimum criteria, and whether DirectML or CPU will run instead.
        /// </summary>
        private int CreateIneligibleNvidiaSection(int y)
        {
            y = AddLabel(y, "이 NVIDIA GPU는 CUDA 가속 대상이 아닙니다.", 12, FontStyle.Bold, Color.Orange, 20, 540, 28);

            string reason = detection.GetPrimaryIneligibleReason();
            if (!string.IsNullOrWhiteSpace(reason))
            {
                y = AddLabel(y, "사유: " + reason, 10, FontStyle.Regular, Color.LightGray, 20, 520, 40);
            }

            // Minimum VRAM is shown in whole gigabytes by integer division, so a 3500 MB threshold
            // would display as 3.
            string criteria =
                $"최소 아키텍처: Pascal 이상 / SM {GpuDetector.MinComputeCapability:F1}+\n" +
                $"최소 VRAM: {GpuDetector.MinVramMb / 1024} GB\n" +
                "권장 모델: GTX 1660 Super / RTX 2060 이상\n" +
                "Maxwell 계열은 DirectML 모드가 정상 동작 경로입니다.";
            y = AddLabel(y, criteria, 9, FontStyle.Regular, Color.LightGray, 40, 500, 80);

            return AddLabel(
                y,
                detection.CanUseDirectML
                    ? "DirectML GPU 가속으로 실행됩니다."
                    : "DirectML도 사용할 수 없어 CPU 모드로 실행됩니다.",
                10,
                FontStyle.Bold,
                detection.CanUseDirectML ? Color.DeepSkyBlue : Color.Orange,
                40,
                500,
                35);
        }

        /// <summary>
        /// Summary line with fixed priority: CUDA usable beats DirectML usable, which beats no
        /// acceleration.
        /// </summary>
        private int CreateFinalStatus(int y)
        {
            y = CreateSeparator(y);

            string finalStatus;
            Color statusColor;
            if (detection.CanUseCuda)
            {
                finalStatus = "CUDA GPU 가속을 사용할 수 있습니다.";
                statusColor = Color.LimeGreen;
            }
            else if (detection.CanUseDirectML)
            {
                finalStatus = "DirectML GPU 가속을 사용할 수 있습니다.";
                statusColor = Color.DeepSkyBlue;
            }
            else
            {
                finalStatus = "GPU 가속을 사용할 수 없습니다. 위 항목을 확인해 주세요.";
                statusColor = Color.Orange;
            }

            return AddLabel(y + 12, finalStatus, 11, FontStyle.Bold, statusColor, 20, 540, 30);
        }

        /// <summary>
        /// Adds a 2-pixel etched line and returns 5 pixels lower, leaving a small gap before the
        /// next content.
        /// </summary>
        private int CreateSeparator(int y)
        {
            Label separator = new Label
            {
                BorderStyle = BorderStyle.Fixed3D,
                Location = new Point(20, y),
                Size = new Size(540, 2)
            };
            contentPanel!.Controls.Add(separator);
            return y + 5;
        }

        /// <summary>
        /// Places a label at the given y and returns y plus its height, which is how sections stack
        /// without overlap.
        /// </summary>
        private int AddLabel(int y, string text, float fontSize, FontStyle style, Color color, int x, int width = 540, int height = 28)
        {
            AddText(text, x, y, width, height, fontSize, style, color);
            return y + height;
        }

        /// <summary>
        /// Every text element goes into contentPanel, not the form, so it scrolls with the rest;
        /// each label gets its own Font instance.
        /// </summary>
        private void AddText(string text, int x, int y, int width, int height, float fontSize, FontStyle style, Color color)
        {
            Label label = new Label
            {
                Text = text,
                Font = new Font("맑은 고딕", fontSize, style),
                Location = new Point(x, y),
                Size = new Size(width, height),
                ForeColor = color
            };
            contentPanel!.Controls.Add(label);
        }
    }
}
