using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AlriVio.Agent.Core.Alerts;
using AlriVio.Agent.Core.Diagnostics;
using AlriVio.Agent.Core.Enrollment;
using AlriVio.Agent.Core.Guards;
using AlriVio.Agent.Core.Heartbeat;
using AlriVio.Agent.Core.Http;
using AlriVio.Agent.Core.Ipc;
using AlriVio.Agent.Core.Models;
using AlriVio.Agent.Core.Privacy;
using AlriVio.Agent.Core.Telemetry;
using AlriVio.Agent.Core.Update;
using AlriVio.Agent.Platform;
using Xunit;

namespace AlriVio.Agent.Core.Tests;

/// <summary>
/// Every test works in its own folder under _temp, and Dispose removes the lot.
/// </summary>
public sealed class CoreTests : IDisposable
{
    private readonly string _temp = Directory.CreateTempSubdirectory("alrivio-core-tests-").FullName;
    private readonly TestPlatform _platform = new();

    public void Dispose() => Directory.Delete(_temp, recursive: true);

    private string TempDir() => Directory.CreateDirectory(Path.Combine(_temp, Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// Up to 400 checks 25 ms apart, about 10 seconds. The final assert fails the test if the
    /// condition never came true.
    /// </summary>
    private static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 400 && !condition(); i++) await Task.Delay(25);
        Assert.True(condition());
    }

    [Fact]
    public async Task EnrollmentWaitsForApprovalThenStoresTheIdentity()
    {
        // consume-code answers PENDING_REVIEW, so the manager has to poll. The first poll stays
        // pending (polls = 1) and the second approves (polls = 2).
        var polls = 0;
        using var cp = new ControlPlane((path, _) => path == "/remote/enrollments/consume-code"
            ? (200, """{"status":"PENDING_REVIEW","enrollmentId":"enr-1"}""")
            : (200, ++polls < 2 ? """{"status":"PENDING_REVIEW"}"""
                : """{"status":"APPROVED","agentId":"agent-2","credentialId":"c","accessToken":"t2"}"""));
        using var api = new ApiClient(cp.Url, "1.0", _platform);
        var manager = new EnrollmentManager(api, _platform, _platform, _platform, "1.0", "linux")
            { PollInterval = TimeSpan.FromMilliseconds(20) };

        var identity = await manager.EnrollAsync("code", cp.Url, default);

        Assert.Equal(("agent-2", "t2"), (identity.AgentId, identity.AccessToken));
        // The last request is a status poll, with both the code and the enrollmentId in the path.
        Assert.Equal("/remote/enrollments/code/enr-1/status", cp.Requests.Last().Path);
        // TryLoadAsync reading the agent back shows the identity was stored.
        Assert.Equal("agent-2", (await manager.TryLoadAsync(default))!.AgentId);
    }

    [Fact]
    public void BatteryAlertReportsTheChargeAndItsThreshold()
    {
        var evaluator = new AlertEvaluator(_platform);
        var battery = new BatteryPayload { ChargePct = 15 };

        // 15% yields nothing on the first evaluation and one alert on the second, so a low charge
        // has to be seen twice in a row.
        Assert.Empty(evaluator.Evaluate(null, null, null, battery));
        var alert = Assert.Single(evaluator.Evaluate(null, null, null, battery));

        Assert.Equal(("BATTERY_LOW", 15d, 20d), (alert.Type, alert.Value, alert.Threshold));
    }

    [Fact]
    public async Task ThresholdsPollerAppliesServerValuesAndKeepsDefaultsForMissingFields()
    {
        // Only two fields are sent. The explicit 0 for battery health is expected to come through
        // as 0.
        using var cp = new ControlPlane((_, _) => (200, """{"cpu_percent":70,"battery_health_percent":0}"""));
        using var api = new ApiClient(cp.Url, "1.0", _platform);
        using var http = new HttpClient();
        var evaluator = new AlertEvaluator(_platform);
        await using var poller = new AlertThresholdsPoller(api, evaluator, _platform, () => "agent-1", () => "t1", http);

        await poller.StartAsync(default);
        // The poller applies values in the background, so the test waits for the CPU value to
        // land.
        await Until(() => evaluator.CurrentThresholds.CpuPercent == 70);

        var t = evaluator.CurrentThresholds;
        // Fields the server left out keep their defaults: RAM 85, disk 90, sustained 900 seconds.
        Assert.Equal((85, 90, 0, 900), (t.RamPercent, t.DiskPercent, t.BatteryHealthPercent, t.SustainedSeconds));
        Assert.Equal(("/remote/agents/agent-1/alert-thresholds", "Bearer t1"), (cp.Requests.First().Path, cp.Requests.First().Auth));
    }

    /// <summary>
    /// Records each installer's contents and path instead of running it.
    /// </summary>
    private sealed class Launcher : IInstallerLauncher
    {
        public readonly List<string> Launched = new();
        public readonly List<string> Paths = new();
        public Task<bool> LaunchAsync(string installerPath, UpdateManifest manifest, CancellationToken ct)
        {
            Launched.Add(File.ReadAllText(installerPath));
            Paths.Add(installerPath);
            return Task.FromResult(true);
        }
    }

    [Fact]
    public async Task AutoUpdaterLaunchesOnlyAVerifiedNewerInstaller()
    {
        // Lowercase hex SHA-256 of the bytes the fake server hands out as the installer.
        var sha = Convert.ToHexString(SHA256.HashData("installer-bytes"u8)).ToLowerInvariant();
        ControlPlane? cp = null;
        // cp is assigned before any request arrives, so the answer can embed the server's own URL.
        using var server = cp = new ControlPlane((path, _) => path.StartsWith("/remote/agents/version")
            ? (200, $$"""{"version":"2.0.0","downloadUrl":"{{cp!.Url}}installer","sha256":"{{sha}}","installerExtension":"exe"}""")
            : (200, "installer-bytes"));
        using var api = new ApiClient(cp.Url, "1.5.0", _platform);
        using var http = new HttpClient();
        var launcher = new Launcher();
        using var updater = new AutoUpdater(api, _platform, launcher, "1.5.0", "linux", http);

        var check = await updater.CheckAsync(default);
        Assert.True(check.HasUpdate);
        Assert.True(await updater.ApplyAsync(check.Manifest!, default));
        // Same version, but the hash "00" cannot match the download, so the launcher is not called
        // again.
        Assert.False(await updater.ApplyAsync(new UpdateManifest
            { Version = "2.0.0", DownloadUrl = cp.Url + "installer", Sha256 = "00", InstallerExtension = "exe" }, default));

        // The version check comes first, with the platform and the stable channel in the query.
        Assert.Equal("/remote/agents/version?platform=linux&channel=stable", cp.Requests.First().Path);
        Assert.Equal(["installer-bytes"], launcher.Launched);
    }

    [Fact]
    public async Task AutoUpdaterLeavesTheLaunchedInstallerInPlace()
    {
        // Every path answers with the installer bytes, since only the download is requested.
        using var cp = new ControlPlane((_, _) => (200, "installer-bytes"));
        using var api = new ApiClient(cp.Url, "1.5.0", _platform);
        using var http = new HttpClient();
        var launcher = new Launcher();
        using var updater = new AutoUpdater(api, _platform, launcher, "1.5.0", "linux", http);
        var sha = Convert.ToHexString(SHA256.HashData("installer-bytes"u8)).ToLowerInvariant();

        Assert.True(await updater.ApplyAsync(new UpdateManifest
            { Version = "2.0.0", DownloadUrl = cp.Url + "installer", Sha256 = sha, InstallerExtension = "exe" }, default));

        // The launched installer runs on after LaunchAsync returns and still reads its file.
        var installer = Assert.Single(launcher.Paths);
        Assert.True(File.Exists(installer));
        // The updater leaves the file, so the test removes it.
        File.Delete(installer);
    }

    [Fact]
    public async Task HeartbeatUploadThatTimesOutIsLoggedNotThrown()
    {
        // The server stalls for 1 s against a 200 ms client timeout, so the upload always times
        // out.
        using var cp = new ControlPlane((_, _) => { Thread.Sleep(1000); return (200, "{}"); });
        using var api = new ApiClient(cp.Url, "1.0", _platform, new HttpClient { Timeout = TimeSpan.FromMilliseconds(200) });
        api.SetBearer("t1");
        await using var heartbeat = new HeartbeatManager(api, _platform, _platform, "1.0", () => "agent-1");

        // A timeout thrown from here would end that heartbeat loop for good.
        await heartbeat.SendOnceAsync(HeartbeatLevel.Light, default);
    }

    [Fact]
    public async Task GuardConfigPollerHandsOnTheServerSettings()
    {
        // No window is sent, so the 60 seconds asserted below comes from a default.
        using var cp = new ControlPlane((_, _) => (200, """{"enabled":true,"monitoredRoots":["/data"],"bulkChangeThreshold":7,"dryRun":true}"""));
        using var api = new ApiClient(cp.Url, "1.0", _platform);
        using var http = new HttpClient();
        // TrySetResult, because the poller may hand on settings more than once.
        var received = new TaskCompletionSource<GuardSettings?>();
        await using var poller = new GuardConfigPoller(api, _platform, () => "agent-1", () => "t1",
            s => { received.TrySetResult(s); return Task.CompletedTask; }, http);

        await poller.StartAsync(default);
        var settings = (await received.Task.WaitAsync(TimeSpan.FromSeconds(10)))!;

        Assert.Equal(["/data"], settings.MonitoredRoots);
        Assert.Equal((7, 60d, true), (settings.BulkChangeThreshold, settings.BulkChangeWindow.TotalSeconds, settings.DryRun));
        Assert.Equal("/remote/agents/agent-1/guard-config", cp.Requests.First().Path);
    }

    [Fact]
    public async Task ControlChannelAnswersOneLinePerRequest()
    {
        var ipc = _platform.IpcTransportFactory;
        // Only uid 1000 passes. MemoryIpc reports 1000 for every peer, so these requests are let
        // through.
        await using var server = new ControlChannelServer(ipc, _platform, uid => uid == 1000,
            (req, _) => Task.FromResult(new ControlResponse { Ok = req.Cmd == "ping" }));
        await server.StartAsync(default);

        async Task<ControlResponse> Ask(byte[] line)
        {
            await using var conn = await ipc.ConnectAsync("control");
            await conn.SendAsync(line, default);
            return ControlProtocol.ParseResponse((await conn.ReceiveAsync(default).WaitAsync(TimeSpan.FromSeconds(10)))!.Value.Span);
        }

        Assert.True((await Ask(ControlProtocol.SerializeRequest("ping"))).Ok);
        // A line that is not JSON still gets a one-line reply, BAD_REQUEST, rather than silence.
        Assert.Equal("BAD_REQUEST", (await Ask("not json"u8.ToArray())).Error);
    }

    [Fact]
    public async Task StatusBroadcasterSendsEachFrameToConnectedClients()
    {
        await using var broadcaster = new StatusBroadcaster(_platform.IpcTransportFactory, _platform);
        await broadcaster.StartAsync(default);
        await using var client = await _platform.IpcTransportFactory.ConnectAsync("status");
        // The broadcaster must register the client before publishing, or the frame has no one to
        // go to.
        await Until(() => broadcaster.ClientCount == 1);

        await broadcaster.PublishAsync("guard", new { score = 80 });

        var frame = JsonDocument.Parse((await client.ReceiveAsync(default).WaitAsync(TimeSpan.FromSeconds(10)))!.Value).RootElement;
        Assert.Equal("guard", frame.GetProperty("type").GetString());
        Assert.Equal(80, frame.GetProperty("payload").GetProperty("score").GetInt32());
    }

    [Fact]
    public async Task TelemetryCacheQueuesAFailedSampleAndFlushesItAfterTheNextPush()
    {
        var up = false;
        // Answers 503 until up flips, so the first push fails and lands in the cache.
        using var cp = new ControlPlane((_, _) => up ? (200, "{}") : (503, "{}"));
        using var cache = new TelemetryCache(_platform, TempDir(), () => cp.Url);

        await cache.PushTelemetryAsync("agent-1", "t1", new TelemetryPayload { CpuUsagePercent = 11 });
        Assert.Equal(1, cache.CachedEntryCount());
        up = true;
        await cache.PushTelemetryAsync("agent-1", "t1", new TelemetryPayload { CpuUsagePercent = 22 });
        await cache.PushAlertsAsync("agent-1", "t1", [new AlertPayload { Type = "CPU_HIGH" }]);

        Assert.Equal(0, cache.CachedEntryCount());
        var requests = cp.Requests.ToArray();
        // The order is: failed push of 11, push of 22, the cached 11 flushed after it, then the
        // alerts.
        Assert.Equal(["/ingest/telemetry", "/ingest/telemetry", "/ingest/telemetry", "/ingest/alerts"], requests.Select(r => r.Path));
        Assert.Contains("\"cpu_usage_percent\":11", requests[2].Body);
        Assert.Contains("CPU_HIGH", requests[3].Body);
    }

    [Fact]
    public async Task DiagnosticBundleZipsEachSectionAndTheLogs()
    {
        var dir = TempDir();
        File.WriteAllText(Path.Combine(dir, "agent.log"), "started");
        var zipPath = Path.Combine(dir, "bundle.zip");

        await new DiagnosticBundle(_platform, "1.0", dir).WriteAsync(zipPath, default);

        using var zip = ZipFile.OpenRead(zipPath);
        // Entries come in a fixed order: the sections first, then log files under logs/.
        Assert.Equal(["agent.json", "security.json", "services.json", "patches.json", "processes.json", "events.json", "logs/agent.log"],
            zip.Entries.Select(e => e.FullName));
        // "cpu" is TestPlatform's CPU model. The space after the colon comes from indented JSON.
        Assert.Contains("\"cpuModel\": \"cpu\"", new StreamReader(zip.GetEntry("agent.json")!.Open()).ReadToEnd());
    }

    [Fact]
    public void ConsentAndOverridesPersistEncryptedAcrossInstances()
    {
        var dir = TempDir();
        new ConsentPreferences(dir, _platform, _platform).Remember("op-1", "screen", TimeSpan.FromHours(1), "alice");
        new LocalPolicyOverride(dir, _platform, _platform).Set("guard.enabled", "false", TimeSpan.FromHours(1));

        // The file on disk holds ciphertext, so the operation id must not appear in it.
        Assert.DoesNotContain("op-1", File.ReadAllText(Path.Combine(dir, ConsentPreferences.FileName)));
        var consent = new ConsentPreferences(dir, _platform, _platform);
        Assert.True(consent.IsRemembered("op-1", "screen"));
        // Consent is remembered per operation id, so another id with the same capability is not
        // covered.
        Assert.False(consent.IsRemembered("op-2", "screen"));
        Assert.Equal("false", new LocalPolicyOverride(dir, _platform, _platform).Get("guard.enabled"));
    }

    [Fact]
    public async Task GuardScoresCanaryNameBulkAndEntropySignalsAndRaisesTheAlarm()
    {
        var root = TempDir(); // throwaway folder; the file monitor is the test's, so no process is ever named
        await using var guard = new RansomwareGuard(_platform, new GuardSettings
        {
            MonitoredRoots = [root],
            CanaryStateFilePath = Path.Combine(TempDir(), "canaries.txt"),
            BulkChangeThreshold = 3,
            DryRun = true,
        });
        var events = new ConcurrentQueue<GuardEvent>();
        using var subscription = guard.Events.Subscribe((e, _) => { events.Enqueue(e); return Task.CompletedTask; });
        bool Seen(GuardEventKind kind) => events.Any(e => e.Kind == kind);

        await guard.StartAsync(default);
        var canaries = Directory.GetFiles(root);
        // StartAsync plants two canary files in the empty root.
        Assert.Equal(2, canaries.Length);
        Assert.Equal([root], _platform.MonitoredRoots);

        _platform.Raise(canaries[0], FileChangeKind.Modified);                          // 80
        await Until(() => Seen(GuardEventKind.CanaryTouched));
        // A canary touch alone scores 80, below the 100 that triggers a response.
        Assert.False(Seen(GuardEventKind.ResponseTriggered));
        _platform.Raise(Path.Combine(root, "HOW_TO_DECRYPT.txt"), FileChangeKind.Created); // +60 trips at 100
        await Until(() => Seen(GuardEventKind.ResponseTriggered));
        // Raise passes null as the event's last field, so the response carries no Pid.
        Assert.Null(events.First(e => e.Kind == GuardEventKind.ResponseTriggered).Pid);

        var encrypted = Path.Combine(root, "report.docx");
        // Random bytes give a high-entropy write. Three changes meet BulkChangeThreshold = 3.
        File.WriteAllBytes(encrypted, RandomNumberGenerator.GetBytes(4096));
        for (var i = 0; i < 3; i++) _platform.Raise(encrypted, FileChangeKind.Modified);
        await Until(() => Seen(GuardEventKind.BulkChange) && Seen(GuardEventKind.HighEntropyWrite));
    }
}
