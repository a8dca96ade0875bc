using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace AlriVio.Agent.Service.Remote
{
    /// <summary>
    /// Lightweight WS client for the cloud signaling relay.
    /// Forwards JSON signaling messages between the cloud WS and the caller,
    /// answering pings itself.
    /// </summary>
    public class SignalingPipeRelay : IAsyncDisposable
    {
        /// <summary>
        /// Without any frame for this long, including the server's pings, the read loop treats the
        /// connection as dead.
        /// </summary>
        private const int ReceiveTimeoutSec = 90; // reconnect if silent for 90s

        private readonly string _signalingUrl;
        private readonly string _token;
        private readonly string _sessionId;
        private readonly Action<string, string> _onLog;
        private ClientWebSocket? _ws;
        private Task? _readLoopTask;
        private readonly CancellationTokenSource _cts = new();
        private readonly SemaphoreSlim _sendLock = new(1, 1);

        public event Action<string>? OnMessage;
        public event Action? OnConnected;
        public event Action<string>? OnDisconnected;

        public SignalingPipeRelay(string signalingUrl, string token, string sessionId, Action<string, string>? onLog = null)
        {
            _signalingUrl = signalingUrl;
            _token = token;
            _sessionId = sessionId;
            _onLog = onLog ?? ((_, _) => { });
        }

        public bool IsConnected => _ws?.State == WebSocketState.Open;

        public async Task<bool> ConnectAsync()
        {
            const int MaxRetries = 3;
            for (int attempt = 1; attempt <= MaxRetries; attempt++)
            {
                try
                {
                    // Each attempt starts with a fresh socket, because a ClientWebSocket cannot
                    // reconnect after a failed connect.
                    _ws?.Dispose();
                    _ws = new ClientWebSocket();

                    var uri = BuildSignalingUri();
                    Log($"Connecting to signaling (attempt {attempt}): {uri.Host}:{uri.Port}");

                    using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
                    // Each attempt gets 10 seconds. With 3 attempts and 2-second gaps, the worst
                    // case is about 34 seconds.
                    timeoutCts.CancelAfter(TimeSpan.FromSeconds(10));

                    await _ws.ConnectAsync(uri, timeoutCts.Token);

                    if (_ws.State == WebSocketState.Open)
                    {
                        Log("Signaling WS connected");
                        // The read loop starts before join is sent, so no reply to join is missed.
                        _readLoopTask = Task.Run(() => ReadLoopAsync(_cts.Token));
                        // OnConnected fires before join is sent, so a handler that sends right
                        // away reaches the relay before registration.
                        OnConnected?.Invoke();

                        // Register as agent on the signaling relay
                        var identify = JsonSerializer.Serialize(new { type = "join", role = "agent", session_id = _sessionId });
                        await SendRawAsync(identify);

                        return true;
                    }
                }
                catch (OperationCanceledException) when (_cts.IsCancellationRequested)
                {
                    // Only cancellation from disposal returns at once. A connect timeout falls
                    // through to the retry path.
                    return false;
                }
                catch (Exception ex)
                {
                    Log($"Signaling connect attempt {attempt} failed: {ex.Message}");
                    if (attempt < MaxRetries)
                    {
                        try { await Task.Delay(2000, _cts.Token); }
                        catch (OperationCanceledException) { return false; }
                    }
                }
            }

            Log($"Signaling connection failed after {MaxRetries} attempts");
            return false;
        }

        public async Task SendAsync(string json)
        {
            if (_ws?.State != WebSocketState.Open)
            {
                Log("SendAsync: WS not open, dropping message");
                return;
            }
            await SendRawAsync(json);
        }

        private async Task SendRawAsync(string json)
        {
            var bytes = Encoding.UTF8.GetBytes(json);
            // ClientWebSocket permits one outstanding send, so sends are serialized here.
            await _sendLock.WaitAsync(_cts.Token);
            try
            {
                await _ws!.SendAsync(new ArraySegment<byte>(bytes),
                    WebSocketMessageType.Text, true, _cts.Token);
            }
            finally
            {
                _sendLock.Release();
            }
        }

        private async Task ReadLoopAsync(CancellationToken ct)
        {
            var buffer = new byte[65536];
            var sb = new StringBuilder();

            try
            {
                // A single loop run ends on close, timeout or error; reconnecting is left to the
                // OnDisconnected handler.
                while (!ct.IsCancellationRequested && _ws?.State == WebSocketState.Open)
                {
                    using var recvCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    recvCts.CancelAfter(TimeSpan.FromSeconds(ReceiveTimeoutSec));

                    WebSocketReceiveResult result;
                    try
                    {
                        result = await _ws.ReceiveAsync(new ArraySegment<byte>(buffer), recvCts.Token);
                    }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                    {
                        // receive timeout — connection is dead
                        Log($"WS read timeout ({ReceiveTimeoutSec}s) — dead connection, closing");
                        break;
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                    catch (WebSocketException wex)
                    {
                        Log($"WS read error: {wex.Message}");
                        break;
                    }

                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        Log("WS closed by signaling server");
                        break;
                    }

                    // Messages can arrive in several frames and are joined until EndOfMessage. A
                    // multi-byte UTF-8 character split between two frames would decode wrongly.
                    sb.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));

                    if (result.EndOfMessage)
                    {
                        var json = sb.ToString();
                        sb.Clear();

                        // Handle ping -> send pong inline
                        if (json.Contains("\"type\":\"ping\""))
                        {
                            try
                            {
                                var parsed = JsonDocument.Parse(json);
                                long ts = 0;
                                if (parsed.RootElement.TryGetProperty("ts", out var tsEl))
                                    ts = tsEl.GetInt64();
                                await SendRawAsync($"{{\"type\":\"pong\",\"ts\":{ts}}}");
                            }
                            catch { try { await SendRawAsync("{\"type\":\"pong\"}"); } catch { } }
                            continue;
                        }

                        OnMessage?.Invoke(json);
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                Log($"ReadLoop unexpected error: {ex.Message}");
            }

            // This is raised on every exit from the loop, including disposal.
            OnDisconnected?.Invoke(_ws?.CloseStatusDescription ?? "connection lost");
        }

        private Uri BuildSignalingUri()
        {
            var rawUrl = _signalingUrl;
            if (rawUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                rawUrl = "wss://" + rawUrl.Substring(8);
            else if (rawUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                rawUrl = "ws://" + rawUrl.Substring(7);
            else if (!rawUrl.StartsWith("ws://") && !rawUrl.StartsWith("wss://"))
                rawUrl = "wss://" + rawUrl;

            // Append signaling path
            var qIdx = rawUrl.IndexOf('?');
            var baseUrl = qIdx >= 0 ? rawUrl.Substring(0, qIdx) : rawUrl;
            // Any existing query string is dropped and replaced by the token. The default path is
            // added only when no "/signaling" appears.
            if (!baseUrl.Contains("/signaling"))
                baseUrl += "/api/v2/remote/signaling";
            // The token is inserted without URL escaping.
            return new Uri($"{baseUrl}?token={_token}");
        }

        private void Log(string msg) => _onLog(_sessionId, $"[SignalingRelay] {msg}");

        public async ValueTask DisposeAsync()
        {
            // Cancel comes first, so the read loop and pending sends stop before the socket is
            // closed and disposed.
            _cts.Cancel();
            if (_ws?.State == WebSocketState.Open)
            {
                try { await _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "disposing", CancellationToken.None); }
                catch { }
            }
            if (_readLoopTask != null)
            {
                try { await _readLoopTask; } catch { }
            }
            _ws?.Dispose();
            _cts.Dispose();
        }
    }
}
