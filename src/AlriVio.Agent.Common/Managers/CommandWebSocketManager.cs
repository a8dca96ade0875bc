using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using AlriVio.Agent.Core.Models;

namespace AlriVio.Agent.Common.Managers;

/// <summary>WebSocket connection to /relay/agent for receiving commands and sending heartbeats.
/// Browser sends: cmd_restart, cmd_uninstall, cmd_backup_restore, etc.
/// Agent sends: heartbeat (via RMM heartbeat, not here — this is for real-time commands).
/// Supports request/response pattern via correlationId for RPC calls.</summary>
public class CommandWebSocketManager : IDisposable
{
    private readonly Logger _log = Logger.Instance;
    private ClientWebSocket? _ws;
    private CancellationTokenSource? _cts;              // outer token (DI / app shutdown)
    private CancellationTokenSource? _connectionCts;    // per-connection, cancelled on Force()
    private int _reconnectDelaySec = 1;
    private bool _isConnected;
    private const int MAX_RECONNECT_DELAY_SEC = 60;
    private const int REQUEST_TIMEOUT_SEC = 30;
    private const int RECEIVE_TIMEOUT_SEC = 90;

    /// <summary>Pending request/response RPC calls (correlationId → result)</summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<JsonElement>> _pendingRequests = new();

    /// <summary>Semaphore ensures only one SendAsync at a time (prevents concurrent WebSocket.SendAsync corruption)</summary>
    private readonly SemaphoreSlim _sendGate = new(1, 1);

    public bool IsConnected => _isConnected;

    /// <summary>Starts the connection loop. Call once at agent startup.
    /// controlPlaneUrl: base URL of the control plane
    /// token: agent access token</summary>
    public async Task ConnectAndRun(
        string controlPlaneUrl,
        string token,
        CancellationToken externalCt)
    {
        // outer cts: respects external shutdown but not Force()
        _cts = CancellationTokenSource.CreateLinkedTokenSource(externalCt);
        var ct = _cts.Token;

        while (!ct.IsCancellationRequested)
        {
            // per-connection cts: linked to outer ct, cancelled by Force()
            _connectionCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var connCt = _connectionCts.Token;

            try
            {
                // Only the scheme prefix is rewritten, so any other base URL passes through
                // unchanged; a trailing slash on the base yields a double slash before
                // relay/agent.
                var wsBase = controlPlaneUrl
                    .Replace("https://", "wss://")
                    .Replace("http://", "ws://")
                    + "/relay/agent";
                // The token is escaped for the query string; only wsBase, without the token, is
                // ever logged.
                var wsUrl = wsBase + "?token=" + Uri.EscapeDataString(token);

                // The log line is capped at 80 characters; the range clamps to the real length, so
                // a short URL is not indexed out of range.
                _log.Agent($"[CmdWS] Connecting to {wsBase[..Math.Min(80, wsBase.Length)]}...");

                using var ws = new ClientWebSocket();
                // Extend keep-alive to avoid timeout on long command execution
                ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(30);

                await ws.ConnectAsync(new Uri(wsUrl), connCt);
                // Published only after ConnectAsync succeeds, so SendAsync and RequestAsync never
                // see a socket that is still connecting.
                _ws = ws;
                _isConnected = true;
                // Backoff restarts at 1s only after a successful connect; repeated connect
                // failures keep doubling.
                _reconnectDelaySec = 1; // reset on success
                _log.Agent("[CmdWS] Connected");

                // A 32 KB buffer is reused for every frame; longer messages are assembled in a
                // MemoryStream below.
                var buffer = new byte[32768];
                while (ws.State == WebSocketState.Open && !connCt.IsCancellationRequested)
                {
                    // Per-receive timeout to detect dead TCP connections
                    using var recvCts = CancellationTokenSource.CreateLinkedTokenSource(connCt);
                    // A fresh 90s limit for each receive: no frame within 90s means the socket is
                    // treated as dead, which relies on the server sending something at least that
                    // often.
                    recvCts.CancelAfter(TimeSpan.FromSeconds(RECEIVE_TIMEOUT_SEC));
                    WebSocketReceiveResult result;
                    try
                    {
                        result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), recvCts.Token);
                    }
                    catch (OperationCanceledException) when (!connCt.IsCancellationRequested)
                    {
                        _log.Agent($"[CmdWS] Receive timeout ({RECEIVE_TIMEOUT_SEC}s) — dead connection detected, reconnecting");
                        break;
                    }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                    {
                        _log.Agent("[CmdWS] Force reconnect requested — reconnecting");
                        break;
                    }

                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        _log.Agent($"[CmdWS] Server closed: {result.CloseStatus} {result.CloseStatusDescription}");
                        break;
                    }

                    // Binary frames are ignored entirely, including any continuation frames of a
                    // binary message.
                    if (result.MessageType != WebSocketMessageType.Text) continue;

                    // Read full message (may span multiple frames)
                    string json;
                    if (result.EndOfMessage)
                    {
                        // Decoding a single frame alone is sound only because EndOfMessage is true
                        // here.
                        json = Encoding.UTF8.GetString(buffer, 0, result.Count);
                    }
                    else
                    {
                        using var ms = new System.IO.MemoryStream();
                        ms.Write(buffer, 0, result.Count);
                        var frameTimedOut = false;
                        while (!result.EndOfMessage)
                        {
                            using var fragCts = CancellationTokenSource.CreateLinkedTokenSource(connCt);
                            // Each fragment gets its own 90s limit, so a slowly streamed message
                            // can take longer than 90s in total.
                            fragCts.CancelAfter(TimeSpan.FromSeconds(RECEIVE_TIMEOUT_SEC));
                            try
                            {
                                result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), fragCts.Token);
                            }
                            catch (OperationCanceledException) when (!connCt.IsCancellationRequested)
                            {
                                _log.Agent($"[CmdWS] Receive timeout ({RECEIVE_TIMEOUT_SEC}s) mid-message — dead connection detected, reconnecting");
                                frameTimedOut = true;
                                break;
                            }
                            ms.Write(buffer, 0, result.Count);
                        }
                        if (frameTimedOut) break;
                        // UTF-8 is decoded only after all fragments are joined, so a multibyte
                        // character split across frames is not corrupted.
                        json = Encoding.UTF8.GetString(ms.ToArray());
                    }

                    // Awaited inline: no further message is received until the handler returns, so
                    // a long OnCommand also delays RPC responses.
                    await HandleMessage(json, connCt);
                }
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Force reconnect (Force() cancels _connectionCts but not outer _cts)
                _log.Agent("[CmdWS] Force reconnect during connect — retrying");
                // fall through to common reconnect logic below
            }
            catch (OperationCanceledException)
            {
                // Reached only when the outer token is cancelled (shutdown or Dispose).
                break; // outer cancellation — clean shutdown
            }
            catch (WebSocketException ex)
            {
                _log.Error("[CmdWS] WebSocket error: " + ex.Message);
                // fall through to common reconnect logic below
            }
            catch (Exception ex)
            {
                _log.Error("[CmdWS] Error: " + ex.Message);
                // fall through to common reconnect logic below
            }
            finally
            {
                // Runs on every exit path, so IsConnected and _ws never point at a closed socket.
                _isConnected = false;
                _ws = null;
                _connectionCts?.Dispose();
                _connectionCts = null;
                // Cancel all pending requests on disconnect
                foreach (var key in _pendingRequests.Keys)
                {
                    // A waiting RequestAsync fails as cancelled rather than waiting out its 30s
                    // timeout on a connection that is gone.
                    if (_pendingRequests.TryRemove(key, out var tcs))
                        tcs.TrySetCanceled();
                }
            }

            // Common reconnect logic — reached via break (receive loop) or a caught error
            if (ct.IsCancellationRequested) break; // external shutdown
            _log.Agent($"[CmdWS] Reconnecting in {_reconnectDelaySec}s...");
            // Cancellation of the delay by shutdown exits the loop.
            try { await Task.Delay(_reconnectDelaySec * 1000, ct); }
            catch { break; }
            // Backoff doubles 1, 2, 4 … 32, then is capped at 60s.
            _reconnectDelaySec = Math.Min(_reconnectDelaySec * 2, MAX_RECONNECT_DELAY_SEC);
        }

        _log.Agent("[CmdWS] Connection loop ended");
    }

    /// <summary>Force an immediate reconnect by cancelling the per-connection token.
    /// The outer _cts remains intact so the reconnect loop continues.</summary>
    public void ForceReconnect(string reason)
    {
        _log.Agent($"[CmdWS] Force reconnect requested: {reason}");
        // Reset before cancelling so the reconnect after this break waits only 1s.
        _reconnectDelaySec = 1; // skip exponential backoff — reconnect now, not after 60s
        _isConnected = false;
        try { _connectionCts?.Cancel(); }
        catch { /* disposed or already cancelled */ }
        // Abort unblocks a pending ReceiveAsync or SendAsync at once, in addition to the token
        // cancel.
        try { _ws?.Abort(); }
        catch { /* already disposed */ }
    }

    /// <summary>Sends a push message to the server (output, logs, health, errors).</summary>
    public async Task SendAsync(string type, object payload, CancellationToken ct = default)
    {
        // Fire-and-forget: a message is dropped silently while disconnected, and send failures are
        // only logged.
        if (_ws == null || _ws.State != WebSocketState.Open) return;
        try
        {
            var json = System.Text.Json.JsonSerializer.Serialize(new { type, timestamp = DateTime.UtcNow.ToString("O"), payload });
            var bytes = Encoding.UTF8.GetBytes(json);
            // Serialization happens outside the gate so the lock is held only for the socket
            // write.
            await _sendGate.WaitAsync(ct);
            try
            {
                await _ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, ct);
            }
            finally
            {
                _sendGate.Release();
            }
        }
        catch (Exception ex) { _log.Error("[CmdWS] Send error (" + type + "): " + ex.Message); }
    }

    /// <summary>Request/response RPC over the command WebSocket. Sends a request with correlationId,
    /// waits for server response with same correlationId. Used for responder token auth.</summary>
    public async Task<JsonElement> RequestAsync(string action, object payload, CancellationToken ct = default)
    {
        if (_ws == null || _ws.State != WebSocketState.Open)
            throw new InvalidOperationException("WebSocket not connected");

        // Registered before sending so a very fast response still finds its waiter.
        var correlationId = Guid.NewGuid().ToString();
        // Continuations run asynchronously so resolving the result does not run the caller on the
        // receive loop and stall it.
        var tcs = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pendingRequests[correlationId] = tcs;

        try
        {
            var json = System.Text.Json.JsonSerializer.Serialize(new
            {
                type = "request",
                correlationId,
                action,
                timestamp = DateTime.UtcNow.ToString("O"),
                payload
            });
            var bytes = Encoding.UTF8.GetBytes(json);
            await _sendGate.WaitAsync(ct);
            try
            {
                await _ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, ct);
            }
            finally
            {
                _sendGate.Release();
            }

            // Wait for response with 30s timeout
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(REQUEST_TIMEOUT_SEC));
            // The 30s timeout starts after the send completes; time waiting on the send gate is
            // not counted.
            using var reg = timeoutCts.Token.Register(() => tcs.TrySetCanceled());

            return await tcs.Task;
        }
        finally
        {
            // Removes the entry on timeout or send failure; the response handler may already have
            // removed it.
            _pendingRequests.TryRemove(correlationId, out _);
        }
    }

    private async Task HandleMessage(string json, CancellationToken ct)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A message without a type property throws here and is only logged by the catch below.
            var type = root.GetProperty("type").GetString() ?? "unknown";

            switch (type)
            {
                // heartbeat_response shares the forwarding branch, so it is also passed to
                // OnCommand.
                case "heartbeat_response":

                // ── Conversational Backup commands ──
                case "cmd_backup_start":
                case "cmd_backup_restore":
                case "cmd_backup_restore_denied":
                case "cmd_backup_cancel":
                case "cmd_backup_verify":
                case "cmd_backup_config_push":
                case "cmd_backup_test_storage":

                // ── Existing commands forwarded to runner ──
                case "cmd_update":
                case "cmd_session_available":
                case "cmd_restart":
                case "cmd_uninstall":
                case "cmd_config_push":
                    _log.Agent($"[CmdWS] Received: {type}");
                    if (OnCommand != null)
                    {
                        // Cloned because the JsonDocument is disposed when this method returns,
                        // and a handler may keep the element.
                        var cmd = root.Clone();
                        await OnCommand(type, cmd, ct);
                    }
                    break;

                case "response":
                    // Response to a request — resolve pending RPC
                    if (root.TryGetProperty("correlationId", out var corrProp))
                    {
                        var corrId = corrProp.GetString();
                        if (corrId != null)
                        {
                            // A response without a payload resolves with a default JsonElement
                            // whose ValueKind is Undefined.
                            var payload = root.TryGetProperty("payload", out var p) ? p.Clone() : default;
                            // A response for an unknown or already timed-out id is dropped
                            // silently.
                            if (_pendingRequests.TryRemove(corrId, out var tcs))
                            {
                                tcs.TrySetResult(payload);
                            }
                        }
                    }
                    break;

                default:
                    _log.Agent("[CmdWS] Unknown message: " + type);
                    break;
            }
        }
        catch (Exception ex)
        {
            _log.Error("[CmdWS] HandleMessage error: " + ex.Message);
        }
    }

    /// <summary>Handler for incoming commands: type string + raw JSON element.</summary>
    public event Func<string, JsonElement, CancellationToken, Task>? OnCommand;

    public void Dispose()
    {
        // Outer cancel first so the loop stops instead of reconnecting after the abort.
        _cts?.Cancel();
        try { _connectionCts?.Cancel(); } catch { }
        try { _ws?.Abort(); } catch { }
        // Cancel all pending requests
        foreach (var key in _pendingRequests.Keys)
        {
            if (_pendingRequests.TryRemove(key, out var tcs))
                tcs.TrySetCanceled();
        }
        _connectionCts?.Dispose();
        _cts?.Dispose();
        _sendGate.Dispose();
    }
}
