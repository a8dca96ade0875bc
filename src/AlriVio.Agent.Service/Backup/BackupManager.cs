// ── Backup engine pipe protocol (service side: this file; engine side: 008 Program) ──────────────
//
// Start: the manager creates the pipe server `AlriVioBackup` (Constants.BackupPipeName; creation
// retried BackupPipeCreationMaxRetries × BackupPipeCreationRetryDelayMs; PipeOptions.CurrentUserOnly),
// then starts `AlriVio.BackupEngine[.exe]` from the service's own folder with the arguments
// `--pipe AlriVioBackup`, writes one line holding a random auth token (64 hex characters) to the
// engine's stdin and closes stdin. The engine connects to the pipe and sends AUTH first.
//
// Framing: one JSON object per line (UTF-8, '\n'), the agent pipe's IpcMessage form:
//   {"type": "<TYPE>", "payload": {...}}        payload keys camelCase, read case-insensitively.
//
// Engine → manager
//   AUTH                {token}                                    first line, within BackupEngineAuthTimeoutMs
//   READY               {version, databases?: [DiscoveredDatabaseDto]}   within BackupEngineReadyTimeoutMs
//   HEARTBEAT           {}                                         every BackupEngineHeartbeatIntervalMs; silence
//                                                                  > BackupEngineHeartbeatTimeoutMs kills the engine
//   PHASE_CHANGE        {jobId | restoreJobId, phase}
//   CHECKPOINT          {jobId, phase}                             every BackupCheckpointIntervalSec during a backup
//   PROGRESS            backup:  {jobId, phase, bytesProcessed, totalBytes, filesProcessed, totalFiles,
//                                 speedMbps, etaSeconds, currentFile, percentComplete?}
//                       restore: {restoreJobId, phase, bytesRestored, filesRestored, filesTotal, etaSeconds}
//                                                                  (every BackupProgressReportIntervalMs)
//   JOB_COMPLETE        backup:  {jobId, success, totalBytes, totalFiles, durationSeconds, snapshotId?, message?}
//                       restore: {restoreJobId, success, bytesRestored, filesRestored, filesFailed,
//                                 failedFiles, durationSeconds}    (as RestoreJob sends it)
//   VERIFY_RESULT       {restoreJobId, manifestJobId, success, filesChecked, filesFailed, blocksVerified,
//                        durationSeconds, failedFiles}
//   JOB_CANCELLED       {jobId | restoreJobId, ...}
//   ERROR               {jobId | restoreJobId, error, message, ...}   a job's fatal error
//   ANOMALY             {jobId, anomalyType, detail}
//   TEST_STORAGE_RESULT {requestId, success, latencyMs, availableBytes, error?}
//   FILE_LIST           {requestId, jobId, files: [{path, isDirectory, size, modified}], error?}
//
// Manager → engine
//   BACKUP_JOB   the backup command object as the control plane sent it (plan config merged with
//                jobId, planId, triggerType; storageType, storageConfig (JSON text), encryptionKey,
//                manifestEncryptionKey taken from the plan when the command lacks them)
//   RESTORE_JOB  a RestoreJobDefinition (008 Models/RestoreJobDefinition.cs; read the payload as
//                RestoreJobMessage.Job, whose Type is the line's type); VerifyOnly=true for a verify
//   CANCEL_JOB   {jobId, reason}            answered by JOB_CANCELLED
//   PAUSE        {jobId, minutes}           minutes 0 = until RESUME
//   RESUME       {jobId}
//   TEST_STORAGE {requestId, testId, storageType, storageConfig, ...}   answered by TEST_STORAGE_RESULT
//   LIST_FILES   {requestId, jobId, storageType, storageConfig, encryptionKey, manifestEncryptionKey}
//                answered by FILE_LIST (the files of that backup's manifest)
//   HEARTBEAT    {}                         every BackupEngineHeartbeatIntervalMs
//   SHUTDOWN     {}                         stop at a checkpoint and exit within BackupEngineGracefulShutdownMs
//
// One job runs at a time; up to BackupEngineMaxQueueDepth more wait, each at most
// BackupEngineQueueWaitMs, for their turn (TEST_STORAGE and LIST_FILES are answered beside a running
// job and time out after the same wait). When the engine dies during a job it is started again and
// the same job is sent again (the engine resumes from its checkpoint when younger than
// BackupCheckpointMaxAgeHours), at most BackupEngineMaxRespawns times.
// ───────────────────────────────────────────────────────────────────────────────────────────────
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using AlriVio.Agent.Common;
using AlriVio.Agent.Common.Ipc;
using AlriVio.Agent.Common.Managers;

namespace AlriVio.Agent.Service;

/// <summary>
/// Runs the backup engine process and its jobs: backup, restore and verify commands from the
/// control plane (WS or NATS), the tray's backup panel, and the backup config sync. Job results go
/// to the tray (BACKUP_* messages) and to the control plane (NATS backup events, and the legacy WS
/// when it is connected).
/// </summary>
public sealed class BackupManager : IDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly string[] StorageKeys = { "storageType", "storageConfig", "encryptionKey", "manifestEncryptionKey" };
    private const int MaxHistory = 50;

    private readonly Logger _log = Logger.Instance;
    private readonly BackupScheduler _scheduler = new();
    /// <summary>
    /// One job at a time runs on the engine.
    /// </summary>
    private readonly SemaphoreSlim _jobSlot = new(1, 1);
    /// <summary>
    /// Serializes engine starts between the job loop and requests.
    /// </summary>
    private readonly SemaphoreSlim _engineLock = new(1, 1);
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private readonly object _stateLock = new();
    private readonly ConcurrentDictionary<string, RunningJob> _queued = new();
    private readonly ConcurrentDictionary<string, TaskCompletionSource<JsonElement>> _requests = new();
    private readonly CancellationTokenSource _cts = new();
    private BackupState _state = new();
    private List<ScheduledPlan> _plans = new();
    private CommandWebSocketManager? _ws;
    private PipeServer? _pipe;
    private BackupConfigPoller? _poller;
    private Process? _engine;
    private NamedPipeServerStream? _engineStream;
    private StreamWriter? _engineWriter;
    private TaskCompletionSource? _ready;
    private Timer? _heartbeatTimer;
    private Timer? _resumeTimer;
    private DateTime _lastEngineMessage;
    /// <summary>
    /// Read from the pipe thread, timers and job tasks without the state lock.
    /// </summary>
    private volatile RunningJob? _active;
    private int _respawns;
    private bool _initialized, _paused, _stopping;

    /// <summary>The last backup config received (sync, push or cache), replayed to the tray as BACKUP_SCHEDULE.</summary>
    public JsonElement? LastSchedulePayload { get; private set; }
    /// <summary>
    /// Status is "running" or "paused" only while a job is active, and otherwise the last backup's
    /// outcome.
    /// </summary>
    public string CurrentStatus => _active is null ? _state.LastStatus : _paused ? "paused" : "running";
    public string? LastCompletedAt => _state.LastCompletedAt;
    public string? ActiveJobId => _active?.JobId;
    public string? NextRunAt => _scheduler.NextRunAt;
    public string? EngineVersion { get; private set; }
    public List<DiscoveredDatabaseDto>? DiscoveredDatabases { get; private set; }

    public bool IsRunning
    {
        // HasExited throws for a process already disposed, which counts as not running.
        get { try { return _engine is { HasExited: false }; } catch { return false; } }
    }

    private static string EnginePath => Path.Combine(AppContext.BaseDirectory,
        OperatingSystem.IsWindows() ? "AlriVio.BackupEngine.exe" : "AlriVio.BackupEngine");

    public void SetWebSocket(CommandWebSocketManager? ws) => _ws = ws;
    public void SetAgentPipe(PipeServer pipe) => _pipe = pipe;

    /// <summary>
    /// Loads the job state and the cached config and starts the schedule. A job the state still
    /// calls active was cut off by a service stop, so it is recorded as failed.
    /// </summary>
    public Task InitAsync()
    {
        if (_initialized) return Task.CompletedTask;
        _initialized = true;
        try { Directory.CreateDirectory(Constants.BackupStateDir); }
        catch (Exception ex) { _log.Error($"[Backup] Cannot create {Constants.BackupStateDir}: {ex.Message}"); }
        _state = BackupState.Load(Constants.BackupStatePath);
        // A job still marked active at start was cut off by a stop. Its original start time keeps
        // the recorded duration right.
        if (_state.ActiveJob is { } left)
        {
            _state.ActiveJob = null;
            var job = new RunningJob(left.JobId, left.JobType, left.PlanId, left.MaxDurationMinutes)
            {
                StartedAt = DateTime.TryParse(left.StartedAt, null, System.Globalization.DateTimeStyles.RoundtripKind, out var t) ? t : DateTime.UtcNow,
            };
            Finish(job, "failed", null, "INTERRUPTED", "the service stopped during the job");
        }
        if (BackupConfigPoller.LoadCachedConfig() is { } cached) ApplyConfig(cached, persist: false);
        _scheduler.Start();
        return Task.CompletedTask;
    }

    /// <summary>Polls the backup config every 5 minutes (NATS request, else the legacy WS).</summary>
    public void StartConfigSync(string agentId)
    {
        if (_poller is not null) return;
        _poller = new BackupConfigPoller(_ws!, agentId, cfg => ApplyConfig(cfg, persist: false));
        _poller.Start();
    }

    // ── Control-plane commands. root is the WS message {type, timestamp, payload} or the NATS
    //    callbacks' {"command": {...}}. ──

    public Task HandleStartAsync(JsonElement root, CancellationToken ct)
    {
        var cmd = CommandOf(root);
        var obj = ToObject(cmd);
        // A generated id is written back, so the engine, the tray and events all use the same one.
        var jobId = Str(cmd, "jobId") ?? Guid.NewGuid().ToString();
        obj["jobId"] = jobId;
        AddPlanStorage(obj, Str(cmd, "planId"));
        Enqueue(new RunningJob(jobId, "backup", Str(cmd, "planId") ?? "", MaxMinutes(cmd)), "BACKUP_JOB", obj);
        return Task.CompletedTask;
    }

    public Task HandleCancelAsync(JsonElement root, CancellationToken ct)
    {
        var cmd = CommandOf(root);
        return CancelAsync(Str(cmd, "jobId"), Str(cmd, "reason") ?? "server_cancel");
    }

    public Task HandleRestoreAsync(JsonElement root, CancellationToken ct) => RestoreAsync(CommandOf(root), verify: false);

    public Task HandleVerifyAsync(JsonElement root, CancellationToken ct) => RestoreAsync(CommandOf(root), verify: true);

    public Task HandleConfigPushAsync(JsonElement root, CancellationToken ct)
    {
        ApplyConfig(CommandOf(root), persist: true);
        return Task.CompletedTask;
    }

    /// <summary>Asks the engine to test a storage target; throws when the test fails.</summary>
    public async Task HandleTestStorageAsync(JsonElement root, CancellationToken ct)
    {
        var cmd = CommandOf(root);
        var obj = ToObject(cmd);
        AddPlanStorage(obj, Str(cmd, "planId"));
        var answer = await RequestAsync("TEST_STORAGE", obj);
        if (_ws?.IsConnected == true) await _ws.SendAsync("backup_test_storage_result", answer, ct);
        _log.Agent($"[Backup] Storage test {Str(cmd, "testId")}: success={Bool(answer, "success")} latency={Num(answer, "latencyMs")}ms");
        if (!Bool(answer, "success"))
            throw new InvalidOperationException(Str(answer, "error") ?? "storage test failed");
    }

    // ── Tray backup panel ──

    public async Task HandleTrayMessageAsync(string type, JsonElement? payload = null)
    {
        try
        {
            switch (type)
            {
                case IpcTypes.BackupPauseReq:
                    if (_active is not { } paused) return;
                    // 0 minutes pauses until a RESUME.
                    var minutes = payload is { } p ? (int)Num(p, "minutes") : 0;
                    // The job counts as paused only after the engine got PAUSE.
                    if (!await TrySendAsync("PAUSE", new { jobId = paused.JobId, minutes })) return;
                    _paused = true;
                    Tray(IpcTypes.BackupPaused, new { jobId = paused.JobId, minutes });
                    _resumeTimer?.Dispose();
                    // A timed pause resumes itself through the same resume path the tray uses.
                    if (minutes > 0)
                        _resumeTimer = new Timer(_ => _ = HandleTrayMessageAsync(IpcTypes.BackupResumeReq), null, TimeSpan.FromMinutes(minutes), Timeout.InfiniteTimeSpan);
                    break;
                case IpcTypes.BackupResumeReq:
                    // The timer is dropped even when nothing is paused, so a stale timer cannot
                    // resume a later pause.
                    _resumeTimer?.Dispose();
                    if (_active is not { } resumed || !_paused) return;
                    if (!await TrySendAsync("RESUME", new { jobId = resumed.JobId })) return;
                    _paused = false;
                    Tray(IpcTypes.BackupResumed, new { jobId = resumed.JobId });
                    break;
                case IpcTypes.BackupCancelReq:
                    await CancelAsync(_active?.JobId, "user_cancel");
                    break;
                case IpcTypes.BackupRunNowReq:
                    RunNow();
                    break;
                case IpcTypes.BackupSnapshotsListReq:
                    Tray(IpcTypes.BackupSnapshotsListResp, Snapshots());
                    break;
                case IpcTypes.BackupBrowseReq:
                    // The newest successful backup in the local history.
                    var latest = Snapshots().Snapshots.FirstOrDefault();
                    var browse = new BackupBrowseResponse { JobId = latest?.JobId ?? "" };
                    if (latest is not null) browse.Entries = (await ListFilesAsync(latest.JobId)).Files;
                    Tray(IpcTypes.BackupBrowseResp, browse);
                    break;
            }
        }
        catch (Exception ex) { _log.Error($"[Backup] Tray {type} failed: {ex.Message}"); }
    }

    /// <summary>A restore the user picked in the tray; answered with BACKUP_RESTORE_RESP.</summary>
    public Task HandleTrayUserRestoreAsync(BackupRestoreRequest req)
    {
        BackupRestoreResponse resp;
        try
        {
            if (_active is not null)
                resp = new BackupRestoreResponse { Status = "already_running", Message = $"job {_active?.JobId} is running" };
            else if (string.IsNullOrEmpty(req.SourceJobId))
                resp = new BackupRestoreResponse { Status = "no_source_job" };
            else
            {
                // No target path means restore in place. flatRestore applies only to a restore
                // into another folder without kept structure.
                var inPlace = string.IsNullOrEmpty(req.TargetPath);
                var obj = new JsonObject
                {
                    ["restoreJobId"] = Guid.NewGuid().ToString(),
                    ["manifestJobId"] = req.SourceJobId,
                    ["restorePath"] = req.TargetPath ?? "",
                    ["restoreInPlace"] = inPlace,
                    ["flatRestore"] = !inPlace && !req.KeepStructure,
                };
                if (req.Paths.Count > 0) obj["selectedPaths"] = new JsonArray(req.Paths.Select(x => (JsonNode?)x).ToArray());
                var def = StartRestore(obj, verify: false);
                resp = new BackupRestoreResponse { Status = "started", RestoreJobId = def.RestoreJobId, TargetPath = req.TargetPath };
            }
        }
        catch (Exception ex) { resp = new BackupRestoreResponse { Status = "failed", Message = ex.Message }; }
        Tray(IpcTypes.BackupRestoreResp, resp);
        return Task.CompletedTask;
    }

    /// <summary>Answers BACKUP_SNAPSHOT_MANIFEST_REQ with the files of that backup.</summary>
    public async Task SendSnapshotManifestResponse(string jobId)
    {
        var resp = new BackupSnapshotManifestResponse { JobId = jobId };
        try { (resp.Files, resp.Error) = await ListFilesAsync(jobId); }
        catch (Exception ex) { resp.Error = ex.Message; }
        Tray(IpcTypes.BackupSnapshotManifestResp, resp);
    }

    // ── Shutdown ──

    /// <summary>Asks the engine to stop and waits for it to exit, at most <paramref name="timeout"/>.</summary>
    public async Task GracefulStopAsync(TimeSpan timeout)
    {
        var proc = _engine;
        if (proc is null) return;
        _stopping = true;
        await TrySendAsync("SHUTDOWN", new { });
        // The timeout bounds only the wait. After it the engine may still be running.
        try { await proc.WaitForExitAsync(new CancellationTokenSource(timeout).Token); }
        catch (OperationCanceledException) { _log.Agent($"[Backup] Engine still running after {timeout.TotalSeconds:0}s"); }
        catch (Exception ex) { _log.Debug($"[Backup] Engine wait failed: {ex.Message}"); }
    }

    public void ForceKill()
    {
        _stopping = true;
        StopEngine();
    }

    public void Dispose()
    {
        _stopping = true;
        try { _cts.Cancel(); } catch { }
        _heartbeatTimer?.Dispose();
        _resumeTimer?.Dispose();
        _poller?.Dispose();
        _scheduler.Dispose();
        StopEngine();
    }

    // ── Jobs ──

    private Task RestoreAsync(JsonElement cmd, bool verify)
    {
        var obj = ToObject(cmd);
        if (Str(cmd, "restorePath") is null && Str(cmd, "targetPath") is { } target) obj["restorePath"] = target;
        if (Str(cmd, "restoreJobId") is null)
            obj["restoreJobId"] = (verify ? Str(cmd, "verifyId") : Str(cmd, "restoreId")) ?? Str(cmd, "jobId") ?? Guid.NewGuid().ToString();
        // For a verify, jobId names the backup to check when sourceJobId is absent.
        if (Str(cmd, "manifestJobId") is null && (Str(cmd, "sourceJobId") ?? (verify ? Str(cmd, "jobId") : null)) is { } source)
            obj["manifestJobId"] = source;
        StartRestore(obj, verify, Str(cmd, "planId"), MaxMinutes(cmd));
        return Task.CompletedTask;
    }

    private RestoreJobDefinition StartRestore(JsonObject obj, bool verify, string? planId = null, int maxMinutes = 480)
    {
        AddPlanStorage(obj, planId);
        var def = obj.Deserialize<RestoreJobDefinition>(Json) ?? new RestoreJobDefinition();
        if (string.IsNullOrEmpty(def.ManifestJobId))
            throw new ArgumentException("the restore names no source backup (manifestJobId / sourceJobId)");
        // A payload may already set VerifyOnly, which makes even a restore command run as a
        // verify.
        if (verify) def.VerifyOnly = true;
        Enqueue(new RunningJob(def.RestoreJobId, def.VerifyOnly ? "verify" : "restore", def.ManifestJobId, maxMinutes), "RESTORE_JOB", def);
        return def;
    }

    private void RunNow()
    {
        // Only enabled plans with a full payload qualify. The lowest Priority value runs first.
        var plan = _plans.Where(p => p.Enabled && p.FullPlanPayload.ValueKind == JsonValueKind.Object)
                         .OrderBy(p => p.Priority).FirstOrDefault();
        var decision = _active is not null ? new BackupRunNowDecision(BackupRunNowStatus.AlreadyRunning, null)
            : plan is null ? new BackupRunNowDecision(BackupRunNowStatus.NoPlan, null)
            : new BackupRunNowDecision(BackupRunNowStatus.Started, plan);
        string? jobId = null;
        if (decision.Plan is { } p)
        {
            var obj = ToObject(p.FullPlanPayload);
            jobId = Guid.NewGuid().ToString();
            obj["jobId"] = jobId;
            obj["planId"] = p.PlanId;
            obj["triggerType"] = "manual";
            AddPlanStorage(obj, p.PlanId);
            Enqueue(new RunningJob(jobId, "backup", p.PlanId, MaxMinutes(p.FullPlanPayload)), "BACKUP_JOB", obj);
        }
        var status = decision.Status switch
        {
            BackupRunNowStatus.Started => "started",
            BackupRunNowStatus.AlreadyRunning => "already_running",
            _ => "no_plan",
        };
        Tray(IpcTypes.BackupRunNowResp, new { status, jobId = jobId ?? _active?.JobId, planName = decision.Plan?.Name });
    }

    private void Enqueue(RunningJob job, string type, object payload)
    {
        // A repeated command for a queued or running job is ignored, not run twice.
        if (_active?.JobId == job.JobId || _queued.ContainsKey(job.JobId))
        {
            _log.Agent($"[Backup] Job {job.JobId} is already queued or running — ignoring the repeat");
            return;
        }
        // Only waiting jobs count. The running job takes no queue place.
        if (_queued.Count >= Constants.BackupEngineMaxQueueDepth)
            throw new InvalidOperationException($"backup queue full ({Constants.BackupEngineMaxQueueDepth} jobs waiting)");
        _queued[job.JobId] = job;
        _log.Agent($"[Backup] Queued {job.Kind} job {job.JobId}");
        _ = Task.Run(() => RunJobAsync(job, type, payload));
    }

    private async Task RunJobAsync(RunningJob job, string type, object payload)
    {
        bool slot;
        // A bounded wait. Service shutdown ends it too, and both cases fail the job as
        // QUEUE_TIMEOUT.
        try { slot = await _jobSlot.WaitAsync(Constants.BackupEngineQueueWaitMs, _cts.Token); }
        catch (OperationCanceledException) { slot = false; }
        // Removed from the queue whether or not the slot was won. From here on, CancelAsync finds
        // the job only through _active.
        _queued.TryRemove(job.JobId, out _);
        if (!slot)
        {
            Finish(job, "failed", null, "QUEUE_TIMEOUT", $"waited {Constants.BackupEngineQueueWaitMs / 1000}s for the running job");
            return;
        }
        try
        {
            // The job was already finished by CancelAsync while it waited. Returning inside the
            // try still lets the finally release the slot.
            if (job.Done.Task.IsCompleted) return; // cancelled while queued
            job.StartedAt = DateTime.UtcNow;
            _active = job;
            _paused = false;
            lock (_stateLock)
            {
                _state.ActiveJob = new ActiveJobState
                {
                    JobId = job.JobId, PlanId = job.PlanId, StartedAt = job.StartedAt.ToString("O"),
                    Phase = "starting", JobType = job.Kind, MaxDurationMinutes = job.MaxMinutes,
                };
                _state.Save(Constants.BackupStatePath);
            }
            Tray(IpcTypes.BackupStarted, new { jobId = job.JobId, jobType = job.Kind });
            // The limit is created once, before the loop, so engine restarts do not reset it. With
            // 480 minutes, all attempts together get 480 minutes.
            var limit = Task.Delay(TimeSpan.FromMinutes(job.MaxMinutes), _cts.Token);
            while (true)
            {
                await EnsureEngineAsync();
                // Each attempt gets a fresh EngineLost, because OnEngineExited completed the
                // previous one. Running continuations asynchronously keeps this loop from resuming
                // inside the Exited handler.
                var lost = job.EngineLost = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                await SendAsync(type, payload);
                var first = await Task.WhenAny(job.Done.Task, lost.Task, limit);
                if (first == job.Done.Task || _cts.IsCancellationRequested) break;
                if (first == limit)
                {
                    // A later JOB_CANCELLED from the engine is dropped, because Finish has already
                    // cleared _active.
                    await TrySendAsync("CANCEL_JOB", new { jobId = job.JobId, reason = "max_duration" });
                    Finish(job, "failed", null, "MAX_DURATION_EXCEEDED", $"the job ran longer than {job.MaxMinutes} minutes");
                    break;
                }
                lock (_stateLock)
                {
                    if (_state.ActiveJob is { } a) { a.RetryCount++; _state.Save(Constants.BackupStatePath); }
                }
                _log.Agent($"[Backup] Engine lost during job {job.JobId} — restarting it and sending the job again");
            }
        }
        catch (Exception ex) { Finish(job, "failed", null, "ENGINE_UNAVAILABLE", ex.Message); }
        finally { _jobSlot.Release(); }
    }

    private async Task CancelAsync(string? jobId, string reason)
    {
        // A queued job is finished here, and RunJobAsync returns on seeing it done once it gets
        // the slot.
        if (jobId is not null && _queued.TryRemove(jobId, out var queued))
        {
            Finish(queued, "cancelled", null, "CANCELLED", reason);
            return;
        }
        // A null jobId cancels whatever is running.
        if (_active is not { } job || (jobId is not null && jobId != job.JobId))
        {
            _log.Agent($"[Backup] Cancel for {jobId ?? "(none)"}: no such running job");
            return;
        }
        // When CANCEL_JOB is delivered, the job ends on the engine's JOB_CANCELLED. Only an
        // undeliverable cancel ends it here.
        if (!await TrySendAsync("CANCEL_JOB", new { jobId = job.JobId, reason }))
            Finish(job, "cancelled", null, "CANCELLED", reason);
    }

    /// <summary>
    /// Records a job's end once: state and history, the tray, and the control plane's backup events.
    /// outcome is success, failed or cancelled.
    /// </summary>
    private void Finish(RunningJob job, string outcome, JsonElement? payload, string? code = null, string? message = null)
    {
        // Only the first end of a job counts. The engine's result, the max-duration timer, a
        // cancel and a failed start can all reach here for the same job, and every later call
        // returns before touching state, the tray or NATS.
        if (!job.Done.TrySetResult(outcome)) return;
        var p = payload ?? default;
        var ok = outcome == "success";
        var now = DateTime.UtcNow;
        // The names are tried in order, so backup totals win over restore counters when both are
        // present.
        var bytes = Num(p, "totalBytes", "bytesProcessed", "bytesRestored");
        var files = (int)Num(p, "totalFiles", "filesProcessed", "filesRestored", "filesChecked");
        var seconds = (int)Num(p, "durationSeconds");
        // With no durationSeconds from the engine, the time since StartedAt is used.
        if (seconds <= 0) seconds = (int)(now - job.StartedAt).TotalSeconds;
        message ??= Str(p, "message");
        lock (_stateLock)
        {
            // Only the running job clears _active. A job cancelled while queued leaves the running
            // one untouched.
            if (_active == job) { _active = null; _paused = false; _state.ActiveJob = null; }
            _state.LastCompletedJobs.Insert(0, new CompletedJobState
            {
                JobId = job.JobId, Success = ok, CompletedAt = now.ToString("O"),
                BytesWritten = bytes, FilesCount = files, JobType = job.Kind,
            });
            // Keeps the 50 newest entries, since new ones are inserted at the front.
            if (_state.LastCompletedJobs.Count > MaxHistory)
                _state.LastCompletedJobs.RemoveRange(MaxHistory, _state.LastCompletedJobs.Count - MaxHistory);
            // Restores and verifies leave LastStatus and LastCompletedAt alone, so CurrentStatus
            // reflects backups only.
            if (job.Kind == "backup")
            {
                _state.LastStatus = outcome;
                _state.LastCompletedAt = now.ToString("O");
            }
            _state.Save(Constants.BackupStatePath);
        }
        if (ok) _respawns = 0;
        _log.Agent($"[Backup] {job.Kind} job {job.JobId} {outcome}{(ok ? "" : $" ({code}: {message})")}");
        Tray(ok ? IpcTypes.BackupCompleted : IpcTypes.BackupFailed, new BackupCompletedPayload
        {
            JobId = job.JobId, Success = ok, Bytes = bytes, Files = files, DurationSeconds = seconds,
        });
        // For a restore job, PlanId holds the manifest job id (see StartRestore), which serves as
        // the fallback here.
        if (job.Kind == "verify")
            _ = NatsEventPublisher.PublishBackupVerifyResultAsync(job.JobId, Str(p, "manifestJobId") ?? job.PlanId, ok,
                ok ? "passed" : outcome, (uint)Num(p, "filesChecked"), (uint)Num(p, "filesFailed"),
                (ulong)Num(p, "blocksVerified"), (uint)seconds, ok ? null : message ?? code);
        else if (ok)
            _ = NatsEventPublisher.PublishBackupCompleteAsync(job.JobId, (ulong)bytes, (uint)files, Str(p, "snapshotId") ?? job.JobId, (uint)seconds);
        else
            _ = NatsEventPublisher.PublishBackupFailedAsync(job.JobId, code, message,
                retryable: code is "ENGINE_EXITED" or "ENGINE_UNAVAILABLE" or "QUEUE_TIMEOUT" or "INTERRUPTED");
    }

    // ── Engine process and pipe ──

    private async Task EnsureEngineAsync()
    {
        await _engineLock.WaitAsync(_cts.Token);
        try
        {
            // A live, connected engine is reused as it is.
            if (IsRunning && _engineWriter is not null && _engineStream?.IsConnected == true) return;
            if (_respawns > Constants.BackupEngineMaxRespawns)
                throw new InvalidOperationException($"the backup engine died {_respawns} times; it is not started again until the service restarts");
            StopEngine();
            // StopEngine's callers set _stopping. Clearing it here lets OnEngineExited and the
            // read loop treat the new process's death as a crash.
            _stopping = false;
            var exe = EnginePath;
            if (!File.Exists(exe)) throw new FileNotFoundException($"backup engine not found: {exe}");
            var stream = await CreatePipeAsync();
            _engineStream = stream;
            // 32 random bytes become 64 hex characters.
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            var psi = new ProcessStartInfo(exe) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true };
            psi.ArgumentList.Add("--pipe");
            psi.ArgumentList.Add(Constants.BackupPipeName);
            var proc = Process.Start(psi) ?? throw new InvalidOperationException("the backup engine did not start");
            proc.EnableRaisingEvents = true;
            // The handler gets this exact process, so exits of replaced processes fail the
            // reference check in OnEngineExited.
            proc.Exited += (_, _) => OnEngineExited(proc);
            _engine = proc;
            // The token travels only over stdin, never in the argument list. Closing stdin ends
            // that input.
            await proc.StandardInput.WriteLineAsync(token);
            proc.StandardInput.Close();

            using var auth = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
            auth.CancelAfter(Constants.BackupEngineAuthTimeoutMs);
            // One timeout covers both the connection and the AUTH line.
            await stream.WaitForConnectionAsync(auth.Token);
            var reader = new StreamReader(stream, new UTF8Encoding(false), false, 4096, leaveOpen: true);
            var hello = IpcMessage.Deserialize(await reader.ReadLineAsync(auth.Token) ?? "");
            var sent = hello?.Type == "AUTH" && hello.Payload is { } hp ? Str(hp, "token") : null;
            // FixedTimeEquals also returns false when the lengths differ, so a shorter or longer
            // token fails.
            if (sent is null || !CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(sent), Encoding.ASCII.GetBytes(token)))
                throw new UnauthorizedAccessException("the backup pipe peer failed the auth handshake");

            // The writer exists only after AUTH succeeds. SendAsync throws while it is null, so
            // nothing is written to an unauthenticated peer. AutoFlush sends each line at once,
            // and "\n" matches the framing.
            _engineWriter = new StreamWriter(stream, new UTF8Encoding(false), 4096, leaveOpen: true) { AutoFlush = true, NewLine = "\n" };
            // _ready is created before the read loop starts, so an early READY cannot be missed.
            _ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // Without this, the heartbeat check would measure silence from the previous engine's
            // last message and could kill the new one at once.
            _lastEngineMessage = DateTime.UtcNow;
            _ = ReadLoopAsync(proc, reader);
            // A missing READY throws TimeoutException, and the catch below stops the engine.
            await _ready.Task.WaitAsync(TimeSpan.FromMilliseconds(Constants.BackupEngineReadyTimeoutMs), _cts.Token);
            // Created once and kept across restarts. A tick with no engine or writer does nothing.
            _heartbeatTimer ??= new Timer(_ => OnHeartbeatTick(), null,
                Constants.BackupEngineHeartbeatIntervalMs, Constants.BackupEngineHeartbeatIntervalMs);
            _log.Agent($"[Backup] Engine v{EngineVersion} ready (pid {proc.Id})");
        }
        catch
        {
            StopEngine();
            throw;
        }
        finally { _engineLock.Release(); }
    }

    private async Task<NamedPipeServerStream> CreatePipeAsync()
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                // At most one instance: while an old instance is still open, creation throws
                // IOException and is retried. CurrentUserOnly admits only clients running as the
                // same user.
                return new NamedPipeServerStream(Constants.BackupPipeName, PipeDirection.InOut, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            }
            catch (IOException) when (attempt < Constants.BackupPipeCreationMaxRetries)
            {
                await Task.Delay(Constants.BackupPipeCreationRetryDelayMs, _cts.Token);
            }
        }
    }

    private async Task ReadLoopAsync(Process proc, StreamReader reader)
    {
        try
        {
            string? line;
            while ((line = await reader.ReadLineAsync(_cts.Token)) is not null)
            {
                // Lines that do not parse are skipped without ending the loop.
                if (IpcMessage.Deserialize(line) is not { } msg) continue;
                // One failing message is logged and the loop goes on.
                try { OnEngineMessage(msg); }
                catch (Exception ex) { _log.Error($"[Backup] Engine message {msg.Type} failed: {ex.Message}"); }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { _log.Debug($"[Backup] Engine pipe read ended: {ex.Message}"); }
        // The engine closed its end: whatever it is still doing can no longer be reported.
        if (ReferenceEquals(proc, _engine) && !_stopping)
            try { proc.Kill(entireProcessTree: true); } catch { }
    }

    private void OnEngineMessage(IpcMessage msg)
    {
        _lastEngineMessage = DateTime.UtcNow;
        // A missing payload becomes an undefined element, for which Str, Bool and Num return null,
        // false and 0.
        var p = msg.Payload ?? default;
        switch (msg.Type)
        {
            case "READY":
                EngineVersion = Str(p, "version");
                DiscoveredDatabases = msg.GetPayload<ReadyPayload>()?.Databases;
                _ready?.TrySetResult();
                return;
            case "HEARTBEAT":
                return;
            case "TEST_STORAGE_RESULT":
            case "FILE_LIST":
                // TryRemove makes a second answer with the same id a no-op. Clone gives a copy
                // independent of the parsed line.
                if (Str(p, "requestId") is { } rid && _requests.TryRemove(rid, out var request)) request.TrySetResult(p.Clone());
                return;
            case "ANOMALY":
                _ = NatsEventPublisher.PublishBackupAnomalyAsync(Str(p, "jobId"), Str(p, "anomalyType"),
                    p.TryGetProperty("detail", out var detail) ? detail.GetRawText() : null);
                Forward(msg.Type, p);
                return;
        }
        var job = _active;
        var id = Str(p, "jobId") ?? Str(p, "restoreJobId");
        // A message without an id applies to the running job. One naming another id is dropped.
        if (job is null || (id is not null && id != job.JobId))
        {
            _log.Debug($"[Backup] Engine {msg.Type} for {id ?? "(no job)"} — not the running job");
            return;
        }
        switch (msg.Type)
        {
            case "PHASE_CHANGE":
            case "CHECKPOINT":
                lock (_stateLock)
                {
                    if (_state.ActiveJob is { } a) { a.Phase = Str(p, "phase") ?? a.Phase; _state.Save(Constants.BackupStatePath); }
                }
                break;
            case "PROGRESS":
                Progress(job, p);
                break;
            case "JOB_COMPLETE":
                // success=false fails the job with JOB_FAILED and the engine's message.
                Finish(job, Bool(p, "success") ? "success" : "failed", p, "JOB_FAILED");
                break;
            case "VERIFY_RESULT":
                Finish(job, Bool(p, "success") ? "success" : "failed", p, "VERIFY_FAILED");
                break;
            case "JOB_CANCELLED":
                Finish(job, "cancelled", p, "CANCELLED", "cancelled");
                break;
            case "ERROR":
                Finish(job, "failed", p, Str(p, "error") ?? "ENGINE_ERROR");
                break;
        }
        Forward(msg.Type, p);
    }

    private void Progress(RunningJob job, JsonElement p)
    {
        var progress = new BackupProgressPayload
        {
            JobId = job.JobId,
            BytesProcessed = Num(p, "bytesProcessed", "bytesRestored"),
            TotalBytes = Num(p, "totalBytes"),
            FilesProcessed = (int)Num(p, "filesProcessed", "filesRestored"),
            TotalFiles = (int)Num(p, "totalFiles", "filesTotal"),
            SpeedMbps = p.ValueKind == JsonValueKind.Object && p.TryGetProperty("speedMbps", out var s) && s.ValueKind == JsonValueKind.Number ? s.GetDouble() : 0,
            EtaSeconds = (int)Num(p, "etaSeconds"),
            CurrentFile = Str(p, "currentFile"),
        };
        progress.PercentComplete = (int)Num(p, "percentComplete");
        // With no percentComplete, bytes decide, then files: 250 of 1,000 bytes gives 25.
        // Multiplying before dividing keeps integer precision.
        if (progress.PercentComplete == 0)
            progress.PercentComplete = progress.TotalBytes > 0 ? (int)(progress.BytesProcessed * 100 / progress.TotalBytes)
                : progress.TotalFiles > 0 ? progress.FilesProcessed * 100 / progress.TotalFiles : 0;
        Tray(IpcTypes.BackupProgress, progress);
        _ = NatsEventPublisher.PublishBackupProgressAsync(job.JobId, (ulong)progress.BytesProcessed, (ulong)progress.TotalBytes,
            (uint)progress.FilesProcessed, (uint)progress.TotalFiles, (uint)(progress.SpeedMbps * 125_000), progress.CurrentFile);
    }

    private void OnEngineExited(Process proc)
    {
        if (!ReferenceEquals(proc, _engine) || _stopping) return;
        var code = -1;
        try { code = proc.ExitCode; } catch { }
        _log.Error($"[Backup] Engine exited unexpectedly (exit code {code})");
        // Counts toward BackupEngineMaxRespawns. A successful job resets it.
        _respawns++;
        _engine = null;
        CloseEngineStreams();
        try { proc.Dispose(); } catch { }
        // Wakes RunJobAsync, which restarts the engine and sends the same job again.
        _active?.EngineLost?.TrySetResult();
    }

    private void OnHeartbeatTick()
    {
        var proc = _engine;
        if (proc is null || _engineWriter is null) return;
        // Silence is measured from any engine message, not only HEARTBEAT.
        if ((DateTime.UtcNow - _lastEngineMessage).TotalMilliseconds > Constants.BackupEngineHeartbeatTimeoutMs)
        {
            _log.Error($"[Backup] Engine silent for {Constants.BackupEngineHeartbeatTimeoutMs / 1000}s — killing it");
            try { proc.Kill(entireProcessTree: true); } catch { }
            return;
        }
        _ = TrySendAsync("HEARTBEAT", new { });
    }

    private void StopEngine()
    {
        var proc = _engine;
        // Cleared before the kill so OnEngineExited's reference check sees a deliberate stop, not
        // a crash.
        _engine = null; // its Exited event is no longer a crash
        CloseEngineStreams();
        if (proc is null) return;
        try { if (!proc.HasExited) proc.Kill(entireProcessTree: true); } catch { }
        try { proc.Dispose(); } catch { }
    }

    private void CloseEngineStreams()
    {
        _engineWriter = null;
        var stream = _engineStream;
        _engineStream = null;
        try { stream?.Dispose(); } catch { }
        // Pending TEST_STORAGE or LIST_FILES callers fail at once instead of waiting the full
        // BackupEngineQueueWaitMs.
        foreach (var pending in _requests.Values) pending.TrySetException(new IOException("the backup engine disconnected"));
    }

    private async Task SendAsync(string type, object payload)
    {
        var line = IpcMessage.Create(type, payload).Serialize();
        // The job loop, the heartbeat timer and requests all write here. The lock keeps their
        // lines from interleaving.
        await _writeLock.WaitAsync(_cts.Token);
        try
        {
            // The writer is read inside the lock, so a stream closed meanwhile shows up as null,
            // not as a half-written line.
            var writer = _engineWriter ?? throw new IOException("the backup engine is not connected");
            await writer.WriteLineAsync(line);
        }
        finally { _writeLock.Release(); }
    }

    private async Task<bool> TrySendAsync(string type, object payload)
    {
        try { await SendAsync(type, payload); return true; }
        catch (Exception ex) { _log.Debug($"[Backup] {type} not sent: {ex.Message}"); return false; }
    }

    /// <summary>Sends a request the engine answers beside a running job (TEST_STORAGE, LIST_FILES).</summary>
    private async Task<JsonElement> RequestAsync(string type, JsonObject payload)
    {
        await EnsureEngineAsync();
        var requestId = Guid.NewGuid().ToString("N");
        payload["requestId"] = requestId;
        var answer = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before sending, so a fast answer already finds its waiter.
        _requests[requestId] = answer;
        try
        {
            await SendAsync(type, payload);
            // No answer within the wait throws TimeoutException. The finally drops the waiter
            // either way.
            return await answer.Task.WaitAsync(TimeSpan.FromMilliseconds(Constants.BackupEngineQueueWaitMs), _cts.Token);
        }
        finally { _requests.TryRemove(requestId, out _); }
    }

    private async Task<(List<BackupBrowseEntry> Files, string? Error)> ListFilesAsync(string jobId)
    {
        var request = new JsonObject { ["jobId"] = jobId };
        AddPlanStorage(request, null);
        var answer = await RequestAsync("LIST_FILES", request);
        var files = answer.TryGetProperty("files", out var f) && f.ValueKind == JsonValueKind.Array
            ? f.Deserialize<List<BackupBrowseEntry>>(Json) ?? new() : new();
        return (files, Str(answer, "error"));
    }

    // ── Config ──

    private void ApplyConfig(JsonElement config, bool persist)
    {
        // Cloned because the caller's document may not outlive this call, and the config is kept
        // in LastSchedulePayload and the plans.
        config = config.Clone();
        LastSchedulePayload = config;
        var plans = new List<ScheduledPlan>();
        // Accepts {plans:[...]} or a single plan object that has planId. Anything else yields no
        // plans.
        var source = config.TryGetProperty("plans", out var arr) && arr.ValueKind == JsonValueKind.Array ? arr.EnumerateArray().ToList()
            : config.TryGetProperty("planId", out _) ? new List<JsonElement> { config } : new List<JsonElement>();
        foreach (var el in source)
        {
            try
            {
                if (el.Deserialize<ScheduledPlan>(Json) is not { } plan) continue;
                plan.FullPlanPayload = el.Clone();
                plans.Add(plan);
            }
            catch (Exception ex) { _log.Error($"[Backup] Plan skipped: {ex.Message}"); }
        }
        _plans = plans;
        _scheduler.UpdatePlans(plans);
        // Only control-plane pushes are written to disk. Sync results and the loaded cache are not
        // rewritten.
        if (persist)
        {
            try
            {
                Directory.CreateDirectory(Constants.BackupDir);
                File.WriteAllBytes(Constants.BackupConfigPath, ProtectedData.Protect(
                    Encoding.UTF8.GetBytes(config.GetRawText()), null, DataProtectionScope.LocalMachine));
            }
            catch (Exception ex) { _log.Error($"[Backup] Config save failed: {ex.Message}"); }
        }
        Tray(IpcTypes.BackupSchedule, config);
    }

    /// <summary>
    /// Copies the plan's storage and keys into an engine request that lacks them (the plan named,
    /// else the first enabled one); storageConfig travels as JSON text.
    /// </summary>
    private void AddPlanStorage(JsonObject target, string? planId)
    {
        // Falls back to the first enabled plan when none has the given id.
        var plan = _plans.FirstOrDefault(p => p.PlanId == planId) ?? _plans.FirstOrDefault(p => p.Enabled);
        if (plan?.FullPlanPayload is { ValueKind: JsonValueKind.Object } full)
            foreach (var key in StorageKeys)
                if (!target.ContainsKey(key) && full.TryGetProperty(key, out var value))
                    target[key] = JsonNode.Parse(value.GetRawText());
        // The engine expects storageConfig as JSON text. An object or array is serialized, and a
        // string is left as it is.
        if (target["storageConfig"] is JsonObject or JsonArray)
            target["storageConfig"] = target["storageConfig"]!.ToJsonString();
    }

    private BackupSnapshotsListResponse Snapshots()
    {
        lock (_stateLock)
            return new BackupSnapshotsListResponse
            {
                Snapshots = _state.LastCompletedJobs.Where(j => j.Success && j.JobType == "backup")
                    .OrderByDescending(j => j.CompletedAt)
                    .Select(j => new BackupSnapshotInfo { JobId = j.JobId, CompletedAt = j.CompletedAt, FileCount = j.FilesCount, TotalBytes = j.BytesWritten })
                    .ToList(),
            };
    }

    private void Tray(string type, object payload)
    {
        try { _pipe?.Broadcast(IpcMessage.Create(type, payload)); }
        catch (Exception ex) { _log.Debug($"[Backup] Tray {type} not sent: {ex.Message}"); }
    }

    private void Forward(string type, JsonElement payload)
    {
        if (_ws?.IsConnected == true) _ = _ws.SendAsync("backup_" + type.ToLowerInvariant(), payload);
    }

    // ── JSON helpers ──

    private static JsonElement CommandOf(JsonElement root) =>
        root.TryGetProperty("command", out var c) && c.ValueKind == JsonValueKind.Object ? c
        : root.TryGetProperty("payload", out var p) && p.ValueKind == JsonValueKind.Object ? p
        : root;

    private static JsonObject ToObject(JsonElement e) =>
        JsonNode.Parse(e.GetRawText()) as JsonObject ?? throw new ArgumentException("the backup command is not a JSON object");

    /// <summary>
    /// A missing, zero or negative maxDurationMinutes means 480 minutes (8 hours).
    /// </summary>
    private static int MaxMinutes(JsonElement cmd) => Num(cmd, "maxDurationMinutes") is > 0 and var m ? (int)m : 480;

    private static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static bool Bool(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    private static long Num(JsonElement e, params string[] names)
    {
        if (e.ValueKind != JsonValueKind.Object) return 0;
        foreach (var name in names)
            if (e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number)
                return v.TryGetInt64(out var l) ? l : (long)v.GetDouble();
        return 0;
    }

    private sealed class ReadyPayload
    {
        public List<DiscoveredDatabaseDto>? Databases { get; set; }
    }

    private sealed class RunningJob(string jobId, string kind, string planId, int maxMinutes)
    {
        public string JobId { get; } = jobId;
        public string Kind { get; } = kind;
        public string PlanId { get; } = planId;
        public int MaxMinutes { get; } = maxMinutes;
        public DateTime StartedAt { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// Its result is the outcome passed to Finish: success, failed or cancelled.
        /// </summary>
        public TaskCompletionSource<string> Done { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public TaskCompletionSource? EngineLost { get; set; }
    }
}
