using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using Alrivio.Agent.V1;
using AlriVio.Agent.Common;
using AlriVio.Agent.Common.Ipc;
using Google.Protobuf;
using NATS.Client.Core;
using NATS.NKeys;
using Xunit;

namespace AlriVio.Agent.Service.Tests;

/// <summary>
/// The worker run in-process from its start against a control plane on 127.0.0.1 (and a
/// nats-server); the agent's identity, bootstrap and staged-code files are put back afterwards.
/// </summary>
public class ServiceRunTests
{
    /// <summary>
    /// Ten days ahead lies inside the 30-day window, so the bootstrap token counts as expiring. The
    /// value is computed once, when the class is first used.
    /// </summary>
    private static readonly string Soon = DateTime.UtcNow.AddDays(10).ToString("o");

    /// <summary>Enrolls at once; the bootstrap credential expires within 30 days, so it is rotated at start.</summary>
    private static (int, string) Answer(TestControlPlane.Request r, string agentId, string? natsUrl) => r.Path.Split('/').Last() switch
    {
        "consume-code" => (200, JsonSerializer.Serialize(new
        {
            status = "ENROLLED", agentId, credentialId = "cred-1", accessToken = "access-0", accessTokenExpiresAt = Soon,
            agentBootstrapToken = "boot-0", agentBootstrapTokenExpiresAt = Soon, natsUrl, natsExpiresAt = Soon,
            natsJwt = natsUrl is null ? null : "eyJhbGciOiJub25lIn0." + Convert.ToBase64String(Encoding.UTF8.GetBytes("""{"tid":"t1"}""")).TrimEnd('=') + ".c2ln",
            natsSeed = natsUrl is null ? null : KeyPair.CreatePair(PrefixByte.User).GetSeed(),
        })),
        "access-token" => (200, $$"""{"jwt":"access-1","expiresAt":"{{Soon}}"}"""),
        "bootstrap-rotate" => (200, $$"""{"bootstrapToken":"boot-1","expiresAt":"{{DateTime.UtcNow.AddDays(90):o}}"}"""),
        _ => (200, "{}"),
    };

    /// <summary>
    /// Identity and bootstrap are deleted so the worker starts unenrolled. The pending-code file is
    /// only preserved, because each test stages its own code or none. Disposing puts all three
    /// back.
    /// </summary>
    private static PreservedFile[] KeepAgentState()
    {
        var kept = new[] { Constants.IdentityPath, Constants.BootstrapPath, Constants.PendingEnrollmentCodePath }.Select(p => new PreservedFile(p)).ToArray();
        File.Delete(Constants.IdentityPath);
        File.Delete(Constants.BootstrapPath);
        return kept;
    }

    private static async Task Until(Func<bool> done)
    {
        // Polls for up to 30 s, then asserts once more so that a timeout fails the test.
        for (var i = 0; i < 300 && !done(); i++) await Task.Delay(100);
        Assert.True(done());
    }

    /// <summary>
    /// Retries on no responders up to 50 times, about 5 s, which covers the time before the worker
    /// subscribes to its cmd subject. The 51st such failure, or any other error, propagates.
    /// </summary>
    private static async Task<CommandReply> Command(NatsConnection nats, CommandEnvelope envelope, string agentId = "a-run")
    {
        for (var i = 0; ; i++)
        {
            try
            {
                // t1 is the tid that Answer puts in the JWT payload.
                return CommandReply.Parser.ParseFrom((await nats.RequestAsync<byte[], byte[]>($"tenant.t1.agent.{agentId}.cmd", envelope.ToByteArray(),
                    replyOpts: new NatsSubOpts { Timeout = TimeSpan.FromSeconds(30) })).Data);
            }
            catch (NatsNoRespondersException) when (i < 50) { await Task.Delay(100); }
        }
    }

    [Fact]
    public async Task StagedCodeEnrollsThenTokensRefreshHeartbeatsReachNatsAndCommandsAreAnswered()
    {
        using var nats = TestNatsServer.Start();
        if (nats is null) return; // nats-server is not installed
        using var cp = new TestControlPlane();
        // Passing the server URL makes enrollment hand out a NATS URL, a JWT and a seed.
        cp.Answer = r => Answer(r, "a-run", nats.Url);
        var kept = KeepAgentState();
        File.WriteAllText(Constants.PendingEnrollmentCodePath, "CODE-1234");
        await using var client = new NatsConnection(NatsOpts.Default with { Url = nats.Url });
        var events = new ConcurrentQueue<NatsMsg<byte[]>>();
        // Subscribed before the worker starts, so the first heartbeat is not missed.
        await using var sub = await client.SubscribeCoreAsync<byte[]>("tenant.t1.agent.a-run.event.>");
        _ = Task.Run(async () => { await foreach (var m in sub.Msgs.ReadAllAsync()) events.Enqueue(m); });
        var worker = new AgentWorker();
        try
        {
            await worker.StartAsync(CancellationToken.None);
            await cp.WaitFor("/api/v2/remote/enrollments/consume-code");
            // The access token is fetched with boot-0, the rotation is confirmed with boot-1, and
            // support-state uses access-1 from the refresh rather than access-0 from enrollment.
            Assert.Equal("Bearer boot-0", (await cp.WaitFor("/api/v2/remote/agents/a-run/access-token")).Authorization);
            Assert.Equal("Bearer boot-1", (await cp.WaitFor("/api/v2/remote/agents/a-run/bootstrap-rotate-confirm")).Authorization);
            Assert.Equal("Bearer access-1", (await cp.WaitFor("/api/v2/remote/agents/a-run/support-state")).Authorization);
            Assert.False(File.Exists(Constants.PendingEnrollmentCodePath));
            Assert.Equal(nats.Url, CredentialStore.Load()!.NatsUrl);

            await Until(() => events.Any(m => m.Subject.EndsWith(".event.heartbeat.light")));
            await Until(() => events.Any(m => m.Subject.EndsWith(".event.telemetry") && Encoding.UTF8.GetString(m.Data!).Contains("\"alerts\":[")));

            var folder = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(folder, "a.txt"), "hi");
            var list = await Command(client, new CommandEnvelope { Id = "f", FileOp = new CmdFileOp { Op = "list", ArgsJson = JsonSerializer.Serialize(new { path = folder }) } });
            Assert.Equal(CommandStatus.Completed, list.Status);
            Assert.Contains("\"name\":\"a.txt\"", list.ResultJson);
            Directory.Delete(folder, true);
            // SetLogLevel with a TTL but no level is refused with INVALID_LEVEL.
            var level = await Command(client, new CommandEnvelope { Id = "l", SetLogLevel = new SetLogLevelCommand { TtlSeconds = 60 } });
            Assert.Equal((CommandStatus.Failed, "INVALID_LEVEL"), (level.Status, level.ErrorCode));
        }
        finally
        {
            // The worker stops before the files are restored, so it cannot rewrite them
            // afterwards.
            await worker.StopAsync(CancellationToken.None);
            foreach (var file in kept) file.Dispose();
        }
    }

    [Fact]
    public async Task TrayEnrollRequestEnrollsReportsItsPhasesAndStartsMonitoring()
    {
        using var cp = new TestControlPlane();
        // With no NATS URL the enrollment hands out no NATS credentials, so this test runs without
        // a nats-server.
        cp.Answer = r => Answer(r, "a-tray", null);
        var kept = KeepAgentState();
        var worker = new AgentWorker();
        try
        {
            await worker.StartAsync(CancellationToken.None);
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            // The worker serves the tray on the pipe named AlriVioAgent; connecting is bounded by
            // the 30 s token.
            await using var pipe = new NamedPipeClientStream(".", "AlriVioAgent", PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(timeout.Token);
            using var reader = new StreamReader(pipe);
            await using var writer = new StreamWriter(pipe) { AutoFlush = true };
            await writer.WriteLineAsync(IpcMessage.Create("ENROLL_REQUEST", new EnrollRequestPayload { Code = "CODE-2" }).Serialize());
            var phases = new List<string>();
            // Reads until a phase other than REQUEST_SUBMITTED arrives; messages of other types
            // are skipped.
            while (phases.LastOrDefault() is null or "REQUEST_SUBMITTED")
            {
                var msg = IpcMessage.Deserialize((await reader.ReadLineAsync(timeout.Token))!);
                if (msg?.Type == "ENROLL_STATUS_UPDATE") phases.Add(msg.GetPayload<EnrollStatusUpdatePayload>()!.Phase);
            }
            Assert.Equal(["REQUEST_SUBMITTED", "ENROLLED"], phases);
            Assert.Equal("a-tray", CredentialStore.Load()!.AgentId);
            await cp.WaitFor("/api/v2/remote/agents/a-tray/support-state");
        }
        finally
        {
            await worker.StopAsync(CancellationToken.None);
            foreach (var file in kept) file.Dispose();
        }
    }

    [Fact]
    public async Task BrandingIsFetchedFromTheApiWhenTheStoredUrlEndsInASlash()
    {
        using var cp = new TestControlPlane();
        cp.Answer = r => Answer(r, "a-slash", null);
        // The branding request must still reach .../a-slash/branding after a slash is appended to
        // the stored URL.
        File.AppendAllText(Constants.ControlPlaneUrlPath, "/");
        var kept = KeepAgentState();
        File.WriteAllText(Constants.PendingEnrollmentCodePath, "CODE-4");
        var worker = new AgentWorker();
        try
        {
            await worker.StartAsync(CancellationToken.None);
            await cp.WaitFor("/api/v2/remote/agents/a-slash/branding");
        }
        finally
        {
            await worker.StopAsync(CancellationToken.None);
            foreach (var file in kept) file.Dispose();
        }
    }

    [Fact]
    public async Task SessionsNeedingConsentAreDeniedOrAllowedFromTheTrayAndAnAllowedOneRunsTheHelperUntilTerminated()
    {
        using var nats = TestNatsServer.Start();
        if (nats is null) return;
        using var cp = new TestControlPlane();
        cp.Answer = r => Answer(r, "a-consent", nats.Url);
        var kept = KeepAgentState();
        File.WriteAllText(Constants.PendingEnrollmentCodePath, "CODE-3");
        await using var client = new NatsConnection(NatsOpts.Default with { Url = nats.Url });
        // Subscribed before any session is offered, so the helper's offer on s2 is not missed.
        await using var offers = await client.SubscribeCoreAsync<byte[]>("tenant.t1.session.s2.signaling.offer");
        var worker = new AgentWorker();
        Process? helper = null;
        try
        {
            await worker.StartAsync(CancellationToken.None);
            await cp.WaitFor("/api/v2/remote/agents/a-consent/support-state");
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            await using var pipe = new NamedPipeClientStream(".", "AlriVioAgent", PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(timeout.Token);
            using var reader = new StreamReader(pipe);
            await using var writer = new StreamWriter(pipe) { AutoFlush = true };
            async Task<IpcMessage> Next(string type)
            {
                // Skips messages of other types; each read is bounded by the 60 s token.
                while (IpcMessage.Deserialize((await reader.ReadLineAsync(timeout.Token))!) is var msg)
                    if (msg?.Type == type) return msg;
                throw new InvalidOperationException();
            }
            // The first STATUS_UPDATE carries the server URL exactly as the URL file stores it.
            Assert.Equal(File.ReadAllText(Constants.ControlPlaneUrlPath), (await Next("STATUS_UPDATE")).GetPayload<StatusPayload>()!.ServerUrl);
            // RequireConsent holds the reply until the tray answers, so callers start the command
            // and await it only after the consent.
            Task<CommandReply> Available(string sid) => Command(client, new CommandEnvelope
            {
                Id = sid, SessionAvailable = new SessionAvailableCommand { SessionId = sid, SessionType = "WEBRTC", OperatorName = "Ann", RequireConsent = true, AgentDispatchJson = "{}" },
            }, "a-consent");
            async Task Consent(string sid, bool allowed)
            {
                Assert.Equal("Ann", (await Next("CONSENT_REQUEST")).GetPayload<ConsentRequestPayload>()!.OperatorName);
                await writer.WriteLineAsync(IpcMessage.Create("CONSENT_RESPONSE", new ConsentResponsePayload { SessionId = sid, Allowed = allowed }).Serialize());
            }

            var denied = Available("s1");
            await Consent("s1", false);
            Assert.True((await Next("ACTIVE_SESSION")).GetPayload<ActiveSessionPayload>()!.Ended); // the badge goes
            // The denial is posted to the session's consent endpoint as DENIED.
            Assert.Equal("""{"decision":"DENIED"}""", Encoding.UTF8.GetString((await cp.WaitFor("/api/v2/remote/agents/a-consent/sessions/s1/consent")).Body));
            Assert.Equal(CommandStatus.Completed, (await denied).Status);

            var allowed = Available("s2");
            await Consent("s2", true);
            var launch = (await Next("LAUNCH_REMOTE")).GetPayload<LaunchRemotePayload>()!;
            // The test plays the tray: it starts the helper from the path and arguments in
            // LAUNCH_REMOTE and reports the pid back under the same request id.
            helper = Process.Start(launch.ExePath, launch.Args)!;
            await writer.WriteLineAsync(IpcMessage.Create("REMOTE_LAUNCHED", new RemoteLaunchedPayload { RequestId = launch.RequestId, Success = true, Pid = helper.Id }).Serialize());
            Assert.Equal(helper.Id, (await Next("REMOTE_PROCESS_SPAWNED")).Payload!.Value.GetProperty("pid").GetInt32()); // for the tray's chat bridge
            Assert.Contains("\"originType\":\"agent\"", Encoding.UTF8.GetString((await offers.Msgs.ReadAsync(timeout.Token)).Data!)); // the helper's offer
            Assert.Equal(CommandStatus.Completed, (await allowed).Status);
            Assert.Equal("""{"decision":"ALLOWED"}""", Encoding.UTF8.GetString((await cp.WaitFor("/api/v2/remote/agents/a-consent/sessions/s2/consent")).Body));

            var end = await Command(client, new CommandEnvelope { Id = "t", SessionTerminate = new SessionTerminateCommand { SessionId = "s2" } }, "a-consent");
            Assert.Equal(CommandStatus.Completed, end.Status);
            Assert.True((await Next("ACTIVE_SESSION")).GetPayload<ActiveSessionPayload>()!.Ended);
            // The helper has to exit on its own after SessionTerminate, within the 60 s token.
            await helper.WaitForExitAsync(timeout.Token);
        }
        finally
        {
            // An InvalidOperationException from Kill is ignored so the rest of the cleanup still
            // runs.
            try { helper?.Kill(); } catch (InvalidOperationException) { }
            await worker.StopAsync(CancellationToken.None);
            foreach (var file in kept) file.Dispose();
        }
    }
}
