using System.Text.Json;
using AlriVio.Agent.Common;
using AlriVio.Agent.Common.Ipc;

namespace AlriVio.Agent.Service;

public sealed partial class AgentWorker
{
    private async Task RequestConsentAsync(JsonElement dataEl)
    {
        var sessionId = dataEl.TryGetProperty("sessionId", out var sid) ? sid.GetString() ?? "" : "";
        var operatorName = dataEl.TryGetProperty("operatorName", out var op) ? op.GetString() ?? "Operator" : "Operator";
        // sessionType may be a string ("TAKECONTROL") or a number (0=TakeControl, 1=SystemTools)
        // .NET enum serializes as number by default in the command poll path
        var rawType = dataEl.TryGetProperty("sessionType", out var st) ? st : default;
        // A numeric sessionType counts as SystemTools for any non-zero value. A string counts if
        // it contains "SystemTools" in any case. Missing or other kinds mean TakeControl.
        var isSystemTools = rawType.ValueKind == JsonValueKind.Number
            ? rawType.GetInt32() != 0
            : (rawType.ValueKind == JsonValueKind.String
                && (rawType.GetString() ?? "").Contains("SystemTools", StringComparison.OrdinalIgnoreCase));
        // For a string that does not match SystemTools, its own text is kept as the type label
        // (for example "TAKECONTROL").
        var typeStr = isSystemTools ? "SystemTools" : (rawType.ValueKind == JsonValueKind.String ? rawType.GetString() : "TakeControl") ?? "TakeControl";

        if (string.IsNullOrEmpty(sessionId))
        {
            _log.Error("Consent request missing sessionId — auto-denying");
            // Called with an empty sessionId so the cloud still gets a deny.
            SendConsentResult(sessionId, false);
            return;
        }

        var consent = ConsentDialogState.Instance;

        // Check for pre-seeded consent from support_invite
        if (consent.TryGetPreSeeded(sessionId, out var preSeed))
        {
            _log.Agent($"Consent pre-accepted (support invite): {sessionId}");
            consent.RecordDecision(sessionId, preSeed.OperatorName, preSeed.SessionType, true,
                isFuture: true, validMinutes: preSeed.ValidMinutes);
            consent.ClearActive(sessionId);

            var window = new TimeWindow(DateTime.UtcNow, TimeSpan.FromMinutes(preSeed.ValidMinutes));
            SendConsentResult(sessionId, true, "accepted_measured");
            await LaunchRemoteHand(sessionId, isSystemTools, window);
            return;
        }

        consent.SetActive(sessionId, operatorName, typeStr, 60);
        _log.Agent($"Consent requested: {operatorName} ({typeStr}) — session {sessionId}");

        var tcs = new TaskCompletionSource<bool>();
        // Registered before the dialog opens so a fast reply from HandleConsentResponse can find
        // it.
        _pendingConsents[sessionId] = tcs;

        // Activate the consent dialog with the API base URL for evidence upload
        var apiBase = CredentialStore.GetControlPlaneUrl();
        ConsentDialogManager.Activate(sessionId, operatorName, typeStr, 60, apiBase,
            _identity?.AgentId ?? "", _identity?.AccessToken ?? "");

        // Notify frontend that consent is pending via IPC.
        _ = _log.ExceptionAsync(EmitConsentPendingViaIpcAsync(sessionId, preSeed: false), "SendConsentPending");

        // Wait for operator to respond (dialog, IPC, or hard timeout)
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(65));
        try
        {
            // TrySetResult makes a timeout that races a real answer harmless: whichever comes
            // first wins.
            await using var reg = cts.Token.Register(() => tcs.TrySetResult(false));
            var accepted = await tcs.Task;

            if (accepted)
            {
                // Consent result carries the mode fixed at request time.
                var mode = "agent_hand";
                var window = new TimeWindow(DateTime.UtcNow, TimeSpan.FromMinutes(60));
                var accept = consent.RecordDecision(sessionId, operatorName, typeStr, true, isFuture: false, validMinutes: 60, mode: mode);

                // Always send the consent result to the cloud so the session
                // timeline gets its row.
                var resultNote = accept == ConsentRecordResult.AcceptedModifiedScope
                    ? "Operator re-consented with expanded scope (Attended support)."
                    : null;
                SendConsentResult(sessionId, true, accept.ToDispositionCode(), resultNote);

                // An idempotent accept repeats an earlier decision, so launching again would start
                // a second hand for the same session.
                if (accept != ConsentRecordResult.AcceptedIdempotent)
                    await LaunchRemoteHand(sessionId, isSystemTools, window);
                else
                    _log.Agent($"Hand launch skipped (idempotent decision): {sessionId}");
            }
            else
            {
                consent.RecordDecision(sessionId, operatorName, typeStr, false, isFuture: false);
                SendConsentResult(sessionId, false);
            }
        }
        finally
        {
            // Cleanup always runs, including when launch throws, so no stale pending entry or
            // dialog outlives the request.
            // Only this request's own entry is removed; a newer request for the same session
            // keeps its entry and its dialog.
            _pendingConsents.TryRemove(KeyValuePair.Create(sessionId, tcs));
            if (!_pendingConsents.ContainsKey(sessionId))
            {
                consent.ClearActive(sessionId);
                ConsentDialogManager.Dismiss();
            }
        }
    }

    private void HandleConsentResponse(IpcMessage msg)
    {
        // Round-trips the untyped payload through JSON to bind it to the typed class.
        // Case-insensitive names accept either camel or Pascal case.
        var data = System.Text.Json.JsonSerializer.Deserialize<ConsentResponsePayload>(
            System.Text.Json.JsonSerializer.Serialize(msg.Payload),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

        if (data is null || string.IsNullOrEmpty(data.SessionId)) return;

        // TryRemove means only the first answer per session counts; later ones and answers for
        // unknown sessions are ignored.
        if (_pendingConsents.TryRemove(data.SessionId, out var tcs))
        {
            _log.Agent($"Consent {(data.Accepted ? "accepted" : "denied")}: session {data.SessionId}");
            tcs.TrySetResult(data.Accepted);
        }
    }
}
