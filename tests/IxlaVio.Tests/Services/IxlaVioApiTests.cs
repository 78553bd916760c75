/*
 * Integration tests for the API client, login, tier sync, upgrade and update check, run against a
 * stub server in a separate process. ApiStubFixture is shared by the test class through
 * IClassFixture. It picks a free loopback port and starts the stub with that port and a version
 * file, then waits for the stub's first output line. Only then does it point the client code at
 * the stub through environment variables and a stubs folder put first on PATH. Server-side state
 * such as tier, payment, notifications and stalled polls changes only through TestCall posts to
 * /test/ routes.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using MosaicCensorSystem.Services;

namespace IxlaVio.Tests.Services;

/// <summary>IxlaVio API 스텁을 띄우고, 엔진이 그것을 가리키게 한다 (IXLAVIO_API_URL, IXLAVIO_UPDATE_URL, PATH 맨 앞의 stubs/).</summary>
public sealed class ApiStubFixture : IDisposable
{
    private readonly Process _server;
    public string BaseUrl { get; }
    public string VersionFile { get; } = Path.GetTempFileName();
    public HttpClient Http { get; } = new();

    public ApiStubFixture()
    {
        // Binding port 0 lets the OS choose a free port; the probe is stopped so the stub can bind
        // it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}";

        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "IxlaVioApiStub.dll"));
        psi.ArgumentList.Add(port.ToString());
        psi.ArgumentList.Add(VersionFile);
        _server = Process.Start(psi)!;
        // Blocks until the stub prints its first line, so no test request goes out before it is
        // listening.
        _server.StandardOutput.ReadLine(); // "listening on ..."

        string repo = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(repo, "IxlaVio.slnx"))) repo = Path.GetDirectoryName(repo)!;
        // ":" is the Unix PATH separator; stubs/ goes first so its programs win over same-named
        // ones.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(repo, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("IXLAVIO_API_URL", BaseUrl);
        Environment.SetEnvironmentVariable("IXLAVIO_UPDATE_URL", BaseUrl + "/raw/version.json");
    }

    /// <summary>테스트 전용 호출 — 계정 등급, 결제, 알림은 이것으로만 바뀐다.</summary>
    public async Task TestCall(string path) =>
        (await Http.PostAsync(BaseUrl + path, new StringContent(""))).EnsureSuccessStatusCode();

    public void Dispose()
    {
        // The stub process is killed and its version file removed once the whole class has run.
        _server.Kill();
        File.Delete(VersionFile);
    }
}

public class IxlaVioApiTests : IClassFixture<ApiStubFixture>
{
    private readonly ApiStubFixture _stub;
    private readonly IxlaVioApiClient _api = new();

    public IxlaVioApiTests(ApiStubFixture stub) => _stub = stub;

    private async Task<AuthService> LoggedIn()
    {
        var auth = new AuthService(_api);
        Assert.True(await auth.LoginAsync());
        return auth;
    }

    [Fact]
    public async Task Login_ConnectsThroughTheConsentPage_AndLogoutRevokes()
    {
        var auth = await LoggedIn();
        string token = auth.GetSessionToken()!;

        Assert.Equal("free", auth.Current!.Tier);
        Assert.EndsWith("@ixlavio.local", auth.Current.Email);
        Assert.Equal("free", (await _api.GetMeAsync(token))!.Tier);

        await auth.LogoutAsync();

        Assert.Null(auth.Current);
        // After logout the old token is refused, and GetMeAsync throws
        // UnauthorizedAccessException.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => _api.GetMeAsync(token));
    }

    [Fact]
    public async Task Login_RetriesAPollThatOutlastsTheClientTimeout()
    {
        await _stub.TestCall("/test/stall-poll"); // 첫 폴은 30초 제한 시간을 넘긴다
        // Passing means login still succeeded after the stalled first poll.
        await LoggedIn();
    }

    [Fact]
    public async Task TierSync_RaisesTierChanged_AndPassesOnANotificationOnce()
    {
        var auth = await LoggedIn();
        using var sync = new TierSyncService(auth, _api);
        var changes = new List<(string, string)>();
        var events = new List<string>();
        sync.TierChanged += (from, to) => changes.Add((from, to));
        sync.NotificationReceived += (type, _) => events.Add(type);

        await _stub.TestCall($"/test/tier?user={auth.Current!.UserId}&tier=patreon");
        await _stub.TestCall($"/test/notify?user={auth.Current.UserId}&event=payment_failed");
        await sync.PokeAsync();
        // The second poke sees the same tier and no new notification, so each list holds exactly
        // one entry.
        await sync.PokeAsync();

        Assert.Equal(new[] { ("free", "patreon") }, changes);
        Assert.Equal(new[] { "payment_failed" }, events);
        Assert.Equal("patreon", auth.Current.Tier);
    }

    [Fact]
    public async Task TierSync_UpgradePendingMode_CutsTheLongWaitShort()
    {
        var auth = await LoggedIn();
        using var sync = new TierSyncService(auth, _api);
        var changed = new TaskCompletionSource();
        sync.TierChanged += (_, _) => changed.TrySetResult();
        sync.Start();
        await Task.Delay(3000); // 첫 폴 뒤 60초 대기 중

        // Switched while the service is in its long wait; the tier change set one second later
        // must raise TierChanged.
        sync.EnterUpgradePendingMode();
        await Task.Delay(1000);
        await _stub.TestCall($"/test/tier?user={auth.Current!.UserId}&tier=patreon");

        // WhenAny returns whichever task finishes first; Assert.Same checks it was the event, not
        // the 8-second timeout.
        Assert.Same(changed.Task, await Task.WhenAny(changed.Task, Task.Delay(8000)));
    }

    [Fact]
    public async Task TierSync_DisposedDuringAPoll_EndsThatPollQuietly()
    {
        var sync = new TierSyncService(await LoggedIn(), _api);
        Task poll = sync.PokeAsync();
        sync.Dispose();
        // Awaiting the poll after Dispose must not throw.
        await poll;
    }

    [Fact]
    public async Task Upgrade_StaysPendingUntilPaid_ThenCompletes()
    {
        var auth = await LoggedIn();
        string token = auth.GetSessionToken()!;

        var start = await _api.StartUpgradeAsync(token, "plus");
        Assert.StartsWith(_stub.BaseUrl, start.DeepLink);
        (await _stub.Http.GetAsync(start.DeepLink)).EnsureSuccessStatusCode(); // 결제 페이지를 열어도 바뀌는 것은 없다

        var pending = await _api.GetUpgradeStatusAsync(token, start.UpgradeSessionId!);
        // Before /test/paid the upgrade reports pending with the given reason.
        Assert.Equal(("pending", "payment_not_active_yet"), (pending!.Status, pending.Reason));

        await _stub.TestCall($"/test/paid?user={auth.Current!.UserId}");
        // After the stub marks the user paid, the same session reports completed with tier plus.
        var done = await _api.GetUpgradeStatusAsync(token, start.UpgradeSessionId!);

        Assert.Equal(("completed", "plus"), (done!.Status, done.Tier));
    }

    [Fact]
    public async Task UpdateCheck_FindsANewerVersion_AndIgnoresAnOlderOrEqualOne()
    {
        File.WriteAllText(_stub.VersionFile, "{\"latest_version\":\"5.7.0\",\"download_url\":\"http://127.0.0.1/get\",\"changelog_ko\":\"변경\"}");
        var update = await UpdateChecker.CheckAsync();
        Assert.Equal(("5.7.0", "http://127.0.0.1/get", "변경"), (update!.Value.Version, update.Value.Url, update.Value.ChangelogKo));

        foreach (string version in new[] { "5.6.0", "5.5.9" })
        {
            File.WriteAllText(_stub.VersionFile, $"{{\"latest_version\":\"{version}\"}}");
            // Neither 5.6.0 nor 5.5.9 counts as an update; only 5.7.0 did.
            Assert.Null(await UpdateChecker.CheckAsync());
        }
    }
}
