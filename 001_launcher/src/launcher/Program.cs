/*
 * Launches the engine executable for one track, either "cuda" or "directml", and passes back its
 * exit code. Main first reads the track from config/backend.json. It runs the engine's
 * --gpu-detect mode again when the file is missing or unreadable, when a "cuda" choice fails
 * verification, or when an earlier failure marker has retries left. The detection path writes its
 * result or fallback into the same JSON file, which later launches read. Every failure along the
 * way falls back to directml or ends with a fatal message box.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Text.Json;

namespace IxlaVio.Launcher;

/// <summary>
/// IxlaVio 런처. 엔진 트랙을 골라 MosaicCensorSystem.exe를 자식 프로세스로 실행하는 얇은 래퍼.
///
/// 책임:
/// 1) {baseDir}/config/backend.json을 읽어 어떤 엔진 트랙을 띄울지 결정
///    (없거나 검증되지 않았거나 실패 기록이 있으면 엔진의 --gpu-detect 서브모드로 재감지)
/// 2) 해당 트랙의 MosaicCensorSystem.exe를 자식 프로세스로 기동 후 종료코드를 그대로 반환
/// </summary>
internal static class Program
{
    private const uint MB_OK = 0x00000000;
    private const uint MB_ICONERROR = 0x00000010;
    /// <summary>
    /// Limits redetection driven by the "error" marker: once the stored retryCount reaches 3, the
    /// cached backend is used as is.
    /// </summary>
    private const int MaxDetectRetries = 3;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBox(nint hWnd, string text, string caption, uint type);

    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            string baseDir = AppContext.BaseDirectory;
            string configPath = Path.Combine(baseDir, "config", "backend.json");

            // An empty string means no usable value, whether the file is missing, unparsable, has
            // no "backend" property or holds a non-string one.
            string backend = ReadBackendConfig(configPath);
            if (string.IsNullOrEmpty(backend))
            {
                backend = DetectAndPersistBackend(baseDir, configPath, 0);
            }
            else if (backend == "cuda" && !IsTrustedCudaConfig(configPath))
            {
                Console.WriteLine("[Launcher] cached CUDA backend is not verified; running GPU detection again");
                backend = DetectAndPersistBackend(baseDir, configPath, 0);
            }
            else if (HasFallbackErrorMarker(configPath, out int retryCount) && retryCount < MaxDetectRetries)
            {
                Console.WriteLine($"[Launcher] 이전 감지가 실패 기록으로 남음 (재시도 {retryCount + 1}/{MaxDetectRetries}) — GPU 재감지 실행");
                backend = DetectAndPersistBackend(baseDir, configPath, retryCount + 1);
            }

            // Any other string, including one written by the detection subprocess, is forced to
            // directml here.
            if (backend != "cuda" && backend != "directml")
            {
                Console.WriteLine("[Launcher] 알 수 없는 backend='" + backend + "', directml로 폴백");
                backend = "directml";
            }

            string enginePath = Path.Combine(baseDir, "engine", backend, "MosaicCensorSystem.exe");
            // Only cuda can fall back to directml here. A missing directml engine is left for the
            // fatal check below.
            if (!File.Exists(enginePath))
            {
                // cuda 엔진이 아직 설치되지 않은 버전이면 directml로 폴백
                if (backend != "directml")
                {
                    Console.WriteLine("[Launcher] " + backend + " 엔진 없음 → directml 폴백");
                    backend = "directml";
                    enginePath = Path.Combine(baseDir, "engine", backend, "MosaicCensorSystem.exe");
                }
            }

            if (!File.Exists(enginePath))
            {
                ShowFatalError(
                    "IxlaVio 엔진 파일을 찾을 수 없습니다.\n\n" +
                    "경로: " + enginePath + "\n\n" +
                    "프로그램을 재설치해주세요.");
                return 10;
            }

            // Launcher arguments are forwarded unchanged, and the engine's exit code becomes the
            // launcher's.
            return RunEngine(enginePath, args);
        }
        catch (Exception ex)
        {
            // Anything thrown outside the helpers' own handlers ends here with a dialog and exit
            // code 99.
            ShowFatalError(
                "런처 실행 중 오류가 발생했습니다.\n\n" +
                ex.GetType().Name + ": " + ex.Message + "\n\n" +
                "프로그램을 재설치하거나, Patreon/Discord로 문의해주세요.");
            return 99;
        }
    }

    private static string ReadBackendConfig(string configPath)
    {
        try
        {
            if (!File.Exists(configPath)) return "";
            string json = File.ReadAllText(configPath);
            using JsonDocument doc = JsonDocument.Parse(json);
            // GetString throws for a non-string value. The catch below turns that into "".
            if (doc.RootElement.TryGetProperty("backend", out JsonElement el))
                return el.GetString() ?? "";
        }
        catch (Exception ex)
        {
            // config 깨지면 재감지하도록 빈 값 반환
            Console.WriteLine("[Launcher] config 읽기 실패: " + ex.Message);
        }
        return "";
    }

    /// <summary>
    /// config에 감지 실패 기록("error")이 있는지 확인하고, 있으면 기록된 재시도 횟수를 돌려줌.
    /// </summary>
    private static bool HasFallbackErrorMarker(string configPath, out int retryCount)
    {
        retryCount = 0;
        try
        {
            if (!File.Exists(configPath)) return false;
            using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(configPath));
            JsonElement root = doc.RootElement;
            // Only the presence of "error" matters, whatever its value. A missing or non-integer
            // retryCount still returns true, with a count of 0.
            if (!root.TryGetProperty("error", out _))
                return false;
            if (root.TryGetProperty("retryCount", out JsonElement countEl) && countEl.TryGetInt32(out int count))
                retryCount = count;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// 저장된 cuda 선택이 감지 결과로 검증된 것인지 확인 (cudaEligible=true, compute capability 6.1 이상).
    /// </summary>
    private static bool IsTrustedCudaConfig(string configPath)
    {
        try
        {
            if (!File.Exists(configPath)) return false;
            string json = File.ReadAllText(configPath);
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            if (!root.TryGetProperty("backend", out JsonElement backendEl) || backendEl.GetString() != "cuda")
                return false;
            if (!root.TryGetProperty("cudaEligible", out JsonElement eligibleEl) || eligibleEl.ValueKind != JsonValueKind.True)
                return false;
            // A missing or non-numeric computeCapability passes. Only an explicit value below 6.1
            // rejects, so 6.0 fails and 7.5 passes.
            if (root.TryGetProperty("computeCapability", out JsonElement ccEl) && ccEl.TryGetDouble(out double cc) && cc < 6.1)
                return false;
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine("[Launcher] CUDA config validation failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// 첫 실행 감지 경로.
    /// 엔진의 --gpu-detect 서브모드를 잠깐 실행해 config에 감지 결과를 기록하게 함.
    /// 서브프로세스가 실패하거나 결과를 남기지 않으면 directml로 폴백.
    /// </summary>
    private static string DetectAndPersistBackend(string baseDir, string configPath, int retryCount)
    {
        // The directml build is preferred for detection, and cuda is tried only when it is absent.
        string enginePath = Path.Combine(baseDir, "engine", "directml", "MosaicCensorSystem.exe");
        if (!File.Exists(enginePath))
        {
            // directml 엔진이 없으면 cuda 엔진으로 감지
            enginePath = Path.Combine(baseDir, "engine", "cuda", "MosaicCensorSystem.exe");
            if (!File.Exists(enginePath))
            {
                Console.WriteLine("[Launcher] 엔진이 없어 감지 불가 — directml 기본값");
                // Each fallback below records the given retryCount and an "error" code. The next
                // launch sees this marker and redetects until the limit is reached.
                WriteConfig(configPath, "directml", "no-engine-found", retryCount);
                return "directml";
            }
        }

        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = enginePath,
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(enginePath) ?? baseDir,
            };
            // The subprocess receives the config path and is expected to write its findings there
            // itself. Its exit code is never read.
            psi.ArgumentList.Add("--gpu-detect");
            psi.ArgumentList.Add(configPath);
            using Process? p = Process.Start(psi);
            if (p == null)
            {
                WriteConfig(configPath, "directml", "detect-process-null", retryCount);
                return "directml";
            }
            // Detection gets 15 seconds. A hung process is killed, and a failed kill is ignored.
            if (!p.WaitForExit(15000))
            {
                try { p.Kill(); } catch { /* ignore */ }
                WriteConfig(configPath, "directml", "detect-timeout", retryCount);
                return "directml";
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("[Launcher] 감지 서브프로세스 실패: " + ex.Message);
            WriteConfig(configPath, "directml", "detect-exception", retryCount);
            return "directml";
        }

        // The result is read back from the file the subprocess just wrote. Nothing written, or a
        // cuda claim without cudaEligible=true, falls back to directml.
        string detected = ReadBackendConfig(configPath);
        if (string.IsNullOrEmpty(detected) || (detected == "cuda" && !IsTrustedCudaConfig(configPath)))
        {
            WriteConfig(configPath, "directml", "detect-no-output", retryCount);
            return "directml";
        }
        // If the subprocess wrote its own "error", the file is rewritten with only backend, error,
        // retryCount and a timestamp, so the current retry count is kept for the next launch.
        if (HasFallbackErrorMarker(configPath, out _))
        {
            WriteConfig(configPath, detected, "detect-failed", retryCount);
        }
        return detected;
    }

    private static void WriteConfig(string configPath, string backend, string errorCode, int retryCount)
    {
        try
        {
            string? dir = Path.GetDirectoryName(configPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // Built by string concatenation with no escaping. "O" writes a round-trip ISO 8601 UTC
            // timestamp.
            string json =
                "{\n" +
                "  \"backend\": \"" + backend + "\",\n" +
                "  \"error\": \"" + errorCode + "\",\n" +
                "  \"retryCount\": " + retryCount + ",\n" +
                "  \"detectedAt\": \"" + DateTime.UtcNow.ToString("O") + "\"\n" +
                "}\n";
            // Replaces the whole file, dropping any fields the detection subprocess had written.
            File.WriteAllText(configPath, json);
        }
        catch
        {
            // 컨피그 쓰기 실패는 기동 자체를 막지 않음 (다음 실행 때 재감지)
        }
    }

    private static int RunEngine(string enginePath, string[] forwardedArgs)
    {
        var psi = new ProcessStartInfo
        {
            FileName = enginePath,
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(enginePath) ?? AppContext.BaseDirectory,
        };
        // ArgumentList quotes each argument separately, so arguments containing spaces arrive
        // intact.
        foreach (string a in forwardedArgs)
            psi.ArgumentList.Add(a);

        using Process? p = Process.Start(psi);
        // CreateNoWindow is not set, unlike the detection run, so the engine keeps its normal
        // console behaviour.
        if (p == null)
        {
            ShowFatalError("엔진 프로세스를 시작할 수 없습니다.\n\n경로: " + enginePath);
            return 11;
        }
        // The launcher blocks for the whole engine session.
        p.WaitForExit();
        return p.ExitCode;
    }

    private static void ShowFatalError(string message)
    {
        try
        {
            // A null owner handle gives a dialog that belongs to no window.
            MessageBox(IntPtr.Zero, message, "IxlaVio 런처", MB_ICONERROR);
        }
        catch
        {
            // 메시지박스를 띄울 수 없는 환경 대비 — 콘솔로라도 남김
        }
        // The message is written to the console whether or not the dialog appeared.
        Console.WriteLine(message);
    }
}
