using System.Diagnostics;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using AlriVio.Agent.Common.Ipc;
using AlriVio.Agent.Common.Managers;
using Alrivio.Agent.V1;
using NATS.Client.Core;

namespace AlriVio.Agent.Service.Remote;

/// <summary>
/// Runs one remote session. The remote helper program (<c>AlriVio.Remote[.exe]</c> beside the
/// service, started with <c>--session &lt;id&gt; --pipe &lt;name&gt;</c>: by the tray in the user's
/// session, else by the service itself) does the capture and WebRTC; this manager joins it to the
/// control plane. The helper connects to the per-session pipe; both sides send IpcMessage lines
/// ({"type","payload"}):
/// <list type="bullet">
/// <item>service → helper: REMOTE_SESSION_CONFIG (RemoteSessionConfigPayload, first), SIGNALING_RECV
/// (an inbound signaling envelope), SIGNALING_CONNECTED {transport}, SIGNALING_DISCONNECTED {reason},
/// REMOTE_STOP_SESSION {reason}.</item>
/// <item>helper → service: SIGNALING_SEND (an outbound envelope with its "type"), REMOTE_SESSION_ENDED
/// {reason}, REMOTE_SESSION_ERROR {code, fatal, message}, REMOTE_RECORDING_UPLOAD {filePath, success,
/// error}; these and every other message also go to the session's message callback.</item>
/// </list>
/// Signaling goes over NATS (NatsSignalingClient) when a connection and tenant are given, else over
/// the signaling WebSocket (SignalingPipeRelay). On Windows a console switch or user login starts the
/// helper again in the new session and a logout ends the session (SessionMonitor).
/// </summary>
public sealed class AlriVioRemoteManager : IDisposable
{
    private const int HelperConnectTimeoutSec = 30;
    private const int HelperStopWaitSec = 5;

    private readonly string _sessionId;
    private readonly RemoteSessionConfigPayload _config;
    private readonly Action<string, IpcMessage> _onPeerMessage;
    private readonly Action<string, string> _onLog;
    private readonly Func<string, string, Task<int?>> _launchInUserSession;
    private readonly NatsConnection? _nats;
    private readonly string? _tenantId;
    private readonly CancellationTokenSource _cts = new();
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private NatsSignalingClient? _natsSignaling;
    private SignalingPipeRelay? _relay;
    private SessionMonitor? _sessionMonitor;
    private Timer? _maxDuration;
    private NamedPipeServerStream? _helperPipe;
    private StreamWriter? _helperWriter;
    private Process? _spawned;
    private int _ended, _disposed;

    /// <summary>Raised once when the session ends, with the reason.</summary>
    public event Action<string, RemoteStopSessionPayload>? OnSessionEnded;

    /// <summary>Raised when the helper was started, by the service or by the tray, with its PID.</summary>
    public event Action<string, int>? OnProcessSpawned;

    public AlriVioRemoteManager(string sessionId, RemoteSessionConfigPayload config, Action<string, IpcMessage> onPeerMessage,
        Action<string, string> onLog, Func<string, string, Task<int?>> launchInUserSession, NatsConnection? nats, string? tenantId)
    {
        _sessionId = sessionId;
        _config = config;
        _onPeerMessage = onPeerMessage;
        _onLog = onLog;
        _launchInUserSession = launchInUserSession;
        _nats = nats;
        _tenantId = tenantId;
    }

    private static string HelperPath => Path.Combine(AppContext.BaseDirectory,
        OperatingSystem.IsWindows() ? "AlriVio.Remote.exe" : "AlriVio.Remote");

    /// <summary>Starts the helper, hands it the session config and opens signaling. Throws when the helper does not come up.</summary>
    public async Task StartAsync()
    {
        await ConnectHelperAsync();
        if (_nats is not null && !string.IsNullOrEmpty(_tenantId))
        {
            _natsSignaling = new NatsSignalingClient(_nats, _tenantId, _sessionId, OnSignalingMessage, _onLog);
            await _natsSignaling.StartAsync(_cts.Token);
            await SendToHelperAsync(IpcTypes.SignalingConnected, new { transport = "nats" });
        }
        else
        {
            _relay = new SignalingPipeRelay(_config.SignalingUrl, _config.AgentToken, _sessionId, _onLog);
            _relay.OnMessage += OnSignalingMessage;
            _relay.OnDisconnected += reason => _ = OnRelayLostAsync(reason);
            if (!await _relay.ConnectAsync()) throw new IOException("signaling connection failed");
            await SendToHelperAsync(IpcTypes.SignalingConnected, new { transport = "ws" });
        }
        if (_config.Policy is { MaxDurationMinutes: > 0 } policy)
            _maxDuration = new Timer(_ => _ = StopAsync("max_duration"), null, TimeSpan.FromMinutes(policy.MaxDurationMinutes), Timeout.InfiniteTimeSpan);
        if (OperatingSystem.IsWindows())
        {
            _sessionMonitor = new SessionMonitor();
            _sessionMonitor.OnConsoleSwitched += () => _ = RelaunchAsync("console_switched");
            _sessionMonitor.OnUserLogin += session => { _ = RelaunchAsync("user_login"); };
            _sessionMonitor.OnUserLogout += session => { _ = StopAsync("user_logout"); };
            _sessionMonitor.Start();
        }
    }

    /// <summary>Asks the helper to stop, waits briefly for it to end the session (or go), and ends it.</summary>
    public async Task StopAsync(string reason)
    {
        if (Volatile.Read(ref _ended) == 1) return;
        var pipe = _helperPipe;
        if (await SendToHelperAsync(IpcTypes.RemoteStopSession, new RemoteStopSessionPayload { Reason = reason }) && pipe is not null)
        {
            var deadline = DateTime.UtcNow.AddSeconds(HelperStopWaitSec);
            while (pipe.IsConnected && Volatile.Read(ref _ended) == 0 && DateTime.UtcNow < deadline) await Task.Delay(100);
        }
        End(reason);
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
        try { _cts.Cancel(); } catch { }
        _maxDuration?.Dispose();
        _sessionMonitor?.Dispose();
        if (_natsSignaling is { } nats) _ = nats.DisposeAsync().AsTask();
        if (_relay is { } relay) _ = relay.DisposeAsync().AsTask();
        CloseHelper();
        try { if (_spawned is { HasExited: false } p) p.Kill(entireProcessTree: true); } catch { }
        _spawned?.Dispose();
    }

    private async Task ConnectHelperAsync()
    {
        var exe = HelperPath;
        if (!File.Exists(exe)) throw new FileNotFoundException($"remote helper not found: {exe}");
        var pipeName = $"AlriVioRemote-{Guid.NewGuid():N}";
        var pipe = CreatePipe(pipeName);
        try
        {
            var args = $"--session {_sessionId} --pipe {pipeName}";
            var pid = await _launchInUserSession(exe, args);
            if (pid is null)
            {
                var psi = new ProcessStartInfo(exe) { UseShellExecute = false, CreateNoWindow = true };
                psi.ArgumentList.Add("--session");
                psi.ArgumentList.Add(_sessionId);
                psi.ArgumentList.Add("--pipe");
                psi.ArgumentList.Add(pipeName);
                var proc = Process.Start(psi) ?? throw new InvalidOperationException("the remote helper did not start");
                var old = _spawned;
                _spawned = proc;
                try { if (old is { HasExited: false }) old.Kill(entireProcessTree: true); } catch { }
                _onLog(_sessionId, $"Remote helper started by the service (PID {proc.Id})");
                pid = proc.Id;
            }
            else _onLog(_sessionId, $"Remote helper started by the tray (PID {pid})");
            OnProcessSpawned?.Invoke(_sessionId, pid.Value);

            using var wait = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
            wait.CancelAfter(TimeSpan.FromSeconds(HelperConnectTimeoutSec));
            await pipe.WaitForConnectionAsync(wait.Token);
        }
        catch
        {
            pipe.Dispose();
            throw;
        }
        CloseHelper();
        _helperPipe = pipe;
        _helperWriter = new StreamWriter(pipe, new UTF8Encoding(false), 4096, leaveOpen: true) { AutoFlush = true, NewLine = "\n" };
        _ = ReadHelperAsync(pipe);
        await SendToHelperAsync(IpcTypes.RemoteSessionConfig, _config);
    }

    private async Task RelaunchAsync(string reason)
    {
        if (Volatile.Read(ref _ended) == 1) return;
        _onLog(_sessionId, $"Restarting the remote helper ({reason})");
        // The old helper loses its pipe and exits; its read loop ends without ending the session.
        CloseHelper();
        try { await ConnectHelperAsync(); }
        catch (Exception ex)
        {
            _onLog(_sessionId, $"Remote helper restart failed: {ex.Message}");
            End("helper_restart_failed");
        }
    }

    private async Task ReadHelperAsync(NamedPipeServerStream pipe)
    {
        try
        {
            using var reader = new StreamReader(pipe, new UTF8Encoding(false), false, 4096, leaveOpen: true);
            string? line;
            while ((line = await reader.ReadLineAsync(_cts.Token)) is not null)
            {
                if (IpcMessage.Deserialize(line) is not { } msg) continue;
                try { await OnHelperMessageAsync(msg); }
                catch (Exception ex) { _onLog(_sessionId, $"Helper message {msg.Type} failed: {ex.Message}"); }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { _onLog(_sessionId, $"Helper pipe read ended: {ex.Message}"); }
        // A helper replaced by a restart ends quietly; the current one ending ends the session.
        if (ReferenceEquals(pipe, _helperPipe)) End("helper_exited");
    }

    private async Task OnHelperMessageAsync(IpcMessage msg)
    {
        switch (msg.Type)
        {
            case IpcTypes.SignalingSend:
                if (msg.Payload is not { ValueKind: JsonValueKind.Object } env) return;
                var type = env.TryGetProperty("type", out var t) ? t.GetString() ?? "" : "";
                if (_natsSignaling is not null) _natsSignaling.PublishEnvelope(type, env.GetRawText());
                else if (_relay is not null) await _relay.SendAsync(env.GetRawText());
                return;
            case IpcTypes.RemoteRecordingUpload:
                var upload = msg.Payload;
                if (upload is { } u && u.TryGetProperty("success", out var ok) && ok.ValueKind == JsonValueKind.False
                    && u.TryGetProperty("filePath", out var file) && file.GetString() is { Length: > 0 } path)
                    RecordingRetryTracker.Record(_sessionId, path, u.TryGetProperty("error", out var err) ? err.GetString() : null);
                break;
        }
        _onPeerMessage(_sessionId, msg);
        if (msg.Type == IpcTypes.RemoteSessionEnded)
            End(msg.GetPayload<RemoteStopSessionPayload>()?.Reason is { Length: > 0 } reason ? reason : "helper_ended");
        else if (msg.Type == IpcTypes.RemoteSessionError && msg.GetPayload<RemoteSessionErrorPayload>()?.Fatal != false)
            End("error");
    }

    private void OnSignalingMessage(string envelopeJson)
    {
        try
        {
            using var doc = JsonDocument.Parse(envelopeJson);
            _ = SendToHelperAsync(IpcTypes.SignalingRecv, doc.RootElement.Clone());
        }
        catch (JsonException ex) { _onLog(_sessionId, $"Unreadable signaling message: {ex.Message}"); }
    }

    private async Task OnRelayLostAsync(string reason)
    {
        if (Volatile.Read(ref _ended) == 1 || _cts.IsCancellationRequested) return;
        await SendToHelperAsync(IpcTypes.SignalingDisconnected, new { reason });
        if (_relay is { } relay && await relay.ConnectAsync())
            await SendToHelperAsync(IpcTypes.SignalingConnected, new { transport = "ws" });
        else End("signaling_lost");
    }

    private void End(string reason)
    {
        if (Interlocked.Exchange(ref _ended, 1) == 1) return;
        _onLog(_sessionId, $"Session ended: {reason}");
        _ = NatsEventPublisher.PublishRemoteSessionEventAsync(_sessionId, RemoteSessionEventType.RemoteSessionEvtEnd,
            JsonSerializer.Serialize(new { reason }));
        OnSessionEnded?.Invoke(_sessionId, new RemoteStopSessionPayload { Reason = reason });
    }

    private async Task<bool> SendToHelperAsync(string type, object payload)
    {
        var line = IpcMessage.Create(type, payload).Serialize();
        try
        {
            await _writeLock.WaitAsync(_cts.Token);
            try
            {
                if (_helperWriter is not { } writer) return false;
                await writer.WriteLineAsync(line);
                return true;
            }
            finally { _writeLock.Release(); }
        }
        catch (Exception ex)
        {
            _onLog(_sessionId, $"{type} not sent to the helper: {ex.Message}");
            return false;
        }
    }

    private void CloseHelper()
    {
        var pipe = _helperPipe;
        _helperPipe = null;
        _helperWriter = null;
        try { pipe?.Dispose(); } catch { }
    }

    /// <summary>The helper runs as the signed-in user, so on Windows the pipe admits interactive users.</summary>
    private static NamedPipeServerStream CreatePipe(string name)
    {
        if (!OperatingSystem.IsWindows())
            return new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var sec = new PipeSecurity();
        sec.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        sec.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.InteractiveSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous, 0, 0, sec);
    }
}
