/*
 * Runs the built launcher as a real dotnet process in a temp folder, beside fake engine shell
 * scripts under engine/<track>/. The tests check which engine it starts, with which arguments, and
 * how it reads or rewrites config/backend.json. Each fake engine appends "<track> <args>" to
 * calls.log and writes the given JSON on --gpu-detect. Otherwise it exits 42, so the launcher's
 * exit code shows whether the engine's code came back. The constructor and Dispose give each test
 * its own folder; the scripts rely on sh and Unix file modes.
 */
using System.Diagnostics;

namespace IxlaVio.Tests.Launcher;

/// <summary>
/// 빌드된 런처를 임시 폴더에 복사하고, 인자를 기록하는 가짜 엔진 스크립트 옆에서 실제 프로세스로 실행한다.
/// </summary>
public sealed class LauncherTests : IDisposable
{
    private const int EngineExitCode = 42;
    /// <summary>
    /// Each test instance gets its own temp folder, so call logs and configs never mix between
    /// tests.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("ixlavio-launcher-").FullName;
    private string ConfigPath => Path.Combine(_dir, "config", "backend.json");

    public LauncherTests()
    {
        // Only the launcher assembly and its runtime config are copied from the test output; the
        // engines are added per test.
        string built = AppContext.BaseDirectory;
        foreach (string file in new[] { "launcher.dll", "launcher.runtimeconfig.json" })
            File.Copy(Path.Combine(built, file), Path.Combine(_dir, file));
    }

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>engine/&lt;track&gt;/MosaicCensorSystem.exe: 인자를 기록하고, --gpu-detect 면 (실제 엔진처럼 폴더를 만들고) 주어진 config 를 쓴다.</summary>
    private void AddEngine(string track, string detectJson = "{\"backend\":\"directml\",\"cudaEligible\":false}")
    {
        string dir = Path.Combine(_dir, "engine", track);
        Directory.CreateDirectory(dir);
        string exe = Path.Combine(dir, "MosaicCensorSystem.exe");
        File.WriteAllText(exe,
            "#!/bin/sh\n" +
            $"echo \"{track} $*\" >> \"{Path.Combine(_dir, "calls.log")}\"\n" +
            $"if [ \"$1\" = \"--gpu-detect\" ]; then mkdir -p \"$(dirname \"$2\")\"; printf '%s' '{detectJson}' > \"$2\"; exit 0; fi\n" +
            $"exit {EngineExitCode}\n");
        // Without the execute bit the launcher could not start the script.
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    private void SaveConfig(string json)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        File.WriteAllText(ConfigPath, json);
    }

    private (int code, string[] calls, string output) Run(params string[] args)
    {
        // Only stdout is redirected; reading it to the end before WaitForExit keeps a full pipe
        // from blocking the child.
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, WorkingDirectory = _dir };
        psi.ArgumentList.Add(Path.Combine(_dir, "launcher.dll"));
        foreach (string a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        string log = Path.Combine(_dir, "calls.log");
        // An empty calls array means no engine was started.
        return (p.ExitCode, File.Exists(log) ? File.ReadAllLines(log) : Array.Empty<string>(), output);
    }

    [Fact]
    public void SavedBackend_RunsThatEngineWithArguments_AndReturnsItsExitCode()
    {
        AddEngine("directml");
        AddEngine("cuda");
        SaveConfig("{\"backend\":\"directml\"}");

        var (code, calls, _) = Run("--lang", "en");

        Assert.Equal(EngineExitCode, code);
        Assert.Equal(new[] { "directml --lang en" }, calls);
    }

    [Fact]
    public void NoConfig_DetectsFirst_AndStartsTheDetectedBackend()
    {
        AddEngine("directml", "{\"backend\":\"cuda\",\"cudaEligible\":true,\"computeCapability\":8.6}");
        AddEngine("cuda");

        var (code, calls, _) = Run("x");

        Assert.Equal(EngineExitCode, code);
        // Detection runs through the directml engine with the config path, then the detected cuda
        // engine gets the original arguments.
        Assert.Equal(new[] { $"directml --gpu-detect {ConfigPath}", "cuda x" }, calls);
    }

    /// <summary>
    /// Detection runs again for cuda that is not marked eligible, for compute capability 5.2, and
    /// for a detect error at retryCount 2; it does not run at retryCount 3 or for eligible cuda at
    /// 7.5.
    /// </summary>
    [Theory]
    [InlineData("{\"backend\":\"cuda\"}", true)]                                                   // 검증되지 않은 cuda
    [InlineData("{\"backend\":\"cuda\",\"cudaEligible\":true,\"computeCapability\":5.2}", true)]  // 6.1 미만
    [InlineData("{\"backend\":\"directml\",\"error\":\"detect-timeout\",\"retryCount\":2}", true)]
    [InlineData("{\"backend\":\"directml\",\"error\":\"detect-timeout\",\"retryCount\":3}", false)]
    [InlineData("{\"backend\":\"cuda\",\"cudaEligible\":true,\"computeCapability\":7.5}", false)]
    public void SavedConfig_IsDetectedAgainOnlyWhenUntrustedOrFailedUnderThreeRetries(string saved, bool detects)
    {
        AddEngine("directml");
        AddEngine("cuda");
        SaveConfig(saved);

        var (_, calls, _) = Run();

        // Only the first call matters here: did detection come before any engine start.
        Assert.Equal(detects, calls[0].StartsWith("directml --gpu-detect"));
    }

    [Fact]
    public void DetectionLeavingTheUnverifiedCuda_FallsBackToDirectMl()
    {
        // 감지가 config 를 새로 쓰지 못해 검증되지 않은 cuda 가 그대로 남은 경우
        AddEngine("directml", "{\"backend\":\"cuda\"}");
        AddEngine("cuda");
        SaveConfig("{\"backend\":\"cuda\"}");

        // The trailing space comes from the script echoing an empty argument list.
        Assert.Equal(new[] { $"directml --gpu-detect {ConfigPath}", "directml " }, Run().calls);
        // The launcher writes the detect-no-output error into the config itself.
        Assert.Contains("\"error\": \"detect-no-output\"", File.ReadAllText(ConfigPath));
    }

    [Fact]
    public void EngineGpuDetect_WritesAConfigTheLauncherUsesAsWritten()
    {
        // 이 머신에는 GPU 가 없다: 엔진의 --gpu-detect 는 directml, CUDA 대상 아님을 기록한다
        Assert.Equal(0, MosaicCensorSystem.Program.Main(new[] { "--gpu-detect", ConfigPath }));
        string written = File.ReadAllText(ConfigPath);
        Assert.Contains("\"backend\": \"directml\"", written);
        Assert.Contains("\"cudaEligible\": false", written);
        AddEngine("directml");
        AddEngine("cuda");

        Assert.Equal(new[] { "directml " }, Run().calls);
        // The launcher starts directml without detecting again and leaves the engine's config
        // byte-for-byte unchanged.
        Assert.Equal(written, File.ReadAllText(ConfigPath));
    }

    [Fact]
    public void MissingEngines_FallBackToDirectMl_ThenFailWith10()
    {
        AddEngine("directml");
        SaveConfig("{\"backend\":\"cuda\",\"cudaEligible\":true,\"computeCapability\":8.6}");
        // With no cuda engine present, the saved cuda choice falls back to directml.
        Assert.Equal(new[] { "directml " }, Run().calls);

        Directory.Delete(Path.Combine(_dir, "engine"), true);
        File.Delete(Path.Combine(_dir, "calls.log"));
        var (code, calls, output) = Run();

        // With no engine at all, the launcher exits with 10, starts nothing and prints the message
        // on stdout.
        Assert.Equal(10, code);
        Assert.Empty(calls);
        Assert.Contains("IxlaVio 엔진 파일을 찾을 수 없습니다.", output);
    }
}
