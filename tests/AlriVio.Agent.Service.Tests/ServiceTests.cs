using System.IO.Compression;
using System.Reflection;
using System.Text.Json;
using Alrivio.Agent.V1;
using AlriVio.Agent.Common;
using AlriVio.Agent.Common.Guards;
using AlriVio.Agent.Common.Ipc;
using AlriVio.Agent.Common.Managers;
using AlriVio.Agent.Service;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using NATS.Client.Core;
using Xunit;

namespace AlriVio.Agent.Service.Tests;

public class ServiceTests
{
    [Fact]
    public void DiagnosticsFlagWritesABundleOfTheAgentState()
    {
        var output = new StringWriter();
        var console = Console.Out;
        // Console output is redirected to capture the printed bundle path, and restored in finally
        // even if the entry point throws.
        Console.SetOut(output);
        // Runs the service's own entry point in-process, with --diagnostics as its only argument.
        try { typeof(AgentWorker).Assembly.EntryPoint!.Invoke(null, [new[] { "--diagnostics" }]); }
        finally { Console.SetOut(console); }

        var line = output.ToString().Split('\n').Single(l => l.StartsWith("Diagnostic bundle: "));
        var zipPath = line["Diagnostic bundle: ".Length..].Trim();
        Assert.True(File.Exists(zipPath));
        using var zip = ZipFile.OpenRead(zipPath);
        using var info = JsonDocument.Parse(zip.GetEntry("agent-info.json")!.Open());
        Assert.Equal(CredentialStore.Exists(), info.RootElement.GetProperty("enrolled").GetBoolean());
        Assert.Equal(Constants.DataDir, info.RootElement.GetProperty("dataDir").GetString());
        // The bundle records the control plane URL with /api/v2 removed.
        Assert.Equal(CredentialStore.GetControlPlaneUrl().Replace("/api/v2", ""), info.RootElement.GetProperty("controlPlaneUrl").GetString());
        Assert.Contains(zip.Entries, e => e.FullName.StartsWith("logs/agent"));
        File.Delete(zipPath);
    }

    [Fact]
    public void ListFilesReadsTheEngineAnswer()
    {
        // A null size stays unset, and fields missing from the JSON keep their defaults, so the
        // directory entry equals one with only Path and ItemType.
        var entries = AgentWorker.ParseListFilesEntries("""
            {"entries":[
              {"path":"C:\\Users\\a\\report.docx","size":5242880,"modified":"2026-01-02T03:04:05.0000000Z","itemType":"file","blockCount":3,"hashFull":"ab12"},
              {"path":"C:\\Users\\a","itemType":"directory","size":null}
            ]}
            """);
        Assert.Equal(2, entries.Count);
        Assert.Equal(new BackupFileEntry { Path = @"C:\Users\a\report.docx", Size = 5242880, Modified = "2026-01-02T03:04:05.0000000Z", ItemType = "file", BlockCount = 3, HashFull = "ab12" }, entries[0]);
        Assert.Equal(new BackupFileEntry { Path = @"C:\Users\a", ItemType = "directory" }, entries[1]);

        // An engine error answer without entries gives an empty list. Text that is not JSON throws
        // a JsonException.
        Assert.Empty(AgentWorker.ParseListFilesEntries("""{"error":"BAD_KEY","message":"x"}"""));
        Assert.ThrowsAny<JsonException>(() => AgentWorker.ParseListFilesEntries("not json"));
    }

    private static async Task<CommandReply> Send(NatsCommandTransport transport, CommandEnvelope envelope)
        => await transport.DispatchAsync(envelope.ToByteArray(), CancellationToken.None);

    /// <summary>
    /// Reads a private field by reflection; a renamed field makes GetValue run on null and throw.
    /// </summary>
    private static T? Field<T>(AgentWorker worker, string name)
        => (T?)typeof(AgentWorker).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(worker);

    [Fact]
    public async Task NatsConfigPushAndRecordingNotifyDoWhatTheirWebSocketCommandsDo()
    {
        var worker = new AgentWorker();
        var transport = new NatsCommandTransport(new NatsConnection(), "t1", "a1", worker, Logger.Instance);
        // A guard that was never started: a real one would plant decoys on every fixed drive ("/").
        typeof(AgentWorker).GetField("_guard", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(worker, new RansomwareGuard(new GuardConfig()));

        var reply = await Send(transport, new CommandEnvelope
        {
            Id = "cmd-1",
            ConfigPush = new ConfigPushCommand
            {
                ConfigJson = """{"type":"remote_policy_update","remoteAccessPolicy":{"desktopAccess":"DENY","terminalAccess":"ALLOW"},"remoteBadgePolicy":{"enabled":false},"guardPolicy":{"enabled":false}}""",
            },
        });
        Assert.Equal(CommandStatus.Completed, reply.Status);
        Assert.Equal("cmd-1", reply.CorrelationId);
        // Access policy, badge policy and guard policy all come from the single config push.
        var policy = worker.BuildPolicyStatus().ServerPolicy!;
        Assert.Equal(("DENY", "ALLOW"), (policy.DesktopAccess, policy.TerminalAccess));
        Assert.False(Field<RemoteBadgePolicyPayload>(worker, "_lastRemoteBadge")!.Enabled);
        // guardPolicy.enabled false removes the guard, which leaves the field null.
        Assert.Null(Field<RansomwareGuard>(worker, "_guard"));

        reply = await Send(transport, new CommandEnvelope
        {
            Id = "cmd-2", CorrelationId = "corr-2",
            RecordingNotify = new RecordingNotifyCommand { SessionId = "s1", Active = true, Trigger = "operator", TechnicianName = "Ann" },
        });
        Assert.Equal(CommandStatus.Completed, reply.Status);
        // The reply carries the envelope's CorrelationId when one is set, and otherwise its Id
        // (cmd-1 above).
        Assert.Equal("corr-2", reply.CorrelationId);
        var notify = Field<RecordingNotifyPayload>(worker, "_lastRecordingNotify")!;
        Assert.Equal(("s1", true, "operator", "Ann"), (notify.SessionId, notify.Active, notify.Trigger, notify.TechnicianName));

        // A notify with Active left false clears the stored notification.
        await Send(transport, new CommandEnvelope { Id = "cmd-3", RecordingNotify = new RecordingNotifyCommand { SessionId = "s1" } });
        Assert.Null(Field<RecordingNotifyPayload>(worker, "_lastRecordingNotify"));
    }

    [Fact]
    public async Task CommandsAreRefusedWhenExpiredUnhandledOrUnreadable()
    {
        var transport = new NatsCommandTransport(new NatsConnection(), "t1", "a1", new AgentWorker(), Logger.Instance);

        // An ExpiresAt one minute in the past is refused as Expired without running, and the
        // correlation falls back to the Id.
        var expired = await Send(transport, new CommandEnvelope
        {
            Id = "old", PollScripts = new PollScriptsCommand(),
            ExpiresAt = Timestamp.FromDateTime(DateTime.UtcNow.AddMinutes(-1)),
        });
        Assert.Equal((CommandStatus.Expired, "old"), (expired.Status, expired.CorrelationId));

        // A case with no handler but a worker callback runs; one with neither is rejected.
        var poll = await Send(transport, new CommandEnvelope { Id = "p", PollScripts = new PollScriptsCommand() });
        Assert.Equal(CommandStatus.Completed, poll.Status);
        var unhandled = await Send(transport, new CommandEnvelope { Id = "u", ServiceStart = new ServiceStartCommand() });
        Assert.Equal((CommandStatus.Rejected, "UNSUPPORTED_COMMAND"), (unhandled.Status, unhandled.ErrorCode));

        // Three 0xFF bytes do not parse as an envelope; the reply is INVALID_ENVELOPE rather than
        // an exception.
        var garbage = await transport.DispatchAsync([0xFF, 0xFF, 0xFF], CancellationToken.None);
        Assert.Equal((CommandStatus.Rejected, "INVALID_ENVELOPE"), (garbage.Status, garbage.ErrorCode));
    }

    [Fact]
    public async Task AnUpdateCommandDownloadsFromItsUrlAndIsRefusedAtTheHashCheck()
    {
        // The listener answers a single request with the same bytes whatever path is asked for;
        // their hash does not match the expected one.
        var port = TestControlPlane.FreePort();
        using var listener = new System.Net.HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            var ctx = await listener.GetContextAsync();
            await ctx.Response.OutputStream.WriteAsync("MZ installer"u8.ToArray());
            ctx.Response.Close();
        });
        var worker = new AgentWorker();
        var transport = new NatsCommandTransport(new NatsConnection(), "t1", "a1", worker, Logger.Instance);
        // The log length is taken before the command so that only lines written after it are
        // searched.
        var logStart = File.Exists(Constants.LogFilePath) ? new FileInfo(Constants.LogFilePath).Length : 0;

        var url = $"http://127.0.0.1:{port}/agent.exe";
        var reply = await Send(transport, new CommandEnvelope { Id = "u1", Update = new UpdateCommand { UpdateId = "up-1", Version = "99.0.1", DownloadUrl = url, Sha256 = new string('0', 64) } });

        // The reply is Completed although the update stops at the hash check; the failure shows
        // only in the log.
        Assert.Equal(CommandStatus.Completed, reply.Status);
        var kept = Field<AgentUpdateInfo>(worker, "_lastAgentUpdate")!;
        // Channel and RolloutPct stay null when the command carries neither.
        Assert.Equal<(string?, string?, string?, int?)>(("up-1", url, null, null), (kept.UpdateId, kept.DownloadUrl, kept.Channel, kept.RolloutPct));
        var log = System.Text.Encoding.UTF8.GetString(File.ReadAllBytes(Constants.LogFilePath)[(int)logStart..]);
        Assert.Contains($"[Update] Failed: SHA256 mismatch: expected {new string('0', 64)}", log);
    }
}
