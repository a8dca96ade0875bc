using System.Reflection;
using System.Text.Json;
using Alrivio.Agent.V1;
using AlriVio.Agent.Common;
using AlriVio.Agent.Core.Models;
using Google.Protobuf;
using NATS.Client.Core;
using Xunit;

namespace AlriVio.Agent.Service.Tests;

public class ScriptExecutorTests
{
    [Fact]
    public async Task A_poll_scripts_command_runs_a_pending_bash_script_and_reports_its_output_and_exit_code()
    {
        // Only the pending path returns a script; every other path, including the result post,
        // gets "{}".
        using var cp = new TestControlPlane
        {
            Answer = r => (200, r.Path.EndsWith("/scripts/pending")
                ? """{"scripts":[{"executionId":"e1","interpreter":"bash","content":"echo hello $((6*7)); echo oops >&2; exit 3","timeoutSeconds":30}]}"""
                : "{}"),
        };

        var worker = new AgentWorker();
        typeof(AgentWorker).GetField("_identity", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(worker, new AgentIdentity { AgentId = "a1", AccessToken = "tok" });
        var poll = await new NatsCommandTransport(new NatsConnection(), "t1", "a1", worker, Logger.Instance)
            .DispatchAsync(new CommandEnvelope { Id = "p", PollScripts = new PollScriptsCommand() }.ToByteArray(), CancellationToken.None);
        Assert.Equal(CommandStatus.Completed, poll.Status);

        var report = await cp.WaitFor("/api/v2/remote/agents/a1/scripts/e1/result");
        Assert.Equal("POST", report.Method);
        Assert.Equal("Bearer tok", report.Authorization);
        var result = JsonDocument.Parse(report.Body).RootElement;
        Assert.Equal("FAILED", result.GetProperty("status").GetString());
        Assert.Equal(3, result.GetProperty("exitCode").GetInt32());
        // The trailing newline written by echo is kept in both streams.
        Assert.Equal("hello 42\n", result.GetProperty("stdout").GetString());
        Assert.Equal("oops\n", result.GetProperty("stderr").GetString());
    }

    [Fact]
    public async Task An_interpreter_it_does_not_know_is_reported_failed_without_running()
    {
        using var cp = new TestControlPlane
        {
            Answer = r => (200, r.Path.EndsWith("/scripts/pending")
                ? """{"scripts":[{"executionId":"e2","interpreter":"cobol","content":"DISPLAY 'x'."}]}"""
                : "{}"),
        };

        // Called directly on ScriptExecutor; this script has no timeoutSeconds.
        await new ScriptExecutor(new ApiClient()).PollAndExecute("a1", "tok");

        var result = JsonDocument.Parse((await cp.WaitFor("/api/v2/remote/agents/a1/scripts/e2/result")).Body).RootElement;
        Assert.Equal("FAILED", result.GetProperty("status").GetString());
        // The interpreter is refused with an error text, and no process is started for it.
        Assert.Contains("unsupported interpreter", result.GetProperty("error").GetString());
    }
}
