using System.IO.Pipes;
using System.Net;
using System.Text;
using System.Net.Sockets;
using System.Text.Json;
using AlriVio.Agent.Updater.Config;
using AlriVio.Agent.Updater.Crypto;
using AlriVio.Agent.Updater.Models;
using AlriVio.Agent.Updater.Service;
using AlriVio.Agent.Updater.Service.Ipc;
using NSec.Cryptography;
using Xunit;

namespace AlriVio.Agent.Updater.Tests;

public class UpdaterTests
{
    private static StateStore NewStore()
    {
        // Each store gets its own GUID-named temp directory, so runs never share state.
        var store = new StateStore(Path.Combine(Path.GetTempPath(), $"upd-{Guid.NewGuid():N}", "state.db"));
        store.CreateSchemaIfNeeded();
        return store;
    }

    /// <summary>
    /// A run that has just started: outcome Pending, no finish time, no reason.
    /// </summary>
    private static UpdateRun Run(string id, DateTime started) =>
        new(id, "1.2.0", "1.1.0", "ab12", started, null, UpdateOutcome.Pending, null);

    /// <summary>
    /// The validity window is one month. The cohort test's "now" falls inside it, and one month
    /// later falls past ValidUntil.
    /// </summary>
    private static UpdateManifest Manifest(string keyId = "test-key") => new()
    {
        SchemaVersion = 1, Variant = "msi", Version = "1.2.0", Channel = "stable",
        InstallerUrl = "https://cdn.invalid/agent-1.2.0.exe", InstallerSha256 = "ab12", InstallerSize = 1024,
        RolloutPct = 100, MaxJitterSeconds = 300,
        PublishedAt = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc),
        ValidUntil = new DateTime(2026, 2, 1, 0, 0, 0, DateTimeKind.Utc),
        Probation = new UpdateManifestProbation(), SigningKeyId = keyId,
    };

    private static byte[] Sign(UpdateManifest m, Key key)
    {
        // The signature covers the canonical form without the signature field and is then stored
        // on the manifest. The raw public key is returned for VerifyWithPubkey.
        m.Signature = Convert.ToBase64String(SignatureAlgorithm.Ed25519.Sign(key,
            Encoding.UTF8.GetBytes(Ed25519Verifier.CanonicalizeWithoutSignature(m))));
        return key.PublicKey.Export(KeyBlobFormat.RawPublicKey);
    }

    // On Unix the pipe is a socket listener that the server drops and re-creates between
    // connections, so a connection queued on the dropped one is reset before it is served: retry.
    private static async Task<JsonElement> AskAsync(string pipe, string line)
    {
        // Up to 5 attempts, 50 ms apart. An IOException on the fifth attempt propagates.
        for (var attempt = 1; ; attempt++)
        {
            try { return await AskOnceAsync(pipe, line); }
            catch (IOException) when (attempt < 5) { await Task.Delay(50); }
        }
    }

    private static async Task<JsonElement> AskOnceAsync(string pipe, string line)
    {
        using var client = new NamedPipeClientStream(".", pipe, PipeDirection.InOut, PipeOptions.Asynchronous);
        await client.ConnectAsync(5000);
        // A request is one newline-terminated line, and exactly one reply line is read back.
        await client.WriteAsync(Encoding.UTF8.GetBytes(line + "\n"));
        using var reader = new StreamReader(client);
        // A closed connection with no reply parses as JSON null.
        return JsonDocument.Parse(await reader.ReadLineAsync() ?? "null").RootElement;
    }

    [Fact]
    public async Task PipeAnswersEachIpcOpThroughTheDispatcher()
    {
        var store = NewStore();
        var triggered = 0;
        // A unique pipe name keeps this server apart from the real updater pipe and from other
        // runs.
        var pipeName = $"AlriVio.Updater.test-{Guid.NewGuid():N}";
        using var server = new NamedPipeServer(pipeName, new IpcOpDispatcher(store, () => triggered++));
        using var cts = new CancellationTokenSource();
        var serverTask = server.RunAsync(cts.Token);

        var ping = await AskAsync(pipeName, """{"op":"ping"}""");
        Assert.True(ping.GetProperty("ok").GetBoolean());
        Assert.True(DateTime.TryParse(ping.GetProperty("data").GetProperty("serverTimeUtc").GetString(), out _));

        var version = await AskAsync(pipeName, """{"op":"version"}""");
        Assert.Equal("0.60.21.0", version.GetProperty("data").GetProperty("version").GetString());

        // With no runs stored, status reports empty.
        Assert.True((await AskAsync(pipeName, """{"op":"status"}""")).GetProperty("data").GetProperty("empty").GetBoolean());
        store.InsertRun(Run("old", DateTime.UtcNow.AddHours(-1)));
        store.InsertRun(Run("new", DateTime.UtcNow));
        store.UpdateOutcome("new", UpdateOutcome.RolledBack, DateTime.UtcNow, "no health signal");
        var status = (await AskAsync(pipeName, """{"op":"status"}""")).GetProperty("data");
        // "new" is both the later-started and the later-inserted run.
        Assert.Equal("new", status.GetProperty("id").GetString());
        Assert.Equal("RolledBack", status.GetProperty("outcome").GetString());

        var trigger = (await AskAsync(pipeName, """{"op":"trigger-poll-now","payload":{"runId":"r1"}}""")).GetProperty("data");
        // hadCallback reflects the callback given to the dispatcher, and triggered counts its
        // calls.
        Assert.True(trigger.GetProperty("triggered").GetBoolean() && trigger.GetProperty("hadCallback").GetBoolean());
        Assert.Equal(1, triggered);

        // Op names are case-sensitive, so "Ping" is unknown.
        var unknown = await AskAsync(pipeName, """{"op":"Ping"}""");
        Assert.False(unknown.GetProperty("ok").GetBoolean());
        Assert.Equal("UNKNOWN_OP", unknown.GetProperty("errorCode").GetString());
        // Input that is not JSON yields BAD_REQUEST, not UNKNOWN_OP.
        Assert.Equal("BAD_REQUEST", (await AskAsync(pipeName, "not json")).GetProperty("errorCode").GetString());

        cts.Cancel();
        await serverTask;
    }

    [Fact]
    public void Ed25519ManifestSignatureIsCheckedAndTamperingRefused()
    {
        using var key = Key.Create(SignatureAlgorithm.Ed25519);
        var manifest = Manifest();
        var pub = Sign(manifest, key);
        Assert.True(Ed25519Verifier.VerifyWithPubkey(manifest, pub).Ok);

        // Changing any signed field after signing must fail verification.
        manifest.InstallerUrl = "https://cdn.invalid/evil.exe";
        var tampered = Ed25519Verifier.VerifyWithPubkey(manifest, pub);
        Assert.False(tampered.Ok);
        Assert.Contains("does not match", tampered.Reason);
    }

    [Fact]
    public void OnlyPinnedKeysAreTrustedAndStagingNeedsOptIn()
    {
        using var key = Key.Create(SignatureAlgorithm.Ed25519);
        // Verify without a public key goes by signingKeyId. Neither of these ids is accepted.
        foreach (var keyId in new[] { "test-key", "alrivio-prod-2026" })
        {
            var m = Manifest(keyId);
            Sign(m, key);
            Assert.Contains("unknown signingKeyId", Ed25519Verifier.Verify(JsonSerializer.Serialize(m)).Reason);
        }
        var staging = Manifest("alrivio-staging-2026");
        Sign(staging, key);
        var json = JsonSerializer.Serialize(staging);
        Assert.Contains("has not opted into staging-key trust", Ed25519Verifier.Verify(json).Reason);
        // With the opt-in, the staging id gets as far as the signature check. That check fails
        // because the test key is not the staging key.
        Assert.Contains("does not match", Ed25519Verifier.Verify(json, allowStagingKeys: true).Reason);
    }

    [Fact]
    public async Task PollerRefusesForeignSignedManifestAndReportsAbsentOne()
    {
        using var key = Key.Create(SignatureAlgorithm.Ed25519);
        var m = Manifest("alrivio-staging-2026");
        Sign(m, key);
        var status = HttpStatusCode.OK;
        // status is captured by the closure, so changing it alters the next response.
        var poller = new ManifestPoller(new HttpClient(new Responder(() => new HttpResponseMessage(status)
            { Content = new StringContent(JsonSerializer.Serialize(m)) })), allowStagingKeys: true);

        var refused = await poller.FetchAsync("http://127.0.0.1/remote/agent/manifest/windows", default);
        Assert.False(refused.ManifestChanged);
        Assert.StartsWith("signature invalid:", refused.Error);

        status = HttpStatusCode.NotFound;
        // A 404 is reported as an absent manifest, not as an error.
        Assert.True((await poller.FetchAsync("http://127.0.0.1/remote/agent/manifest/windows", default)).ManifestAbsent);
    }

    [Fact]
    public async Task TriggerPollNowMakesTheRunningUpdaterFetchAndRefuseAnUnpinnedManifest()
    {
        using var key = Key.Create(SignatureAlgorithm.Ed25519);
        var m = Manifest("test-key");
        Sign(m, key);
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/api/v2/remote/agent/manifest/windows";
        probe.Stop();
        using var listener = new HttpListener();
        // The prefix is the URL up to and including its last '/'.
        listener.Prefixes.Add(url[..(url.LastIndexOf('/') + 1)]);
        listener.Start();

        Directory.CreateDirectory(UpdaterConfig.LogsDir);
        // Only log text written after this offset is searched, so lines from earlier runs cannot
        // match.
        var logStart = File.Exists(UpdaterConfig.LogFilePath) ? new FileInfo(UpdaterConfig.LogFilePath).Length : 0;
        async Task<string> LogLineAsync(string part)
        {
            for (var i = 0; i < 100; i++, await Task.Delay(100))
            {
                if (!File.Exists(UpdaterConfig.LogFilePath)) continue; // a clean machine has no log until the first line
                // ReadWrite sharing lets the file be read while the running service keeps writing
                // it.
                using var f = new FileStream(UpdaterConfig.LogFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                f.Seek(logStart, SeekOrigin.Begin);
                var line = new StreamReader(f).ReadToEnd().Split('\n').FirstOrDefault(l => l.Contains(part));
                if (line is not null) return line;
            }
            throw new TimeoutException(part);
        }

        // Set before the service starts, since the "starting" log line must show this URL. Cleared
        // in finally so other tests are unaffected.
        Environment.SetEnvironmentVariable("ALRIVIO_UPDATER_MANIFEST_URL", url);
        var service = new UpdaterService();
        try
        {
            await service.StartAsync(default);
            await LogLineAsync($"starting, url={url}");
            // The first poll waits 60 s to settle; the trigger cuts that short.
            var request = listener.GetContextAsync();
            var trigger = await AskAsync(NamedPipeServer.PipeName, """{"op":"trigger-poll-now"}""");
            Assert.True(trigger.GetProperty("data").GetProperty("hadCallback").GetBoolean());
            // The 10 s limit is well under the 60 s settle delay, so only the trigger can make
            // this pass.
            var ctx = await request.WaitAsync(TimeSpan.FromSeconds(10));
            await ctx.Response.OutputStream.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(m));
            ctx.Response.Close();

            // "test-key" is not pinned, so the fetched manifest is refused.
            Assert.Contains("[WARN] ManifestPollLoop: poll error - signature invalid: unknown signingKeyId 'test-key'",
                await LogLineAsync("poll error"));
        }
        finally
        {
            await service.StopAsync(default);
            Environment.SetEnvironmentVariable("ALRIVIO_UPDATER_MANIFEST_URL", null);
        }
    }

    private sealed class Responder(Func<HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(answer());
    }

    [Fact]
    public void CohortEligibilityFollowsExpiryChannelVersionAndBucket()
    {
        var now = new DateTime(2026, 1, 15, 0, 0, 0, DateTimeKind.Utc);
        var m = Manifest();
        // 1.1.0 is below the 1.2.0 target.
        Assert.True(CohortEvaluator.IsEligible(m, "agent-1", "stable", "1.1.0", now).Eligible);
        Assert.Contains("expired", CohortEvaluator.IsEligible(m, "agent-1", "stable", "1.1.0", now.AddMonths(1)).Reason);
        Assert.Contains("channel mismatch", CohortEvaluator.IsEligible(m, "agent-1", "beta", "1.1.0", now).Reason);
        Assert.Contains("already at target", CohortEvaluator.IsEligible(m, "agent-1", "stable", "1.2.0", now).Reason);
        m.MinDowngradeVersion = "1.3.0";
        // A current version of 1.5.0, above the 1.3.0 minimum, makes the 1.2.0 target a refused
        // downgrade.
        Assert.Contains("refusing downgrade", CohortEvaluator.IsEligible(m, "agent-1", "stable", "1.5.0", now).Reason);

        m.RolloutPct = 0;
        Assert.False(CohortEvaluator.IsEligible(m, "agent-1", "stable", "1.1.0", now).Eligible);
        var bucket = CohortEvaluator.ComputeAgentBucket("agent-1");
        // The bucket depends only on the agent id, so repeated calls agree.
        Assert.Equal(bucket, CohortEvaluator.ComputeAgentBucket("agent-1"));
        // An agent is in the rollout only when its bucket is below RolloutPct. For example, bucket
        // 37 is in at 38 and out at 37.
        m.RolloutPct = bucket + 1;
        Assert.True(CohortEvaluator.IsEligible(m, "agent-1", "stable", "1.1.0", now).Eligible);
        m.RolloutPct = bucket;
        Assert.Contains("not in rollout", CohortEvaluator.IsEligible(m, "agent-1", "stable", "1.1.0", now).Reason);
    }

    [Fact]
    public void StateStoreKeepsAnUpdateRunThroughItsOutcome()
    {
        var store = NewStore();
        var started = DateTime.UtcNow;
        store.InsertRun(Run("run-1", started));
        Assert.Equal(UpdateOutcome.Pending, store.GetById("run-1")!.Outcome);

        var finished = started.AddMinutes(5);
        store.UpdateOutcome("run-1", UpdateOutcome.Failed, finished, "authenticode rejected");
        var run = store.GetById("run-1")!;
        Assert.Equal(("1.2.0", "1.1.0", "ab12"), (run.TargetVersion, run.FromVersion, run.SourceManifestSha256));
        // DateTime equality compares ticks, so the store must round-trip the full precision.
        Assert.Equal((started, finished), (run.StartedAtUtc, run.FinishedAtUtc));
        Assert.Equal((UpdateOutcome.Failed, "authenticode rejected"), (run.Outcome, run.RollbackReason));
        Assert.Equal("run-1", store.GetLatestByOutcome(UpdateOutcome.Failed)!.Id);
        Assert.Null(store.GetLatestByOutcome(UpdateOutcome.Succeeded));
    }
}
