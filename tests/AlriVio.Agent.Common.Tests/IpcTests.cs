using System.Text.Json;
using AlriVio.Agent.Common.Ipc;
using Xunit;

namespace AlriVio.Agent.Common.Tests;

public class IpcTests
{
    [Fact]
    public void Typed_and_anonymous_payloads_cross_the_line_on_the_same_keys()
    {
        // Service → tray: a typed payload survives one serialized line.
        var line = IpcMessage.Create("CONSENT_REQUEST", new ConsentRequestPayload { SessionId = "s1", OperatorName = "Ann", RecordingEnabled = true }).Serialize();
        Assert.DoesNotContain('\n', line);
        var req = IpcMessage.Deserialize(line)!.GetPayload<ConsentRequestPayload>()!;
        Assert.Equal(("s1", "Ann", true), (req.SessionId, req.OperatorName, req.RecordingEnabled));

        // Tray → service: the tray's { Pid = pid } is looked up as "pid".
        var kill = IpcMessage.Deserialize(IpcMessage.Create("GUARD_KILL", new { Pid = 4242 }).Serialize())!;
        Assert.Equal(4242, kill.GetPayload<Dictionary<string, JsonElement>>()!["pid"].GetInt32());

        // Service → tray: the response engine's suspend prompt keys fill the tray's payload.
        var prompt = IpcMessage.Create("GUARD_SUSPEND_PROMPT", new { pid = 7, processName = "x.exe", processPath = "/tmp/x", score = 85, timeout = 30, reason = "1 suspended" });
        var p = IpcMessage.Deserialize(prompt.Serialize())!.GetPayload<GuardSuspendPayload>()!;
        Assert.Equal((7, 85, 30, "1 suspended"), (p.Pid, p.Score, p.TimeoutSec, p.QueuePosition));

        // A message without payload and one whose payload does not fit give null, not an exception.
        Assert.Null(IpcMessage.Deserialize(IpcMessage.Create("GET_STATUS").Serialize())!.GetPayload<StatusPayload>());
        Assert.Null(IpcMessage.Create("X", new { pid = "not a number" }).GetPayload<GuardSuspendPayload>());
    }

    [Theory]
    [InlineData("not json")]
    [InlineData("null")]
    [InlineData("{\"payload\":{}}")]
    public void Deserialize_of_garbage_is_null(string line) => Assert.Null(IpcMessage.Deserialize(line));

    [Fact]
    public async Task Tray_client_and_service_pipe_exchange_messages()
    {
        using var server = new PipeServer();
        var atServer = new TaskCompletionSource<IpcMessage>();
        server.OnMessage += (client, msg) =>
        {
            atServer.TrySetResult(msg);
            server.Send(client, IpcMessage.Create("STATUS_UPDATE", new StatusPayload { Enrolled = true, AgentId = "a-1" }));
        };
        server.Start();

        using var client = new PipeClient();
        var atClient = new TaskCompletionSource<IpcMessage>();
        client.OnMessage += msg => atClient.TrySetResult(msg);
        client.Start();

        // The client asks for status as soon as it connects; the server answers on the same connection.
        Assert.Equal("GET_STATUS", (await atServer.Task.WaitAsync(TimeSpan.FromSeconds(20))).Type);
        var status = (await atClient.Task.WaitAsync(TimeSpan.FromSeconds(20))).GetPayload<StatusPayload>()!;
        Assert.Equal((true, "a-1"), (status.Enrolled, status.AgentId));
    }
}
