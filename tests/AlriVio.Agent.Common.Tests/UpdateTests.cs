using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Alrivio.Agent.V1;
using AlriVio.Agent.Common.Managers;
using Xunit;

namespace AlriVio.Agent.Common.Tests;

public class UpdateTests
{
    [Fact]
    public async Task Force_update_is_ok_only_when_the_updater_answers_ok()
    {
        // A fresh pipe name per run, so no other server on the machine can take the handler's
        // connection.
        var pipeName = $"AlriVio.Updater.test-{Guid.NewGuid():N}";
        var handler = new ForceUpdateHandler(Logger.Instance, pipeName);
        var envelope = new CommandEnvelope { ForceUpdate = new ForceUpdateCommand { RunId = "r1", TargetVersion = "1.2.0" } };

        async Task<(HandlerOutcome Outcome, string? Request)> ExchangeAsync(string? reply)
        {
            // The server exists before HandleAsync starts, so the handler's connect has something
            // to reach. Each exchange builds its own single-instance server.
            using var server = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            var outcome = handler.HandleAsync(envelope, CancellationToken.None);
            await server.WaitForConnectionAsync();
            var request = await new StreamReader(server, leaveOpen: true).ReadLineAsync();
            // The newline ends the reply line. A null reply sends nothing, and the last exchange
            // checks that silence also counts as a failure.
            if (reply is not null) await server.WriteAsync(Encoding.UTF8.GetBytes(reply + "\n"));
            // Disconnect ends the stream, so a handler waiting for a reply sees the end instead of
            // blocking.
            server.Disconnect();
            return (await outcome, request);
        }

        var (ok, request) = await ExchangeAsync("""{"ok":true,"data":{"triggered":true,"hadCallback":true}}""");
        Assert.True(ok.Success);
        Assert.Equal("""{"op":"trigger-poll-now","payload":{"runId":"r1","targetVersion":"1.2.0"}}""", request);

        // A refusal from the updater surfaces as FORCE_UPDATE_EXCEPTION, with the updater's own
        // code kept in the message.
        var refused = (await ExchangeAsync("""{"ok":false,"errorCode":"TRIGGER_FAILED","errorMessage":"boom"}""")).Outcome;
        Assert.Equal("FORCE_UPDATE_EXCEPTION", refused.ErrorCode);
        Assert.Contains("TRIGGER_FAILED", refused.ErrorMessage);
        Assert.Equal("FORCE_UPDATE_EXCEPTION", (await ExchangeAsync(null)).Outcome.ErrorCode);
    }

    [Fact]
    public async Task Health_signal_reaches_the_probation_listener_as_one_healthy_line()
    {
        // With no listener on the health pipe, the signal reports false within its 200 ms limit
        // rather than throwing.
        Assert.False(await ForceUpdateHandler.SendHealthSignalAsync(TimeSpan.FromMilliseconds(200), default));

        // As the updater's probation listens: one connection, one line.
        using var server = new NamedPipeServerStream("AlriVio.Updater.health", PipeDirection.InOut, -1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        // The send starts before the wait, so connect and accept meet. WaitAsync caps the wait, so
        // a missed connect fails the test instead of hanging it.
        var sent = ForceUpdateHandler.SendHealthSignalAsync(TimeSpan.FromSeconds(5), default);
        await server.WaitForConnectionAsync().WaitAsync(TimeSpan.FromSeconds(5));
        var line = await new StreamReader(server).ReadLineAsync();
        Assert.True(await sent);
        Assert.Contains("\"healthy\":true", line);
    }

    [Fact]
    public async Task Auto_update_refuses_an_installer_whose_hash_or_signature_does_not_check()
    {
        // 512 bytes opening with "MZ", an executable header with no signature behind it.
        var installer = Encoding.ASCII.GetBytes("MZ" + new string('x', 510));
        // Port 0 lets the OS choose a free port. The probe is stopped so HttpListener can bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var prefix = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var ctx = await listener.GetContextAsync();
                await ctx.Response.OutputStream.WriteAsync(installer);
                ctx.Response.Close();
            }
        });

        // Only log text written after this offset is checked, so lines from earlier runs cannot
        // satisfy the asserts.
        var logStart = File.Exists(Constants.LogFilePath) ? new FileInfo(Constants.LogFilePath).Length : 0;
        // A high version, randomised so the installer file name checked at the end belongs to this
        // run.
        var version = $"99.{Random.Shared.Next(1000)}.0";
        var manager = new AutoUpdateManager();
        // 32 random bytes give 64 hex characters that all but surely differ from the installer's
        // hash.
        var wrongHash = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        await manager.CheckAndApply(new AgentUpdateInfo { LatestVersion = version, DownloadUrl = prefix + "agent.exe", Sha256 = wrongHash });
        // The right hash passes on to the Authenticode check, which refuses an unsigned file (here: no WinVerifyTrust).
        await manager.CheckAndApply(new AgentUpdateInfo { LatestVersion = version, DownloadUrl = prefix + "agent.exe", Sha256 = Convert.ToHexString(SHA256.HashData(installer)) });

        var log = Encoding.UTF8.GetString(File.ReadAllBytes(Constants.LogFilePath)[(int)logStart..]);
        Assert.Contains($"[Update] Failed: SHA256 mismatch: expected {wrongHash}", log);
        Assert.Contains("[Update] Failed: Authenticode verification failed", log);
        // After either refusal, neither the downloaded installer nor a pending-update marker is
        // left behind.
        Assert.False(File.Exists(Path.Combine(Constants.DataDir, "updates", $"AlriVio-Agent-{version}.exe")));
        Assert.False(File.Exists(Path.Combine(Constants.StateDir, "update-pending.json")));
    }
}
