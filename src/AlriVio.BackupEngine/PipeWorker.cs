using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using AlriVio.Agent.Common;
using AlriVio.Agent.Common.Ipc;
using AlriVio.BackupEngine.Database;
using AlriVio.BackupEngine.Models;
using AlriVio.BackupEngine.Pipeline;
using AlriVio.BackupEngine.Storage;

namespace AlriVio.BackupEngine;

/// <summary>
/// The engine's long-running mode, `--pipe AlriVioBackup`: the other end of the service's
/// BackupManager (protocol at the top of 003 src/Backup/BackupManager.cs). Connects to the pipe,
/// sends AUTH with the token the service wrote to stdin, then READY, and heartbeats every
/// BackupEngineHeartbeatIntervalMs. Runs one job at a time (BACKUP_JOB through BackupJob,
/// RESTORE_JOB through RestoreJob), whose own messages go up the pipe; answers TEST_STORAGE and
/// LIST_FILES beside it. Exits on SHUTDOWN or when the service closes the pipe.
/// </summary>
public sealed class PipeWorker
{
    /// <summary>
    /// Web defaults: camelCase names and case-insensitive reads, for every payload this worker
    /// deserializes.
    /// </summary>
    private static readonly JsonSerializerOptions Json = JsonSerializerOptions.Web;
    private readonly Logger _log = Logger.Instance;
    private readonly object _writeLock = new();
    private readonly CancellationTokenSource _shutdown = new();
    private StreamWriter? _writer;
    /// <summary>
    /// Volatile because the timer callbacks and the job task's finally read or write it off the
    /// read-loop thread.
    /// </summary>
    private volatile RunningJob? _job;

    private sealed class RunningJob(string id, CancellationTokenSource cts, ThrottleState throttle, BackupJob? backup)
    {
        public string Id { get; } = id;
        public CancellationTokenSource Cts { get; } = cts;
        public ThrottleState Throttle { get; } = throttle;
        public BackupJob? Backup { get; } = backup;
        public Task Task { get; set; } = Task.CompletedTask;
    }

    public async Task<int> RunAsync(string pipeName, string token)
    {
        await using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        // Throws when the service is not listening within the timeout; the error leaves RunAsync
        // before anything is sent.
        await pipe.ConnectAsync(Constants.BackupEngineAuthTimeoutMs);
        using var reader = new StreamReader(pipe, new UTF8Encoding(false), false, 4096, leaveOpen: true);
        // No BOM, so the first line stays parseable. AutoFlush sends each message at once, and
        // "\n" keeps the line framing the same on every platform.
        _writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, leaveOpen: true) { AutoFlush = true, NewLine = "\n" };
        // AUTH has to be the first line; READY follows only after it.
        Send("AUTH", new { token });
        Send("READY", new { version = typeof(PipeWorker).Assembly.GetName().Version?.ToString(3), databases = SqlServerDumper.DiscoverInstances() });
        _log.Agent($"[Engine] Connected to pipe {pipeName}");

        // Timer callbacks run on pool threads; Send's lock keeps their lines from interleaving
        // with job messages.
        using var heartbeat = new Timer(_ => Send("HEARTBEAT", new { }), null,
            Constants.BackupEngineHeartbeatIntervalMs, Constants.BackupEngineHeartbeatIntervalMs);
        var checkpointEvery = TimeSpan.FromSeconds(Constants.BackupCheckpointIntervalSec);
        using var checkpoint = new Timer(_ =>
        {
            // Only backup jobs checkpoint; a restore job's RunningJob has no Backup.
            if (_job is { Backup: { } backup } job) Send("CHECKPOINT", new { jobId = job.Id, phase = backup.Phase });
        }, null, checkpointEvery, checkpointEvery);
        try
        {
            string? line;
            // ReadLineAsync returns null when the service closes its end, which ends the loop as
            // well.
            while ((line = await reader.ReadLineAsync(_shutdown.Token)) is not null)
                if (IpcMessage.Deserialize(line) is { } msg)
                    Handle(msg.Type, msg.Payload ?? default);
        }
        catch (OperationCanceledException) { } // SHUTDOWN
        catch (IOException ex) { _log.Debug($"[Engine] Pipe closed: {ex.Message}"); }

        // A running job is cancelled and given the rest of the shutdown time to report it.
        if (_job is { } running)
        {
            running.Cts.Cancel();
            await Task.WhenAny(running.Task, Task.Delay(Constants.BackupEngineGracefulShutdownMs / 2));
        }
        return 0;
    }

    private void Handle(string type, JsonElement p)
    {
        switch (type)
        {
            case "BACKUP_JOB":
            case "RESTORE_JOB":
                StartJob(type, p);
                break;
            case "CANCEL_JOB":
                // A CANCEL_JOB without a jobId cancels whatever runs. A different id, or no
                // running job, is answered with a failed JOB_CANCELLED.
                if (_job is { } job && (Str(p, "jobId") is not { } id || id == job.Id)) job.Cts.Cancel();
                else Send("JOB_CANCELLED", new { jobId = Str(p, "jobId"), success = false, message = "no such running job" });
                break;
            case "PAUSE":
                _job?.Throttle.Pause();
                break;
            case "RESUME":
                _job?.Throttle.Resume();
                break;
            case "TEST_STORAGE":
                // Not awaited, so the read loop keeps serving PAUSE or CANCEL_JOB while the test
                // runs.
                _ = TestStorageAsync(p);
                break;
            case "LIST_FILES":
                _ = ListFilesAsync(p);
                break;
            case "SHUTDOWN":
                _shutdown.Cancel();
                break;
        }
    }

    private void StartJob(string type, JsonElement p)
    {
        var backup = type == "BACKUP_JOB";
        // A restore payload carries its id as restoreJobId. A missing id becomes "".
        var id = Str(p, backup ? "jobId" : "restoreJobId") ?? "";
        // The service sends the next job once the last one reported its end, which can come just
        // before the last job's task is over.
        var previous = _job?.Task ?? Task.CompletedTask;
        var cts = new CancellationTokenSource();
        var throttle = new ThrottleState();
        IStorageAdapter? storage = null;
        try
        {
            RunningJob job;
            Func<Task> run;
            if (backup)
            {
                var definition = p.Deserialize<JobDefinition>(Json) ?? throw new ArgumentException("empty BACKUP_JOB");
                storage = StorageAdapterFactory.Create(StorageCredentials.FromJob(definition.StorageType, definition.StorageConfig));
                var backupJob = new BackupJob(definition, storage, Send, cts.Token, throttle);
                job = new RunningJob(id, cts, throttle, backupJob);
                run = backupJob.RunAsync;
            }
            else
            {
                var message = new RestoreJobMessage { Type = type, Job = p.Deserialize<RestoreJobDefinition>(Json) ?? throw new ArgumentException("empty RESTORE_JOB") };
                storage = StorageAdapterFactory.Create(StorageCredentials.FromJob(message.Job.StorageType, message.Job.StorageConfig));
                var restore = new RestoreJob(message.Job, storage, Send, cts.Token);
                job = new RunningJob(id, cts, throttle, null);
                run = async () => { await using (restore) await restore.RunAsync(); };
            }
            // Set before the previous task ends, so PAUSE, RESUME and CANCEL_JOB reach the new job
            // from now on.
            _job = job;
            var owned = storage;
            job.Task = Task.Run(async () =>
            {
                try
                {
                    // Chains on the previous job, so two jobs never run at the same time.
                    await previous;
                    await run();
                }
                catch (Exception ex) { _log.Debug($"[Engine] Job {id} ended: {ex.Message}"); } // the job reported it
                finally
                {
                    // Clears only its own entry; a newer job set in the meantime stays current.
                    if (_job == job) _job = null;
                    // The job's storage adapter is disposed by this task, after the run ends or
                    // fails.
                    await owned.DisposeAsync();
                }
            });
        }
        catch (Exception ex)
        {
            // The job could not even start (its JSON or its storage): the job's own error code.
            _ = storage?.DisposeAsync();
            Send("ERROR", new { jobId = id, error = backup ? "BACKUP_FAILED" : "RESTORE_FAILED", message = ex.Message });
        }
    }

    private async Task TestStorageAsync(JsonElement p)
    {
        // storageProvider is accepted as the type's name when storageType is absent.
        var creds = StorageCredentials.FromJob(Str(p, "storageType") ?? Str(p, "storageProvider"), Str(p, "storageConfig"));
        var result = await StorageAdapterFactory.TestAsync(creds, _shutdown.Token);
        Send("TEST_STORAGE_RESULT", new
        {
            requestId = Str(p, "requestId"),
            testId = Str(p, "testId"),
            success = result.Success,
            latencyMs = result.LatencyMs,
            availableBytes = result.AvailableBytes,
            error = result.Error
        });
    }

    /// <summary>FILE_LIST: the files of the job's manifest in the tray's BackupBrowseEntry form.</summary>
    private async Task ListFilesAsync(JsonElement p)
    {
        var requestId = Str(p, "requestId");
        var jobId = Str(p, "jobId") ?? "";
        try
        {
            await using var storage = StorageAdapterFactory.Create(StorageCredentials.FromJob(Str(p, "storageType"), Str(p, "storageConfig")));
            // The manifest key is preferred over the legacy encryptionKey. Empty values are
            // skipped; with neither, the key is null.
            var key = new[] { Str(p, "manifestEncryptionKey"), Str(p, "encryptionKey") }.FirstOrDefault(k => !string.IsNullOrEmpty(k));
            var manifest = await Program.LoadManifestAsync(storage, jobId, key, _shutdown.Token);
            var files = manifest.Entries.Select(e => new BackupBrowseEntry { Path = e.Path, Size = e.Size, Modified = e.Modified }).ToList();
            Send("FILE_LIST", new { requestId, jobId, files });
        }
        catch (Exception ex)
        {
            // A failure still answers FILE_LIST for the requestId, with no files and the error.
            Send("FILE_LIST", new { requestId, jobId, files = Array.Empty<BackupBrowseEntry>(), error = ex.Message });
        }
    }

    /// <summary>One line on the pipe; a closed pipe drops it (the read loop then ends).</summary>
    private void Send(string type, object payload)
    {
        // Serialized outside the lock to keep the lock short.
        var line = IpcMessage.Create(type, payload).Serialize();
        // Timers, the job, the storage handlers and the read loop all send from their own threads.
        lock (_writeLock)
        {
            // Before the writer exists, a message is dropped.
            try { _writer?.WriteLine(line); }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException) { _log.Debug($"[Engine] {type} not sent: {ex.Message}"); }
        }
    }

    /// <summary>
    /// Only string values count; a missing, non-string or non-object value gives null.
    /// </summary>
    private static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
