using System;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using AlriVio.Agent.Platform;

namespace AlriVio.Agent.Core.Ipc;

// Control channel (JSON-lines protocol). One request line →
// one response line.
//
//   request  {"cmd":"<name>", "args":{...}}            JSON Lines UTF-8
//   response {"ok":true|false, ...}
//
// A connection that carries no frame is closed without a reply; a line that
// is not a JSON object with a non-blank "cmd" is answered with BAD_REQUEST.
// Garbage input never kills the listener loop.

/// <summary>
/// Connection-per-request control-channel server, with the same lifecycle as
/// <see cref="StatusBroadcaster"/>: disposing it releases its listener so a
/// fresh instance can bind the same channel afterwards.
///
/// Error codes produced here: UNAUTHORIZED, BAD_REQUEST, HANDLER_ERROR;
/// BAD_RESPONSE is client-side only.
/// </summary>
public sealed class ControlChannelServer : IAsyncDisposable
{
    private const string Category = "ipc-control";

    private readonly IIpcTransportFactory _transport;
    private readonly IPlatformLogger _logger;
    private readonly string _channel;
    private readonly Func<int?, bool> _authorize;
    private readonly Func<ControlRequest, CancellationToken, Task<ControlResponse>> _dispatch;

    private IIpcListener? _listener;
    private CancellationTokenSource? _cts;
    private Task? _acceptLoop;

    /// <param name="channel">Bare channel token, default "control" (mirrors
    /// <see cref="StatusBroadcaster"/>'s "status").</param>
    /// <param name="authorize">True = allow; receives the peer's UID, which is
    /// null when the transport can't determine it.</param>
    public ControlChannelServer(
        IIpcTransportFactory transport,
        IPlatformLogger logger,
        Func<int?, bool> authorize,
        Func<ControlRequest, CancellationToken, Task<ControlResponse>> dispatch,
        string channel = "control")
    {
        _transport = transport;
        _logger = logger;
        _channel = channel;
        _authorize = authorize;
        _dispatch = dispatch;
    }

    public Task StartAsync(CancellationToken ct)
    {
        // Second call is a no-op while the token source exists; DisposeAsync does not clear it, so
        // a disposed instance cannot be restarted and a new one must be built.
        if (_cts is not null) return Task.CompletedTask;
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Unlike StatusBroadcaster, a bind failure here is not caught and propagates to the caller
        // of StartAsync.
        _listener = _transport.CreateListener(_channel);
        _acceptLoop = Task.Run(() => AcceptLoopAsync(_cts.Token), _cts.Token);
        return Task.CompletedTask;
    }

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && _listener is not null)
        {
            IIpcConnection? conn = null;
            try
            {
                conn = await _listener.AcceptAsync(ct).ConfigureAwait(false);
                var accepted = conn;
                // Nulled before Task.Run so the catch below never disposes a connection the
                // handler now owns, avoiding a double dispose.
                conn = null; // ownership transferred to the per-connection handler task
                // Detach: never let one slow/stuck external client block accepting the next.
                _ = Task.Run(() => HandleConnectionAsync(accepted, ct), ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (System.Exception ex)
            {
                // Transient accept failure. Swallow and keep accepting — a single
                // bad connection is not a reason to kill the whole listener loop.
                _logger.Debug(Category, $"accept threw: {ex.Message}");
                // Only reached when AcceptAsync itself threw, in which case conn is still null; no
                // delay follows, so a listener that keeps failing spins this loop.
                if (conn is not null)
                {
                    try { await conn.DisposeAsync().ConfigureAwait(false); } catch { }
                }
            }
        }
    }

    private async Task HandleConnectionAsync(IIpcConnection conn, CancellationToken ct)
    {
        try
        {
            try
            {
                // Command-level authorization, BEFORE dispatching any handler.
                if (!_authorize(conn.PeerUid))
                {
                    _logger.Warning(Category, $"rejected control connection from uid={conn.PeerUid?.ToString() ?? "?"}");
                    await RespondAsync(conn, ControlResponse.Fail("UNAUTHORIZED"), ct).ConfigureAwait(false);
                    return;
                }

                var line = await conn.ReceiveAsync(ct).ConfigureAwait(false);
                // Null means the peer closed without a frame; no reply is attempted because there
                // is nobody to read it.
                if (line is null) return; // no frame received — close without a reply

                var req = ControlProtocol.ParseRequest(line.Value.Span);
                ControlResponse resp;
                if (req is null)
                {
                    // Corrupt / non-object JSON line: answered with BAD_REQUEST, never crash loop.
                    resp = ControlResponse.Fail("BAD_REQUEST");
                }
                else
                {
                    // Handler exceptions are turned into HANDLER_ERROR so the client still gets
                    // exactly one response line.
                    try
                    {
                        resp = await _dispatch(req, ct).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        _logger.Warning(Category, $"handler '{req.Cmd}' threw: {ex.Message}");
                        resp = ControlResponse.Fail("HANDLER_ERROR");
                    }
                    // Logged only for parsed requests; BAD_REQUEST lines are answered without an
                    // audit entry.
                    _logger.Info(Category, $"cmd={req.Cmd} uid={conn.PeerUid?.ToString() ?? "?"} ok={resp.Ok}");
                }

                await RespondAsync(conn, resp, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Agent shutting down — the connection is still disposed below.
            }
            catch (Exception ex)
            {
                // Never let a malformed/abrupt external client tear down the
                // listener loop: log a bare debug line and let this one
                // connection close.
                _logger.Debug(Category, $"connection threw: {ex.Message}");
            }
        }
        finally
        {
            // Disposal always runs here, including after cancellation or the unauthorized early
            // return, and its own failure is swallowed.
            try { await conn.DisposeAsync().ConfigureAwait(false); } catch { }
        }
    }

    private static Task RespondAsync(IIpcConnection conn, ControlResponse resp, CancellationToken ct) =>
        conn.SendAsync(ControlProtocol.SerializeResponse(resp), ct);

    public async ValueTask DisposeAsync()
    {
        // Cancel first so the accept loop leaves AcceptAsync, then dispose the listener, then
        // wait; the loop may exit through either path.
        try { _cts?.Cancel(); } catch { }
        if (_listener is not null)
        {
            try { await _listener.DisposeAsync().ConfigureAwait(false); } catch { }
        }
        if (_acceptLoop is not null)
        {
            try { await _acceptLoop.ConfigureAwait(false); } catch { }
        }
        // Connection handler tasks are detached and are not awaited, so they may still be
        // finishing with the cancelled token.
        _cts?.Dispose();
    }
}

/// <summary>One control-channel request: <c>{"cmd":"...", "args":{...}}</c>.</summary>
public sealed class ControlRequest
{
    [JsonPropertyName("cmd")]
    public string Cmd { get; set; } = "";

    /// <summary>
    /// Left as default(JsonElement) (Undefined) when the request omits "args"; handlers must check
    /// ValueKind before reading it.
    /// </summary>
    [JsonPropertyName("args")]
    public JsonElement Args { get; set; }
}

/// <summary>
/// JSON-lines encode/decode for the control protocol: camelCase keys.
/// </summary>
public static class ControlProtocol
{
    private static readonly JsonSerializerOptions Opts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };

    /// <summary>
    /// Parses a raw request line. Returns null for malformed JSON, a JSON
    /// value that isn't an object (e.g. a bare scalar/array), or a
    /// missing/blank <c>cmd</c>.
    /// </summary>
    public static ControlRequest? ParseRequest(ReadOnlySpan<byte> line)
    {
        try
        {
            var req = JsonSerializer.Deserialize<ControlRequest>(line, Opts);
            // Deserialize returns null for a JSON null literal; a blank or missing cmd is rejected
            // too, and both become BAD_REQUEST upstream.
            return req is not null && !string.IsNullOrWhiteSpace(req.Cmd) ? req : null;
        }
        catch (JsonException) { return null; }
    }

    public static byte[] SerializeResponse(ControlResponse response) =>
        Encoding.UTF8.GetBytes(JsonSerializer.Serialize(response, Opts));

    public static ControlResponse ParseResponse(ReadOnlySpan<byte> line)
    {
        try
        {
            // A literal null response line maps to BAD_RESPONSE just like malformed JSON.
            return JsonSerializer.Deserialize<ControlResponse>(line, Opts)
                   ?? ControlResponse.Fail("BAD_RESPONSE");
        }
        catch (JsonException) { return ControlResponse.Fail("BAD_RESPONSE"); }
    }

    /// <summary>Serializes a request line. <paramref name="args"/> may be an
    /// anonymous object / <see cref="JsonElement"/> / null (sent as an empty object).</summary>
    public static byte[] SerializeRequest(string cmd, object? args = null)
    {
        // Null args become {} so the receiver always sees an object, never JSON null.
        var payload = new { cmd, args = args ?? new { } };
        return Encoding.UTF8.GetBytes(JsonSerializer.Serialize(payload, Opts));
    }
}
