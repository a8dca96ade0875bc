using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Json;
using AlriVio.Agent.Common;
using AlriVio.Agent.Common.Guards;
using AlriVio.BackupEngine.Anomaly;
using AlriVio.BackupEngine.Database;
using AlriVio.BackupEngine.Models;
using AlriVio.BackupEngine.Shared.Crypto;
using AlriVio.BackupEngine.Storage;

namespace AlriVio.BackupEngine.Pipeline;

/// <summary>
/// One file backup: scan the job's source folders, seed the manifest from the parent job's, chunk
/// the new and changed files (read from a shadow copy where one can be made), let the orchestrator
/// dedup, compress and encrypt the blocks, upload the new ones, then upload the encrypted manifest
/// and update the dedup index and the plan's anomaly baseline. Like RestoreJob it reports through
/// the pipe callback: PHASE_CHANGE, PROGRESS, ANOMALY, JOB_COMPLETE, JOB_CANCELLED or ERROR.
/// </summary>
public sealed class BackupJob
{
    private readonly JobDefinition _job;
    private readonly IStorageAdapter _storage;
    private readonly Action<string, object> _sendPipeMessage;
    private readonly CancellationToken _ct;
    private readonly ThrottleState _throttle;
    private readonly string _stateDir;
    private readonly Logger _log = Logger.Instance;

    private string _phase = "initializing";
    private int _filesProcessed;
    private int _filesTotal;
    private int _filesFailed;
    private long _bytesProcessed;
    private long _bytesUploaded;
    private long _newBlocks;
    private long _totalBytes;
    private string _currentFile = "";
    private DateTime _startedAt;
    private DateTime _lastProgress = DateTime.MinValue;

    /// <summary>The phase last reported (PHASE_CHANGE), for the pipe's CHECKPOINT.</summary>
    public string Phase => _phase;

    /// <param name="stateDir">Holds the plan's dedup index and anomaly baseline; defaults to BackupStateDir.</param>
    public BackupJob(JobDefinition job, IStorageAdapter storage, Action<string, object> sendPipeMessage,
        CancellationToken ct, ThrottleState? throttle = null, string? stateDir = null)
    {
        _job = job;
        _storage = storage;
        _sendPipeMessage = sendPipeMessage;
        _ct = ct;
        _throttle = throttle ?? new ThrottleState();
        _stateDir = stateDir ?? Constants.BackupStateDir;
    }

    /// <summary>
    /// Runs the backup and returns the manifest it uploaded; a full_image job runs through
    /// ImagePipeline, whose manifest is an ImageManifest, and returns null.
    /// </summary>
    public async Task<ManifestModel?> RunAsync()
    {
        _log.Agent($"[Backup] Starting job {_job.JobId} (plan {_job.PlanId}, {_job.BackupType})");
        try
        {
            _startedAt = DateTime.UtcNow;
            if (PipelineFactory.CreatePipeline(_job, _sendPipeMessage) is { } image)
            {
                await image.RunAsync(_storage, _throttle, DedupIndexPath(), _ct);
                return null;
            }
            return _job.BackupType == "database" ? await RunDatabaseAsync() : await RunCoreAsync(_job.SourcePaths);
        }
        catch (OperationCanceledException) when (_ct.IsCancellationRequested)
        {
            _sendPipeMessage("JOB_CANCELLED", new { jobId = _job.JobId, success = true, cancelledByUser = false });
            throw;
        }
        catch (Exception ex)
        {
            _log.Error($"[Backup] Job {_job.JobId} failed: {ex.Message}");
            _sendPipeMessage("ERROR", new { jobId = _job.JobId, error = "BACKUP_FAILED", message = ex.Message, stack = ex.StackTrace });
            throw;
        }
    }

    /// <summary>
    /// A database job: each database (the job's, else every user database of the server) dumped by
    /// SqlServerDumper into BackupTempDir, the dumps backed up as files, then deleted.
    /// </summary>
    private async Task<ManifestModel> RunDatabaseAsync()
    {
        BackupDirectories.EnsureCreated();
        ReportPhase("dumping");
        var dumper = new SqlServerDumper(_job.DatabaseCredentials ?? new DatabaseCredentials());
        var databases = _job.Databases is { Count: > 0 } named ? named : await dumper.ListDatabasesAsync(_ct);
        if (databases.Count == 0)
            throw new InvalidOperationException("The server has no user database to back up");
        var dumps = new List<string>();
        try
        {
            foreach (var database in databases)
                await using (var dump = (FileStream)await dumper.DumpDatabaseAsync(database, Constants.BackupTempDir, _ct))
                    dumps.Add(dump.Name);
            return await RunCoreAsync(dumps);
        }
        finally
        {
            foreach (var dump in dumps)
                try { File.Delete(dump); } catch (Exception ex) { _log.Error($"[Backup] Could not delete {dump}: {ex.Message}"); }
        }
    }

    private async Task<ManifestModel> RunCoreAsync(IReadOnlyList<string> sourcePaths)
    {
        if (sourcePaths.Count == 0)
            throw new InvalidOperationException("The job names no source folder");
        BackupDirectories.EnsureCreated();
        Directory.CreateDirectory(_stateDir);

        ReportPhase("scanning");
        var files = FileScanner.Scan(sourcePaths);
        _filesTotal = files.Count;
        _totalBytes = files.Sum(f => f.Size);
        var spaceChecker = new DiskSpaceChecker();
        if (!spaceChecker.CheckLocalSpace(spaceChecker.EstimateFromFiles(files)))
            throw new IOException("Not enough free space on the agent's data volume");

        // Manifest key: the manifest key, else the legacy key, else the block key itself.
        var manifestKey = new[] { _job.ManifestEncryptionKey, _job.EncryptionKey, _job.BlockEncryptionKey }
            .FirstOrDefault(k => !string.IsNullOrEmpty(k));
        await using var components = new PipelineFactory().Build(_job, _throttle, DedupIndexPath());
        var orchestrator = components.Orchestrator;
        var parent = await LoadParentManifestAsync(components.Encryptor.IsEnabled ? manifestKey : null);
        var builder = new ManifestBuilder();
        builder.SeedFromPreviousManifest(parent);
        builder.SeedFiles(files);
        // Files the builder kept from the parent (same size and write time) are not read again.
        var kept = new Dictionary<string, ManifestEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in parent?.Entries ?? []) kept[entry.Path] = entry;

        var baselineStore = new AnomalyBaselineStore(_stateDir);
        var baseline = baselineStore.Load(_job.PlanId);
        var extensions = new ExtensionTracker(baseline.ExtensionHistoryJson);
        var anomaly = new AnomalyAggregator(new EntropyAnalyzer(), extensions);
        anomaly.LoadRollingAverages(baseline.DedupAvg, baseline.SizeAvg, baseline.DurationAvg, baseline.BackupCount, baseline.LastCleanJobId);

        var snapshots = new Dictionary<string, VssSnapshot?>(StringComparer.OrdinalIgnoreCase);
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(_ct);
        Exception? uploadError = null;
        try
        {
            ReportPhase("backing_up");
            orchestrator.Start(cts.Token);
            var producer = Task.Run(async () =>
            {
                try
                {
                    foreach (var file in files)
                    {
                        cts.Token.ThrowIfCancellationRequested();
                        anomaly.TrackFile(file.FullPath);
                        var unchanged = kept.TryGetValue(file.FullPath, out var prev)
                            && prev.Size == file.Size && prev.Modified == file.ModifiedUtc.ToString("O");
                        _currentFile = file.FullPath;
                        if (unchanged)
                            Interlocked.Add(ref _bytesProcessed, file.Size);
                        else
                            await ChunkFileAsync(file, ReadPath(file.FullPath, snapshots), components.Chunker, builder, anomaly, orchestrator, cts.Token);
                        Interlocked.Increment(ref _filesProcessed);
                        foreach (var signal in anomaly.CheckInline())
                            ReportAnomaly(signal);
                        ReportProgress(force: false);
                    }
                }
                finally { orchestrator.CompleteInput(); }
            }, cts.Token);
            var consumer = Task.Run(async () =>
            {
                try { await UploadBlocksAsync(orchestrator, components.Dedup, builder, cts.Token); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Stops the producer; the upload error is what the job reports.
                    uploadError = ex;
                    cts.Cancel();
                }
            }, cts.Token);
            try { await Task.WhenAll(producer, consumer); }
            catch (OperationCanceledException) when (uploadError != null) { }
            if (uploadError != null) ExceptionDispatchInfo.Throw(uploadError);
            await orchestrator.WaitForCompletionAsync();
        }
        finally
        {
            foreach (var snapshot in snapshots.Values) snapshot?.Dispose();
        }
        ReportProgress(force: true);

        ReportPhase("finalizing");
        var durationSeconds = (int)(DateTime.UtcNow - _startedAt).TotalSeconds;
        var stats = new ManifestStats
        {
            TotalFiles = files.Count,
            TotalBytes = _totalBytes,
            FilesFailed = _filesFailed,
            BlocksTotal = orchestrator.BlocksProcessed,
            DedupHits = orchestrator.BlocksDeduplicated,
            NewBlocks = Interlocked.Read(ref _newBlocks),
            BytesUploaded = Interlocked.Read(ref _bytesUploaded),
            DurationSeconds = durationSeconds
        };
        var manifest = builder.Build(_job.JobId, _job.JobType, _job.BackupType, _job.ParentJobId,
            _job.EncryptionMode, _job.EncryptionKeyId, _job.CompressionEnabled, stats, null, null);
        var manifestKeyName = new StoragePathBuilder(StorageCredentials.FromJob(_job.StorageType, _job.StorageConfig).PathPrefix)
            .ManifestKey(_job.JobId, DateTime.UtcNow.ToString("yyyyMMddHHmmssfff"));
        await _storage.UploadManifestAsync(manifestKeyName, SealManifest(manifest, components.Encryptor, manifestKey), _ct);

        components.Dedup.VacuumIfNeeded(Constants.BackupDedupVacuumThresholdBytes);
        anomaly.SetCurrentMetrics(orchestrator.DedupRatio, stats.TotalBytes, durationSeconds);
        foreach (var signal in anomaly.CheckInline().Concat(anomaly.CheckCompletion()))
            ReportAnomaly(signal);
        var summary = anomaly.BuildSummary(_job.JobId);
        baselineStore.Save(_job.PlanId, anomaly.BuildUpdatedRollingAveragesJson(_job.JobId), extensions.BuildHistoryJson());

        _sendPipeMessage("JOB_COMPLETE", new
        {
            jobId = _job.JobId,
            planId = _job.PlanId,
            success = _filesFailed == 0,
            totalBytes = stats.TotalBytes,
            totalFiles = stats.TotalFiles,
            durationSeconds,
            manifestKey = manifestKeyName,
            stats,
            anomaly = summary
        });
        _log.Agent($"[Backup] Completed {_job.JobId}: {stats.TotalFiles} files, {stats.NewBlocks} new blocks, {stats.DedupHits} dedup hits, {durationSeconds}s");
        return manifest;
    }

    /// <summary>Main stream (and named streams) through the chunker, blocks recorded in file order.</summary>
    private async Task ChunkFileAsync(ScannedFile file, string readPath, CDCChunker chunker, ManifestBuilder builder,
        AnomalyAggregator anomaly, PipelineOrchestrator orchestrator, CancellationToken ct)
    {
        try
        {
            using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var main = OpenRead(readPath, file.IsEfs))
                await ChunkStreamAsync(main, file.FullPath, hasher);
            builder.SetFileHash(file.FullPath, Convert.ToHexString(hasher.GetCurrentHash()).ToLowerInvariant());
            foreach (var ads in file.AlternateDataStreams)
            {
                await using var stream = OpenRead(readPath + ads.Name, efs: false);
                await ChunkStreamAsync(stream, file.FullPath + ads.Name, null);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Interlocked.Increment(ref _filesFailed);
            _log.Error($"[Backup] Could not read {file.FullPath}: {ex.Message}");
        }

        async Task ChunkStreamAsync(Stream input, string sourcePath, IncrementalHash? fileHash)
        {
            await foreach (var block in chunker.ChunkAsync(input, sourcePath, ct))
            {
                fileHash?.AppendData(block.Data);
                Interlocked.Add(ref _bytesProcessed, block.OriginalSize);
                // Entropy of the plaintext, scaled from bits per byte (0..8) to the 0..1 the analyzer expects.
                anomaly.RecordBlockEntropy(ShannonEntropy.Calculate(block.Data) / 8.0);
                // Recorded here, in file order; the orchestrator may hand blocks on out of order.
                builder.RecordBlock(block);
                await orchestrator.WriteBlockAsync(block, ct);
            }
        }
    }

    private static Stream OpenRead(string path, bool efs) => efs
        ? new MemoryStream(EfsReader.ReadEncryptedFile(path) ?? throw new IOException("EFS raw export failed"))
        : new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 20, useAsync: true);

    private Task UploadBlocksAsync(PipelineOrchestrator orchestrator, DedupIndex dedup, ManifestBuilder builder, CancellationToken ct) =>
        UploadNewBlocksAsync(orchestrator, dedup, _storage, block =>
        {
            if (block.IsCompressed) builder.MarkCompressed(block.Hash);
            Interlocked.Add(ref _bytesUploaded, block.Data.Length);
            Interlocked.Increment(ref _newBlocks);
        }, ct);

    /// <summary>Stores each new block the orchestrator hands on, enters it into the index and tells <paramref name="stored"/>.</summary>
    internal static async Task UploadNewBlocksAsync(PipelineOrchestrator orchestrator, DedupIndex dedup, IStorageAdapter storage,
        Action<BlockData> stored, CancellationToken ct)
    {
        await foreach (var block in orchestrator.OutputReader.ReadAllAsync(ct))
        {
            if (!block.IsDuplicate)
            {
                using (var data = new MemoryStream(block.Data, writable: false))
                    await storage.UploadBlockAsync(block.Hash, data, block.Data.Length, ct);
                // Only stored blocks enter the index, so a later hit always names a stored block.
                dedup.InsertBlock(block.Hash, block.EncryptedSize);
                stored(block);
            }
            block.Data = [];
        }
    }

    /// <summary>
    /// Manifest JSON, with the block key wrapped under the manifest key and the whole document
    /// AES-GCM-encrypted with it (no AAD), when the blocks are encrypted.
    /// </summary>
    private static byte[] SealManifest(ManifestModel manifest, Encryptor encryptor, string? manifestKeyBase64)
    {
        if (!encryptor.IsEnabled || manifestKeyBase64 == null)
            return JsonSerializer.SerializeToUtf8Bytes(manifest);
        var manifestKey = Convert.FromBase64String(manifestKeyBase64);
        manifest.Encryption!.AadBound = encryptor.AadBound;
        manifest.Encryption.BlockKeyId = encryptor.BlockKeyId;
        manifest.Encryption.WrappedBlockKey = encryptor.WrapBlockKey(manifestKey);
        return Encryptor.Seal(JsonSerializer.SerializeToUtf8Bytes(manifest), manifestKey);
    }

    private async Task<ManifestModel?> LoadParentManifestAsync(string? manifestKeyBase64)
    {
        if (string.IsNullOrEmpty(_job.ParentJobId)) return null;
        try
        {
            var bytes = await _storage.DownloadManifestAsync(_job.ParentJobId, _ct);
            // Encrypted exactly when this job's blocks are (SealManifest).
            if (manifestKeyBase64 != null)
                bytes = AesGcmCrypto.Decrypt(bytes, Convert.FromBase64String(manifestKeyBase64));
            return JsonSerializer.Deserialize<ManifestModel>(bytes);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.Error($"[Backup] Parent manifest {_job.ParentJobId} unusable, backing up every file: {ex.Message}");
            return null;
        }
    }

    /// <summary>Files are read from a shadow copy of their volume when one could be made.</summary>
    private static string ReadPath(string livePath, Dictionary<string, VssSnapshot?> snapshots)
    {
        var volume = Path.GetPathRoot(livePath) ?? "";
        if (!snapshots.TryGetValue(volume, out var snapshot))
            snapshots[volume] = snapshot = VssSnapshot.TryCreate(volume);
        return snapshot?.MapPath(livePath) ?? livePath;
    }

    /// <summary>Each plan keeps its own dedup index, as its blocks live on its own target.</summary>
    private string DedupIndexPath()
    {
        var plan = _job.PlanId.All(c => char.IsLetterOrDigit(c) || c is '-' or '_') ? _job.PlanId : "";
        return Path.Combine(_stateDir, plan.Length == 0 ? "dedup-index.sqlite" : $"dedup-index-{plan}.sqlite");
    }

    private void ReportPhase(string phase)
    {
        _phase = phase;
        _sendPipeMessage("PHASE_CHANGE", new { jobId = _job.JobId, phase });
    }

    /// <summary>Signal type and the signal itself, as the service publishes it.</summary>
    private void ReportAnomaly(AnomalySignal signal) =>
        _sendPipeMessage("ANOMALY", new { jobId = _job.JobId, anomalyType = signal.Type, detail = signal });

    private void ReportProgress(bool force)
    {
        var now = DateTime.UtcNow;
        if (!force && (now - _lastProgress).TotalMilliseconds < Constants.BackupProgressReportIntervalMs) return;
        _lastProgress = now;
        var bytes = Interlocked.Read(ref _bytesProcessed);
        var bytesPerSecond = bytes / Math.Max(0.001, (now - _startedAt).TotalSeconds);
        _sendPipeMessage("PROGRESS", new
        {
            jobId = _job.JobId,
            phase = _phase,
            bytesProcessed = bytes,
            totalBytes = _totalBytes,
            filesProcessed = _filesProcessed,
            totalFiles = _filesTotal,
            filesFailed = _filesFailed,
            bytesUploaded = Interlocked.Read(ref _bytesUploaded),
            speedMbps = Math.Round(bytesPerSecond * 8 / 1_000_000, 2),
            etaSeconds = bytesPerSecond > 0 ? (int)((_totalBytes - bytes) / bytesPerSecond) : -1,
            currentFile = _currentFile
        });
    }
}
