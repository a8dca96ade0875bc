/*
 * Publishes agent events over NATS as protobuf AgentEvent envelopes, on subjects of the form
 * tenant.{tenantId}.agent.{agentId}.event.{name}. Initialize stores one immutable State
 * (connection, tenant id, agent id, logger) in a static field. Invalidate and ResetForTesting
 * clear it. Each Publish method reads that State once, returns silently when it is null, and
 * builds its typed event. WrapEnvelope then stamps the shared envelope fields before the bytes go
 * out. Publish errors, cancellation included, are caught and logged and never reach the caller, so
 * no caller can tell whether an event was delivered.
 */
using System.Text.Json;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Alrivio.Agent.V1;
using NATS.Client.Core;

namespace AlriVio.Agent.Common.Managers;

/// <summary>
/// Static, process-wide publisher: every caller shares the single _state, and replacing it
/// redirects all later publishes at once.
/// </summary>
public static class NatsEventPublisher
{
    /// <summary>
    /// Null means not initialized or invalidated; every publish checks it first and becomes a
    /// no-op. All access goes through Volatile so a reader on another thread sees a fully built
    /// State or null, never a half-written one.
    /// </summary>
    private static State? _state;

    /// <summary>
    /// 토큰 갱신 / EnrollResponse 반영 시 새 NatsConnection 으로 publisher 모듈을 초기화.
    /// 이전 connection 은 caller 가 dispose 할 책임.
    /// </summary>
    public static void Initialize(NatsConnection nc, string tenantId, string agentId, Logger log)
    {
        // Swaps the whole State in one reference write rather than mutating fields, so a publish
        // in flight keeps the connection and ids it already read. Calling this again simply
        // replaces the previous State.
        Volatile.Write(ref _state, new State(nc, tenantId, agentId, log));
    }

    /// <summary>
    /// Only a snapshot: another thread may Invalidate right after this returns true, so the publish
    /// methods still do their own null check.
    /// </summary>
    public static bool IsReady => Volatile.Read(ref _state) is not null;

    // ========================================================================
    //  publisher state 검사
    //   - CurrentEndpoint: 현재 publisher 의 tenant/agent (미초기화 시 null).
    //   - ResetForTesting: 단위 테스트용 — production 경로는 호출 금지
    // ========================================================================

    internal static (string TenantId, string AgentId)? CurrentEndpoint
    {
        get
        {
            // Read once into a local so TenantId and AgentId come from the same State even if
            // _state is swapped between the two accesses.
            var s = Volatile.Read(ref _state);
            // Returns a nullable tuple, so an uninitialized publisher yields null rather than a
            // pair of empty strings.
            return s is null ? null : (s.TenantId, s.AgentId);
        }
    }

    /// <summary>
    /// Same effect as Invalidate; afterwards IsReady is false and every publish returns without
    /// sending until Initialize runs again.
    /// </summary>
    internal static void ResetForTesting() => Volatile.Write(ref _state, null);

    /// <summary>
    /// 외부에서 publish 실패 등으로 state 가 stale 임을 감지했을 때 강제 무효화.
    /// </summary>
    public static void Invalidate() => Volatile.Write(ref _state, null);

    /// <summary>
    /// Sends the caller's JSON text unparsed inside a TelemetryEvent, with the given kind and the
    /// current UTC time.
    /// </summary>
    public static async Task PublishTelemetryAsync(TelemetryKind kind, string payloadJson, CancellationToken ct = default)
    {
        // Snapshot of the shared State; everything below uses only s, so a concurrent Initialize
        // or Invalidate cannot mix one connection with another agent's ids.
        var s = Volatile.Read(ref _state);
        // Without state the event is dropped silently; nothing is queued to send later.
        if (s is null) return;
        // The catch covers message construction as well as the send, and
        // OperationCanceledException from ct is an Exception too. So a cancelled publish is logged
        // as a failure and the returned task still completes normally.
        try
        {
            // Protobuf string setters reject null, hence the ?? "" fallback.
            // Timestamp.FromDateTime accepts only UTC DateTime values, which DateTime.UtcNow
            // provides.
            var evt = new TelemetryEvent
            {
                Kind = kind,
                At = Timestamp.FromDateTime(DateTime.UtcNow),
                PayloadJson = payloadJson ?? ""
            };
            // The telemetry event goes into the AgentEvent's Telemetry case; WrapEnvelope adds id,
            // timestamp, schema version, tenant, agent and trace id.
            var envelope = WrapEnvelope(s, new AgentEvent { Telemetry = evt });
            // Example: tenant "t1" and agent "a7" give the subject
            // tenant.t1.agent.a7.event.telemetry. The ids are inserted verbatim as subject tokens.
            await s.Nc.PublishAsync($"tenant.{s.TenantId}.agent.{s.AgentId}.event.telemetry",
                envelope.ToByteArray(), cancellationToken: ct);
        }
        catch (Exception ex)
        {
            // Only the exception message is logged, without the stack trace; Log is nullable in
            // State, so a missing logger makes the failure silent.
            s.Log?.Error($"[NATS-EVT] telemetry publish failed: {ex.Message}");
        }
    }

    /// <summary>
    /// progressPct is passed through unchecked, so any uint value is sent as given; null updateId,
    /// message and error become empty strings.
    /// </summary>
    public static async Task PublishUpdateStatusAsync(
        string updateId,
        UpdateProgressStatus status,
        uint progressPct = 0,
        string? message = null,
        string? error = null,
        CancellationToken ct = default)
    {
        var s = Volatile.Read(ref _state);
        if (s is null) return;
        try
        {
            var evt = new UpdateStatusEvent
            {
                UpdateId = updateId ?? "",
                Status = status,
                ProgressPct = progressPct,
                Message = message ?? "",
                Error = error ?? ""
            };
            var envelope = WrapEnvelope(s, new AgentEvent { UpdateStatus = evt });
            await s.Nc.PublishAsync($"tenant.{s.TenantId}.agent.{s.AgentId}.event.update_status",
                envelope.ToByteArray(), cancellationToken: ct);
        }
        catch (Exception ex)
        {
            s.Log?.Error($"[NATS-EVT] update_status publish failed: {ex.Message}");
        }
    }

    // ========================================================================
    //  diagnostics_uploaded / diagnostics_upload_failed publish
    //   - 본 publisher 가 ready 가 아니면 silent skip.
    // ========================================================================

    public static async Task PublishDiagnosticsUploadedAsync(
        string requestId, long sizeBytes, string sha256, CancellationToken ct = default)
    {
        var s = Volatile.Read(ref _state);
        if (s is null) return;
        try
        {
            // The JSON property names come from the anonymous type as written, e.g.
            // {"kind":"diagnostics_uploaded","requestId":"r1","sizeBytes":2048,"sha256":"..."}.
            // The kind field is what tells this apart from an ordinary AgentLog payload.
            var payload = JsonSerializer.Serialize(new
            {
                kind = "diagnostics_uploaded",
                requestId = requestId ?? "",
                sizeBytes,
                sha256 = sha256 ?? ""
            });
            // Rides on the TelemetryEvent message with kind AgentLog, but is sent on its own
            // diagnostics_uploaded subject rather than event.telemetry.
            var evt = new TelemetryEvent
            {
                Kind = TelemetryKind.AgentLog, // 별도 kind 추가 없이 AgentLog 채널 재사용
                At = Timestamp.FromDateTime(DateTime.UtcNow),
                PayloadJson = payload
            };
            var envelope = WrapEnvelope(s, new AgentEvent { Telemetry = evt });
            await s.Nc.PublishAsync($"tenant.{s.TenantId}.agent.{s.AgentId}.event.diagnostics_uploaded",
                envelope.ToByteArray(), cancellationToken: ct);
        }
        catch (Exception ex)
        {
            s.Log?.Error($"[NATS-EVT] diagnostics_uploaded publish failed: {ex.Message}");
        }
    }

    public static async Task PublishDiagnosticsUploadFailedAsync(
        string requestId, string error, CancellationToken ct = default)
    {
        var s = Volatile.Read(ref _state);
        if (s is null) return;
        try
        {
            // Same layout as the uploaded event, with error in place of size and hash, e.g.
            // {"kind":"diagnostics_upload_failed","requestId":"r1","error":"timeout"}.
            var payload = JsonSerializer.Serialize(new
            {
                kind = "diagnostics_upload_failed",
                requestId = requestId ?? "",
                error = error ?? ""
            });
            var evt = new TelemetryEvent
            {
                Kind = TelemetryKind.AgentLog,
                At = Timestamp.FromDateTime(DateTime.UtcNow),
                PayloadJson = payload
            };
            var envelope = WrapEnvelope(s, new AgentEvent { Telemetry = evt });
            await s.Nc.PublishAsync($"tenant.{s.TenantId}.agent.{s.AgentId}.event.diagnostics_upload_failed",
                envelope.ToByteArray(), cancellationToken: ct);
        }
        catch (Exception ex)
        {
            s.Log?.Error($"[NATS-EVT] diagnostics_upload_failed publish failed: {ex.Message}");
        }
    }

    // ========================================================================
    //  script_progress progress/completion/failed event publisher
    //   - 본 publisher 가 ready 가 아니면 silent skip.
    // ========================================================================

    public static async Task PublishScriptProgressAsync(
        string executionId,
        ScriptProgressStage stage,
        string? stdoutChunk = null,
        string? stderrChunk = null,
        int exitCode = 0,
        uint durationMs = 0,
        string? errorMessage = null,
        CancellationToken ct = default)
    {
        var s = Volatile.Read(ref _state);
        if (s is null) return;
        try
        {
            // One message type carries progress, completion and failure; stage says which. Fields
            // not passed keep their defaults of empty string and zero, so exitCode 0 also appears
            // on non-final stages.
            var evt = new ScriptProgressEvent
            {
                ExecutionId = executionId ?? "",
                Stage = stage,
                At = Timestamp.FromDateTime(DateTime.UtcNow),
                StdoutChunk = stdoutChunk ?? "",
                StderrChunk = stderrChunk ?? "",
                ExitCode = exitCode,
                DurationMs = durationMs,
                ErrorMessage = errorMessage ?? "",
            };
            var envelope = WrapEnvelope(s, new AgentEvent { ScriptProgress = evt });
            await s.Nc.PublishAsync($"tenant.{s.TenantId}.agent.{s.AgentId}.event.script_progress",
                envelope.ToByteArray(), cancellationToken: ct);
        }
        catch (Exception ex)
        {
            s.Log?.Error($"[NATS-EVT] script_progress publish failed: {ex.Message}");
        }
    }

    // ========================================================================
    //  backup_anomaly publisher
    //   - 본 publisher 가 ready 가 아니면 silent skip.
    // ========================================================================
    public static async Task PublishBackupAnomalyAsync(
        string? jobId,
        string? anomalyType,
        string? detailJson,
        CancellationToken ct = default)
    {
        var s = Volatile.Read(ref _state);
        if (s is null) return;
        try
        {
            // A null anomalyType is sent as "unknown" rather than an empty string, so receivers
            // always see a non-empty type.
            var evt = new BackupAnomalyEvent
            {
                JobId = jobId ?? "",
                At = Timestamp.FromDateTime(DateTime.UtcNow),
                AnomalyType = anomalyType ?? "unknown",
                DetailJson = detailJson ?? "",
            };
            var envelope = WrapEnvelope(s, new AgentEvent { BackupAnomaly = evt });
            await s.Nc.PublishAsync($"tenant.{s.TenantId}.agent.{s.AgentId}.event.backup_anomaly",
                envelope.ToByteArray(), cancellationToken: ct);
        }
        catch (Exception ex)
        {
            s.Log?.Error($"[NATS-EVT] backup_anomaly publish failed: {ex.Message}");
        }
    }

    // ========================================================================
    //  backup lifecycle event publishers
    //   - 본 publisher 가 ready 가 아니면 silent skip.
    // ========================================================================

    public static async Task PublishBackupStatusAsync(
        string? jobId,
        BackupJobState state,
        CancellationToken ct = default)
    {
        var s = Volatile.Read(ref _state);
        if (s is null) return;
        try
        {
            // Carries only the job id, state and time; progress counters travel separately on
            // backup_job_progress.
            var evt = new BackupStatusEvent
            {
                JobId = jobId ?? "",
                State = state,
                At = Timestamp.FromDateTime(DateTime.UtcNow),
            };
            var envelope = WrapEnvelope(s, new AgentEvent { BackupStatus = evt });
            await s.Nc.PublishAsync($"tenant.{s.TenantId}.agent.{s.AgentId}.event.backup_status",
                envelope.ToByteArray(), cancellationToken: ct);
        }
        catch (Exception ex)
        {
            s.Log?.Error($"[NATS-EVT] backup_status publish failed: {ex.Message}");
        }
    }

    public static async Task PublishBackupProgressAsync(
        string? jobId,
        ulong bytesTransferred,
        ulong bytesTotal,
        uint filesDone,
        uint filesTotal,
        uint throughputBps,
        string? currentPath,
        CancellationToken ct = default)
    {
        var s = Volatile.Read(ref _state);
        if (s is null) return;
        try
        {
            // The counters are sent exactly as given; no ratio or check between done and total is
            // computed here, so the receiver derives any percentage itself.
            var evt = new BackupJobProgressEvent
            {
                JobId = jobId ?? "",
                At = Timestamp.FromDateTime(DateTime.UtcNow),
                BytesTransferred = bytesTransferred,
                BytesTotal = bytesTotal,
                FilesDone = filesDone,
                FilesTotal = filesTotal,
                ThroughputBps = throughputBps,
                CurrentPath = currentPath ?? "",
            };
            var envelope = WrapEnvelope(s, new AgentEvent { BackupJobProgress = evt });
            await s.Nc.PublishAsync($"tenant.{s.TenantId}.agent.{s.AgentId}.event.backup_job_progress",
                envelope.ToByteArray(), cancellationToken: ct);
        }
        catch (Exception ex)
        {
            s.Log?.Error($"[NATS-EVT] backup_job_progress publish failed: {ex.Message}");
        }
    }

    public static async Task PublishBackupCompleteAsync(
        string? jobId,
        ulong totalBytes,
        uint totalFiles,
        string? snapshotId,
        uint durationS,
        CancellationToken ct = default)
    {
        var s = Volatile.Read(ref _state);
        if (s is null) return;
        try
        {
            // Uses CompletedAt instead of At for the event time, but it is still set to the
            // current UTC time at publish.
            var evt = new BackupCompleteEvent
            {
                JobId = jobId ?? "",
                CompletedAt = Timestamp.FromDateTime(DateTime.UtcNow),
                TotalBytes = totalBytes,
                TotalFiles = totalFiles,
                SnapshotId = snapshotId ?? "",
                DurationS = durationS,
            };
            var envelope = WrapEnvelope(s, new AgentEvent { BackupComplete = evt });
            await s.Nc.PublishAsync($"tenant.{s.TenantId}.agent.{s.AgentId}.event.backup_complete",
                envelope.ToByteArray(), cancellationToken: ct);
        }
        catch (Exception ex)
        {
            s.Log?.Error($"[NATS-EVT] backup_complete publish failed: {ex.Message}");
        }
    }

    public static async Task PublishBackupFailedAsync(
        string? jobId,
        string? errorCode,
        string? errorMessage,
        bool retryable,
        CancellationToken ct = default)
    {
        var s = Volatile.Read(ref _state);
        if (s is null) return;
        try
        {
            // A null errorCode becomes "UNKNOWN", unlike the empty-string fallback used for the
            // message.
            var evt = new BackupJobFailedEvent
            {
                JobId = jobId ?? "",
                At = Timestamp.FromDateTime(DateTime.UtcNow),
                ErrorCode = errorCode ?? "UNKNOWN",
                ErrorMessage = errorMessage ?? "",
                Retryable = retryable,
            };
            var envelope = WrapEnvelope(s, new AgentEvent { BackupJobFailed = evt });
            await s.Nc.PublishAsync($"tenant.{s.TenantId}.agent.{s.AgentId}.event.backup_job_failed",
                envelope.ToByteArray(), cancellationToken: ct);
        }
        catch (Exception ex)
        {
            s.Log?.Error($"[NATS-EVT] backup_job_failed publish failed: {ex.Message}");
        }
    }

    // ========================================================================
    //  file_list / verify_result publisher helpers
    //   - 본 publisher 가 ready 가 아니면 silent skip.
    // ========================================================================

    public static async Task PublishBackupFileListResultAsync(
        string? correlationId,
        string? sourceJobId,
        bool ok,
        string? errorCode,
        string? errorMessage,
        IEnumerable<BackupFileEntry>? entries,
        CancellationToken ct = default)
    {
        var s = Volatile.Read(ref _state);
        if (s is null) return;
        try
        {
            var evt = new BackupFileListResultEvent
            {
                CorrelationId = correlationId ?? "",
                SourceJobId = sourceJobId ?? "",
                Ok = ok,
                ErrorCode = errorCode ?? "",
                ErrorMessage = errorMessage ?? "",
            };
            // A null entries sequence yields an empty repeated field; the result is still
            // published with its ok flag and error fields.
            if (entries is not null)
            {
                // The sequence is enumerated here, inside the try, so an exception from a lazy
                // source is caught and logged. Protobuf repeated fields also reject null elements,
                // which likewise ends in the log instead of a send.
                foreach (var e in entries) evt.Entries.Add(e);
            }
            var envelope = WrapEnvelope(s, new AgentEvent { BackupFileListResult = evt });
            await s.Nc.PublishAsync($"tenant.{s.TenantId}.agent.{s.AgentId}.event.backup_file_list_result",
                envelope.ToByteArray(), cancellationToken: ct);
        }
        catch (Exception ex)
        {
            s.Log?.Error($"[NATS-EVT] backup_file_list_result publish failed: {ex.Message}");
        }
    }

    public static async Task PublishBackupVerifyResultAsync(
        string? verifyId,
        string? sourceJobId,
        bool ok,
        string? status,
        uint entriesChecked,
        uint entriesFailed,
        ulong blocksChecked,
        uint durationS,
        string? errorMessage,
        CancellationToken ct = default)
    {
        var s = Volatile.Read(ref _state);
        if (s is null) return;
        try
        {
            // ok, status and the counters are independent inputs; nothing here checks that
            // entriesFailed is at most entriesChecked or that status agrees with ok.
            var evt = new BackupVerifyResultEvent
            {
                VerifyId = verifyId ?? "",
                SourceJobId = sourceJobId ?? "",
                Ok = ok,
                Status = status ?? "",
                EntriesChecked = entriesChecked,
                EntriesFailed = entriesFailed,
                BlocksChecked = blocksChecked,
                DurationS = durationS,
                ErrorMessage = errorMessage ?? "",
            };
            var envelope = WrapEnvelope(s, new AgentEvent { BackupVerifyResult = evt });
            await s.Nc.PublishAsync($"tenant.{s.TenantId}.agent.{s.AgentId}.event.backup_verify_result",
                envelope.ToByteArray(), cancellationToken: ct);
        }
        catch (Exception ex)
        {
            s.Log?.Error($"[NATS-EVT] backup_verify_result publish failed: {ex.Message}");
        }
    }

    // ========================================================================
    //  Remote session lifecycle publisher
    // ========================================================================

    public static async Task PublishRemoteSessionEventAsync(
        string? sessionId,
        RemoteSessionEventType eventType,
        string? payloadJson,
        CancellationToken ct = default)
    {
        var s = Volatile.Read(ref _state);
        if (s is null) return;
        try
        {
            // payloadJson is sent as opaque text; eventType alone selects the lifecycle step.
            var evt = new RemoteSessionEvent
            {
                SessionId = sessionId ?? "",
                EventType = eventType,
                At = Timestamp.FromDateTime(DateTime.UtcNow),
                PayloadJson = payloadJson ?? "",
            };
            var envelope = WrapEnvelope(s, new AgentEvent { RemoteSession = evt });
            await s.Nc.PublishAsync($"tenant.{s.TenantId}.agent.{s.AgentId}.event.remote_session",
                envelope.ToByteArray(), cancellationToken: ct);
        }
        catch (Exception ex)
        {
            s.Log?.Error($"[NATS-EVT] remote_session publish failed: {ex.Message}");
        }
    }

    // ========================================================================
    //  terminal_output / terminal_exit publisher (TerminalManager sessions)
    // ========================================================================

    public static async Task PublishTerminalOutputAsync(string sessionId, string data, CancellationToken ct = default)
    {
        var s = Volatile.Read(ref _state);
        if (s is null) return;
        try
        {
            // Output data is sent as one string per call, so chunking and ordering are whatever
            // the caller's sequence of awaited calls gives.
            var envelope = WrapEnvelope(s, new AgentEvent { TerminalOutput = new TerminalOutputEvent { SessionId = sessionId ?? "", Data = data ?? "" } });
            await s.Nc.PublishAsync($"tenant.{s.TenantId}.agent.{s.AgentId}.event.terminal_output",
                envelope.ToByteArray(), cancellationToken: ct);
        }
        catch (Exception ex)
        {
            s.Log?.Error($"[NATS-EVT] terminal_output publish failed: {ex.Message}");
        }
    }

    public static async Task PublishTerminalExitAsync(string sessionId, int exitCode, CancellationToken ct = default)
    {
        var s = Volatile.Read(ref _state);
        if (s is null) return;
        try
        {
            // The exit code is sent as a signed int, so negative codes pass through unchanged.
            var envelope = WrapEnvelope(s, new AgentEvent { TerminalExit = new TerminalExitEvent { SessionId = sessionId ?? "", ExitCode = exitCode } });
            await s.Nc.PublishAsync($"tenant.{s.TenantId}.agent.{s.AgentId}.event.terminal_exit",
                envelope.ToByteArray(), cancellationToken: ct);
        }
        catch (Exception ex)
        {
            s.Log?.Error($"[NATS-EVT] terminal_exit publish failed: {ex.Message}");
        }
    }

    // ========================================================================
    //  Internal — connection-mutable singleton state
    // ========================================================================
    internal sealed record State(
        NatsConnection Nc,
        string TenantId,
        string AgentId,
        Logger? Log);

    /// <summary>
    /// Fills the envelope fields shared by every event type and returns the same instance it was
    /// given; the caller has already set the payload case.
    /// </summary>
    static AgentEvent WrapEnvelope(State s, AgentEvent partial)
    {
        // A fresh id on every call, so publishing the same data twice gives two distinct event
        // ids.
        partial.Id = Guid.NewGuid().ToString();
        // Envelope time is taken here, a moment after the inner event's own timestamp, so the two
        // can differ slightly.
        partial.At = Timestamp.FromDateTime(DateTime.UtcNow);
        // Fixed at 1 for every event this publisher sends.
        partial.SchemaVersion = 1;
        // Tenant and agent ids come from the same State snapshot used for the subject, so the
        // envelope and the subject always agree.
        partial.TenantId = s.TenantId;
        partial.AgentId = s.AgentId;
        // The "N" format gives 32 hex digits with no hyphens, while Id above uses the default
        // 36-character hyphenated form.
        partial.TraceId = Guid.NewGuid().ToString("N");
        return partial;
    }
}
