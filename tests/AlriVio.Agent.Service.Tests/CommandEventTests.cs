using System.Collections.Concurrent;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using Alrivio.Agent.V1;
using AlriVio.Agent.Common;
using AlriVio.Agent.Common.Managers;
using AlriVio.Agent.Core.Models;
using Google.Protobuf;
using NATS.Client.Core;
using Xunit;

namespace AlriVio.Agent.Service.Tests;

/// <summary>Commands dispatched to a worker whose events go out on a nats-server, as the service publishes them.</summary>
public class CommandEventTests
{
    /// <summary>
    /// Collects what the worker publishes for tenant t1, agent a1, by pointing the static
    /// NatsEventPublisher at the same server the subscription listens on.
    /// </summary>
    private sealed class Published : IAsyncDisposable
    {
        private readonly NatsConnection _nc;
        private readonly INatsSub<byte[]> _sub;
        private readonly ConcurrentQueue<(string Subject, AgentEvent Event)> _events = new();

        private Published(NatsConnection nc, INatsSub<byte[]> sub)
        {
            _nc = nc;
            _sub = sub;
            // Every message is parsed as an AgentEvent; a payload that is not one throws and ends
            // this reader.
            _ = Task.Run(async () => { await foreach (var m in sub.Msgs.ReadAllAsync()) _events.Enqueue((m.Subject, AgentEvent.Parser.ParseFrom(m.Data))); });
        }

        public static async Task<Published> StartAsync(string url)
        {
            var nc = new NatsConnection(NatsOpts.Default with { Url = url });
            // The subscription exists before the publisher is initialised, so no published event
            // is missed.
            var sub = await nc.SubscribeCoreAsync<byte[]>("tenant.t1.agent.a1.event.>");
            NatsEventPublisher.Initialize(nc, "t1", "a1", Logger.Instance);
            return new Published(nc, sub);
        }

        public async Task<AgentEvent> WaitFor(string name, Func<AgentEvent, bool> match)
        {
            for (var i = 0; i < 300; i++)
            {
                // Scans the whole queue on each pass, so an event that arrived before WaitFor was
                // called still matches; gives up after 300 × 100 ms = 30 s.
                if (_events.FirstOrDefault(e => e.Subject == $"tenant.t1.agent.a1.event.{name}" && match(e.Event)) is { Event: { } found }) return found;
                await Task.Delay(100);
            }
            throw new TimeoutException($"no {name} event");
        }

        public async ValueTask DisposeAsync()
        {
            // Invalidated first, so the publisher stops using the connection before it is
            // disposed.
            NatsEventPublisher.Invalidate();
            await _sub.DisposeAsync();
            await _nc.DisposeAsync();
        }
    }

    private static async Task<CommandReply> Send(NatsCommandTransport transport, CommandEnvelope envelope)
        => await transport.DispatchAsync(envelope.ToByteArray(), CancellationToken.None);

    [Fact]
    public async Task TerminalCommandsRunAShellWhoseOutputAndExitGoOutAsEvents()
    {
        using var server = TestNatsServer.Start();
        // Returns without failing when nats-server is missing.
        if (server is null) return; // nats-server is not installed
        await using var events = await Published.StartAsync(server.Url);
        // The transport's own connection is never connected: commands go straight to
        // DispatchAsync, and only the events travel through the server.
        var transport = new NatsCommandTransport(new NatsConnection(), "t1", "a1", new AgentWorker(), Logger.Instance);

        var open = await Send(transport, new CommandEnvelope { Id = "o", OpenTerminal = new OpenTerminalCommand { SessionId = "term", Cols = 80, Rows = 24 } });
        Assert.Equal(CommandStatus.Completed, open.Status);
        await Send(transport, new CommandEnvelope { Id = "r", TerminalResize = new TerminalResizeCommand { SessionId = "term", Cols = 120, Rows = 40 } });
        // The echoed input still reads "$((2+3))", so "sum 5" can only come from the shell
        // evaluating it.
        await Send(transport, new CommandEnvelope { Id = "i", TerminalInput = new TerminalInputCommand { SessionId = "term", Data = "echo sum $((2+3))\n" } });
        await events.WaitFor("terminal_output", e => e.TerminalOutput.SessionId == "term" && e.TerminalOutput.Data.Contains("sum 5"));
        await Send(transport, new CommandEnvelope { Id = "c", TerminalClose = new TerminalCloseCommand { SessionId = "term" } });
        await events.WaitFor("terminal_exit", e => e.TerminalExit.SessionId == "term");

        var late = await Send(transport, new CommandEnvelope { Id = "l", TerminalInput = new TerminalInputCommand { SessionId = "term", Data = "echo gone\n" } });
        Assert.Equal(CommandStatus.Failed, late.Status); // the session ended with its shell
    }

    [Fact]
    public async Task CollectDiagnosticUploadsTheBundleAndReportsTheOutcomeUnderTheRequestId()
    {
        using var server = TestNatsServer.Start();
        if (server is null) return;
        await using var events = await Published.StartAsync(server.Url);
        using var cp = new TestControlPlane();
        var worker = new AgentWorker();
        // The identity is set by reflection so the upload has an agent id and bearer token without
        // an enrollment.
        typeof(AgentWorker).GetField("_identity", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(worker, new AgentIdentity { AgentId = "a1", AccessToken = "tok" });
        var transport = new NatsCommandTransport(new NatsConnection(), "t1", "a1", worker, Logger.Instance);

        var reply = await Send(transport, new CommandEnvelope { Id = "d1", CollectDiagnostic = new CollectDiagnosticCommand { RequestId = "req-1" } });
        Assert.Equal(CommandStatus.Completed, reply.Status);
        var upload = await cp.WaitFor("/api/v2/remote/agents/a1/diagnostics");
        Assert.Equal("Bearer tok", upload.Authorization);
        var uploaded = JsonDocument.Parse((await events.WaitFor("diagnostics_uploaded", _ => true)).Telemetry.PayloadJson).RootElement;
        Assert.Equal("req-1", uploaded.GetProperty("requestId").GetString());
        // The event's sha256 is the lowercase hex SHA-256 of the exact bytes the control plane
        // received.
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(upload.Body)), uploaded.GetProperty("sha256").GetString());

        // From here on every request gets 503, so the second collection fails and its failure
        // event carries req-2.
        cp.Answer = _ => (503, "{}");
        reply = await Send(transport, new CommandEnvelope { Id = "d2", CollectDiagnostic = new CollectDiagnosticCommand { RequestId = "req-2" } });
        Assert.Equal(CommandStatus.Failed, reply.Status);
        await events.WaitFor("diagnostics_upload_failed", e => e.Telemetry.PayloadJson.Contains("\"requestId\":\"req-2\""));
    }
}
