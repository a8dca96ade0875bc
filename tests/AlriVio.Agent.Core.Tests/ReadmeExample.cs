using System.Text.Json;
using AlriVio.Agent.Core.Alerts;
using AlriVio.Agent.Core.Enrollment;
using AlriVio.Agent.Core.Heartbeat;
using AlriVio.Agent.Core.Http;
using AlriVio.Agent.Core.Models;
using AlriVio.Agent.Platform;
using Xunit;

namespace AlriVio.Agent.Core.Tests;

/// <summary>The README's example of a caller using the library, run against a test control plane.</summary>
public class ReadmeExample
{
    [Fact]
    public async Task CallerEnrollsByCodeAndSendsAHeartbeat()
    {
        // consume-code returns ENROLLED at once, so EnrollAsync needs no polling. Every other path
        // gets the heartbeat reply with one command and a 120-second full interval.
        using var controlPlane = new ControlPlane((path, _) => path == "/remote/enrollments/consume-code"
            ? (200, """{"status":"ENROLLED","agentId":"agent-1","credentialId":"cred-1","accessToken":"token-1"}""")
            : (200, """{"ok":true,"commands":[{"id":"cmd-1"}],"policy":{"heartbeatFullSeconds":120}}"""));
        var controlPlaneUrl = controlPlane.Url;
        var commands = new List<AgentCommand>();

        // README example: begin
        IPlatformProvider platform = new TestPlatform();   // the caller's platform services
        using var api = new ApiClient(controlPlaneUrl, "0.60.21", platform.Logger);
        var enrollment = new EnrollmentManager(api, platform.CredentialStore, platform.SystemInfoCollector,
            platform.Logger, "0.60.21", "linux");
        // A new TestPlatform holds no identity, so TryLoadAsync gives null and enrollment runs.
        var identity = await enrollment.TryLoadAsync(CancellationToken.None)
            ?? await enrollment.EnrollAsync("abc-123", controlPlaneUrl, CancellationToken.None);

        await using var heartbeat = new HeartbeatManager(api, platform, platform.Logger, "0.60.21",
            () => identity.AgentId, new AlertEvaluator(platform.Logger));
        heartbeat.CommandReceived += (_, command) => commands.Add(command);
        await heartbeat.SendOnceAsync(HeartbeatLevel.Full, CancellationToken.None);
        // README example: end

        var requests = controlPlane.Requests.ToArray();
        // The code goes out uppercased.
        Assert.Contains("\"code\":\"ABC-123\"", requests[0].Body);
        Assert.Equal("agent-1", identity.AgentId);
        // TestPlatform keys secrets as service "/" account, so this is service com.alrivio.agent,
        // account identity.
        Assert.Contains("token-1", ((TestPlatform)platform).Secrets["com.alrivio.agent/identity"]);
        Assert.Equal(("/remote/agents/agent-1/heartbeat", "Bearer token-1"), (requests[1].Path, requests[1].Auth));
        var beat = JsonDocument.Parse(requests[1].Body).RootElement;
        Assert.Equal("full", beat.GetProperty("level").GetString());
        // TestPlatform's scan returns one Critical patch.
        Assert.Equal(1, beat.GetProperty("patches").GetProperty("criticalCount").GetInt32());
        // FIREWALL_OFF because TestPlatform reports the firewall as disabled.
        Assert.Equal("FIREWALL_OFF", Assert.Single(beat.GetProperty("alerts").EnumerateArray()).GetProperty("type").GetString());
        Assert.Equal("cmd-1", Assert.Single(commands).Fields["id"].GetString());
        Assert.Equal(TimeSpan.FromSeconds(120), heartbeat.FullInterval);
    }
}
