/*
 * Bridges one tenant session's NATS subjects to a local callback and back. StartAsync launches
 * three background loops, for answers, candidates and all coordination subjects, which unwrap each
 * message's JSON "envelope" and pass its raw text to onMessage. PublishEnvelope maps an envelope
 * type to a subject, wraps the envelope with metadata marked originType "agent" and publishes it,
 * so the loops drop such echoes. StartAsync sets the shared cancellation source and tasks once;
 * DisposeAsync cancels, awaits and clears them.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using AlriVio.Agent.Common;
using NATS.Client.Core;

namespace AlriVio.Agent.Service.Remote;

public sealed class NatsSignalingClient : IAsyncDisposable
{
    private readonly NatsConnection _nc;
    private readonly string _tenantId;
    private readonly string _sessionId;
    private readonly Action<string> _onMessage;
    private readonly Action<string, string> _onLog;
    /// <summary>
    /// Set by StartAsync and cleared by DisposeAsync; while it is non-null, further StartAsync
    /// calls return at once without starting new loops.
    /// </summary>
    private CancellationTokenSource? _cts;

    private Task? _signalingOfferTask;       // signaling.answer
    private Task? _signalingCandidateTask;    // signaling.candidate
    private Task? _coordinationTask;

    public NatsSignalingClient(NatsConnection nc, string tenantId, string sessionId, Action<string> onMessage, Action<string, string>? onLog = null)
    {
        _nc = nc;
        _tenantId = tenantId;
        _sessionId = sessionId;
        _onMessage = onMessage;
        _onLog = onLog ?? ((_, _) => { });
    }

    /// <summary>
    /// Only the answer loop's task is checked; the candidate and coordination loops do not affect
    /// this value.
    /// </summary>
    public bool IsRunning => _signalingOfferTask != null && !_signalingOfferTask.IsCompleted;

    // Starts the subscribe loops in the background and returns immediately.
    public Task StartAsync(CancellationToken ct = default)
    {
        if (_cts != null) return Task.CompletedTask;
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var token = _cts.Token;

        // Subscribe directly to the per-message-type subjects of this session.
        var signalingAnswerSubject   = $"tenant.{_tenantId}.session.{_sessionId}.signaling.answer";
        var signalingCandidateSubject = $"tenant.{_tenantId}.session.{_sessionId}.signaling.candidate";
        // The NATS '>' wildcard matches one or more further tokens, so this single subscription
        // receives every coordination subject of the session, for example coordination.claim or
        // coordination.detach.
        var coordinationSubject = $"tenant.{_tenantId}.session.{_sessionId}.coordination.>";

        _onLog(_sessionId, $"[NATS-Signaling] Subscribing: {signalingAnswerSubject} + {signalingCandidateSubject} + {coordinationSubject}");

        // Each loop runs on the thread pool, so StartAsync returns before the subscriptions are
        // set up and its returned task says nothing about their success.
        _signalingOfferTask     = Task.Run(() => SubscribeLoopAsync(signalingAnswerSubject,    token), token);
        _signalingCandidateTask = Task.Run(() => SubscribeLoopAsync(signalingCandidateSubject, token), token);
        _coordinationTask       = Task.Run(() => SubscribeLoopAsync(coordinationSubject,       token), token);
        return Task.CompletedTask;
    }

    private async Task SubscribeLoopAsync(string subject, CancellationToken ct)
    {
        try
        {
            _onLog(_sessionId, $"[NATS-Signaling] subscribe loop ready for {subject}");
            await foreach (var msg in _nc.SubscribeAsync<byte[]>(subject, cancellationToken: ct).ConfigureAwait(false))
            {
                if (ct.IsCancellationRequested) break;
                // Empty or missing payloads are logged and skipped rather than handed to the JSON
                // parser, which would throw on them.
                if (msg.Data == null || msg.Data.Length == 0)
                {
                    _onLog(_sessionId, $"[NATS-Signaling] empty payload on {msg.Subject}");
                    continue;
                }
                // Per-message errors are caught inside the loop, so one malformed payload is
                // logged and the loop goes on to the next message.
                try
                {
                    var payload = Encoding.UTF8.GetString(msg.Data);
                    using var doc = JsonDocument.Parse(payload);
                    // Expected shape: {"envelope": {"type":..., "sdp":..., "candidate":...}, ...}
                    // The envelope is forwarded as-is.
                    if (!doc.RootElement.TryGetProperty("envelope", out var envEl))
                    {
                        _onLog(_sessionId, $"[NATS-Signaling] payload missing 'envelope' on {msg.Subject} — ignoring");
                        continue;
                    }

                    // Ignore messages published by the agent itself.
                    if (doc.RootElement.TryGetProperty("originType", out var origin) &&
                        origin.GetString() == "agent")
                    {
                        continue;
                    }

                    var envRaw = envEl.GetRawText();
                    var envType = envEl.TryGetProperty("type", out var et) ? et.GetString() ?? "?" : "?";
                    // Example: a 350-character envelope is logged as its first 200 characters plus
                    // "..."; the full text still goes to the callback.
                    var preview = envRaw.Length > 200 ? envRaw[..200] + "..." : envRaw;
                    _onLog(_sessionId, $"[NATS-Signaling] RECV subject={msg.Subject} type={envType} env={preview}");
                    _onMessage(envRaw);
                    _onLog(_sessionId, $"[NATS-Signaling] forwarded type={envType} to C++ remote via IPC");
                }
                catch (JsonException je)
                {
                    _onLog(_sessionId, $"[NATS-Signaling] JSON parse error on {msg.Subject}: {je.Message}");
                }
                catch (Exception inner)
                {
                    _onLog(_sessionId, $"[NATS-Signaling] handler error on {msg.Subject}: {inner.Message}");
                }
            }
        }
        catch (OperationCanceledException) { /* token cancelled */ }
        catch (Exception ex)
        {
            // Any other exception ends this loop for good; it is only logged and nothing here
            // restarts it.
            _onLog(_sessionId, $"[NATS-Signaling] subscribe loop crashed: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Publish a signaling or coordination envelope to the per-type subject.
    /// messageId is optional; a UUID is generated if null.
    /// Returns true on publish success.
    /// </summary>
    public bool PublishEnvelope(string envelopeType, string envelopeJson, string? messageId = null)
    {
        var subjSuffix = SubjectForAgentEnvelope(envelopeType);
        if (subjSuffix == null) return false;

        try
        {
            // Wrap the envelope together with its metadata siblings.
            var envDoc = JsonDocument.Parse(envelopeJson);
            // Serializes to
            // {"envelope":...,"subject":null,"priority":-2,"originType":"agent","messageId":...};
            // originType "agent" is what makes this client's own loops skip the message if it
            // arrives on a subscribed subject.
            var rewrittenJson = JsonSerializer.Serialize(new
            {
                envelope    = envDoc.RootElement,
                subject     = (string?)null,
                priority    = -2,
                originType  = "agent",
                messageId   = messageId ?? Guid.NewGuid().ToString(),
            });
            var rewrittenEnv = Encoding.UTF8.GetBytes(rewrittenJson);

            // Example: tenant "t1", session "s9" and type "ice" give
            // tenant.t1.session.s9.signaling.candidate.
            var full = $"tenant.{_tenantId}.session.{_sessionId}.{subjSuffix}";
            // Publish, waiting up to 2 seconds.
            _ = _nc.PublishAsync(full, rewrittenEnv).AsTask().Wait(TimeSpan.FromSeconds(2));
            return true;
        }
        catch (Exception ex)
        {
            _onLog(_sessionId, $"[NATS-Signaling] publish error: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Several aliases share a subject, e.g. "ice", "candidate" and "webrtc_candidate" all map to
    /// signaling.candidate; matching is exact and case-sensitive.
    /// </summary>
    private static string? SubjectForAgentEnvelope(string envelopeType) => envelopeType switch
    {
        // WebRTC offer/answer/candidate — bare and prefixed type names.
        "offer"                   => "signaling.offer",
        "answer"                  => "signaling.answer",
        "ice"                     => "signaling.candidate",
        "candidate"               => "signaling.candidate",
        "webrtc_offer"            => "signaling.offer",
        "webrtc_answer"           => "signaling.answer",
        "webrtc_candidate"        => "signaling.candidate",

        // Coordination.
        "session_detach"          => "coordination.detach",
        "session_claim"           => "coordination.claim",
        "session_reattach"        => "coordination.reattach",
        "session_request_control" => "coordination.request_control",
        "session_control_response"=> "coordination.control_response",
        "session_idle_continue"   => "coordination.idle_continue",

        _                         => null,
    };

    public async ValueTask DisposeAsync()
    {
        try { _cts?.Cancel(); } catch { }
        try
        {
            // Each wait is capped at 2 seconds; a timeout throws, the catch swallows it, and the
            // loops after it are then not awaited.
            if (_signalingOfferTask != null)    await _signalingOfferTask.WaitAsync(TimeSpan.FromSeconds(2));
            if (_signalingCandidateTask != null) await _signalingCandidateTask.WaitAsync(TimeSpan.FromSeconds(2));
            if (_coordinationTask != null)      await _coordinationTask.WaitAsync(TimeSpan.FromSeconds(2));
        }
        catch { }
        try { _cts?.Dispose(); } catch { }
        _cts = null;
        _signalingOfferTask = null;
        _signalingCandidateTask = null;
        _coordinationTask = null;
    }
}
