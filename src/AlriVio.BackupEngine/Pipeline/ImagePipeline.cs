using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using AlriVio.Agent.Common;
using AlriVio.BackupEngine.Models;
using AlriVio.BackupEngine.Shared.Models;
using AlriVio.BackupEngine.Storage;

namespace AlriVio.BackupEngine.Pipeline;

/// <summary>
/// A full_image backup: every disk DiskInventory lists, read raw (\\.\PhysicalDriveN): its
/// partition table (GPT: the first 34 and the last 33 sectors; MBR: the first sector) and each
/// partition. An NTFS volume with a drive letter is read from a shadow copy where one can be made,
/// and only the clusters its volume bitmap marks in use; other partitions are read whole. The
/// bytes take the file backup's path (content-defined blocks, dedup, Brotli, AES-256-GCM, upload);
/// the ImageManifest names each extent's blocks and is uploaded, sealed as a file manifest is, as
/// {prefix}/manifests/{jobId}-{gen}.json.enc. Reports PHASE_CHANGE, PROGRESS and JOB_COMPLETE
/// through the pipe callback; BackupJob, which runs it, reports its failure.
/// </summary>
public sealed class ImagePipeline
{
    /// <summary>
    /// Read-only access; sharing read and write lets a mounted volume stay in use while it is read.
    /// </summary>
    private const uint GenericRead = 0x80000000, ShareReadWrite = 3, OpenExisting = 3;
    /// <summary>
    /// Returned when the volume bitmap did not fit; the loop asks again from the next cluster.
    /// </summary>
    private const int ErrorMoreData = 234;
    /// <summary>Free gaps up to this size between used cluster runs are read with them, to keep extents few.</summary>
    private const long MergeGapBytes = 1 << 20;
    private readonly JobDefinition _job;
    private readonly Action<string, object> _send;
    private readonly Logger _log = Logger.Instance;
    /// <summary>
    /// Producer and consumer tasks update these, hence Interlocked.
    /// </summary>
    private long _bytesRead, _newBlocks, _bytesUploaded, _nominalBytes;
    private DateTime _lastProgress;

    public ImagePipeline(JobDefinition job, Action<string, object>? sendPipeMessage)
    {
        _job = job;
        // A null callback becomes a no-op, so reporting never needs a null check.
        _send = sendPipeMessage ?? ((_, _) => { });
    }

    public async Task<ImageManifest> RunAsync(IStorageAdapter storage, ThrottleState throttle, string dedupDbPath, CancellationToken ct)
    {
        var started = DateTime.UtcNow;
        BackupDirectories.EnsureCreated();
        ReportPhase("scanning");
        var disks = new DiskInventory().Enumerate();
        // Fails before any pipeline component is built.
        if (disks.Count == 0) throw new InvalidOperationException("No disk could be read");
        // Sum of partition lengths only; it is the totalBytes in progress reports, not what is
        // read.
        _nominalBytes = disks.Sum(d => d.Partitions.Sum(p => p.Length));

        // Disposed only after the manifest upload and vacuum below.
        await using var components = new PipelineFactory().Build(_job, throttle, dedupDbPath);
        var orchestrator = components.Orchestrator;
        // Linked so an upload failure can stop the reader without cancelling the caller's token.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        ReportPhase("backing_up");
        orchestrator.Start(cts.Token);
        // CompleteInput in finally ends the upload loop whether reading finishes, fails or is
        // cancelled.
        var producer = Task.Run(async () =>
        {
            try { foreach (var disk in disks) await ReadDiskAsync(disk, components.Chunker, orchestrator, cts.Token); }
            finally { orchestrator.CompleteInput(); }
        }, cts.Token);
        var consumer = Task.Run(async () =>
        {
            try
            {
                await BackupJob.UploadNewBlocksAsync(orchestrator, components.Dedup, storage, block =>
                {
                    Interlocked.Add(ref _bytesUploaded, block.Data.Length);
                    Interlocked.Increment(ref _newBlocks);
                }, cts.Token);
            }
            catch { cts.Cancel(); throw; } // stops the reader; the upload error is what the job reports
        }, cts.Token);
        // When the upload failed, its own exception is rethrown with its stack instead of the
        // reader's cancellation; a reader failure alone propagates unchanged.
        try { await Task.WhenAll(producer, consumer); }
        catch when (consumer.IsFaulted) { ExceptionDispatchInfo.Throw(consumer.Exception!.InnerException!); }
        // Both tasks are done, but the orchestrator may still be finishing its stages.
        await orchestrator.WaitForCompletionAsync();

        ReportPhase("finalizing");
        var encryptor = components.Encryptor;
        // Built after reading, so Disks already carry the extents and table hashes filled in then.
        var manifest = new ImageManifest
        {
            JobId = _job.JobId,
            Timestamp = DateTime.UtcNow.ToString("O"),
            Hostname = Environment.MachineName,
            Disks = disks,
            Encryption = new ImageEncryptionHeader { Mode = _job.EncryptionMode, AadBound = encryptor.AadBound },
            Compression = _job.CompressionEnabled ? new ImageCompressionHeader() : new ImageCompressionHeader { Algorithm = "none", Level = 0 },
            Stats = new ImageStats
            {
                TotalDisks = disks.Count,
                TotalVolumes = disks.Sum(d => d.Partitions.Count(p => p.DriveLetter != null)),
                UsedBytes = _bytesRead,
                NominalBytes = _nominalBytes,
                BlocksTotal = (int)orchestrator.BlocksProcessed,
                DedupHits = (int)orchestrator.BlocksDeduplicated,
                NewBlocks = (int)_newBlocks,
                BytesUploaded = _bytesUploaded,
                DurationSeconds = (int)(DateTime.UtcNow - started).TotalSeconds
            }
        };
        // Sealed as a file manifest: the block key wrapped under the manifest key, then the whole document.
        var manifestKey = new[] { _job.ManifestEncryptionKey, _job.EncryptionKey, _job.BlockEncryptionKey }.FirstOrDefault(k => !string.IsNullOrEmpty(k));
        // Plain JSON stays the payload unless both block encryption and a manifest key are
        // present.
        var payload = JsonSerializer.SerializeToUtf8Bytes(manifest);
        if (encryptor.IsEnabled && manifestKey != null)
        {
            var key = Convert.FromBase64String(manifestKey);
            // Set before the second serialisation, so only the sealed document carries the key id
            // and wrapped key.
            manifest.Encryption.BlockKeyId = encryptor.BlockKeyId;
            manifest.Encryption.WrappedBlockKey = encryptor.WrapBlockKey(key);
            payload = Encryptor.Seal(JsonSerializer.SerializeToUtf8Bytes(manifest), key);
        }
        // A UTC timestamp to the millisecond gives each run of a job its own manifest name.
        var manifestKeyName = new StoragePathBuilder(StorageCredentials.FromJob(_job.StorageType, _job.StorageConfig).PathPrefix)
            .ManifestKey(_job.JobId, DateTime.UtcNow.ToString("yyyyMMddHHmmssfff"));
        await storage.UploadManifestAsync(manifestKeyName, payload, ct);
        // Runs only after the manifest upload succeeded.
        components.Dedup.VacuumIfNeeded(Constants.BackupDedupVacuumThresholdBytes);

        // An image has no file count, so totalFiles is always 0.
        _send("JOB_COMPLETE", new
        {
            jobId = _job.JobId,
            planId = _job.PlanId,
            success = true,
            totalBytes = _bytesRead,
            totalFiles = 0,
            durationSeconds = manifest.Stats.DurationSeconds,
            manifestKey = manifestKeyName,
            stats = manifest.Stats
        });
        _log.Agent($"[Image] Completed {_job.JobId}: {disks.Count} disks, {_bytesRead} bytes read, {_newBlocks} new blocks");
        return manifest;
    }

    private async Task ReadDiskAsync(DiskCapture disk, CDCChunker chunker, PipelineOrchestrator orchestrator, CancellationToken ct)
    {
        var path = $@"\\.\PhysicalDrive{disk.DiskNumber}";
        var handle = Open(path);
        try
        {
            // WMI's size is rounded down to whole cylinders; the GPT backup sits at the true end.
            disk.SizeBytes = DiskLength(handle);
            var sector = (long)disk.SectorSize;
            // With 512-byte sectors a GPT disk reads its first 17408 and its last 16896 bytes.
            var table = disk.Type == "GPT"
                ? new[] { (0L, 34 * sector), (disk.SizeBytes - 33 * sector, 33 * sector) }
                : new[] { (0L, sector) };
            // Covers only the table extents, in read order; partitions are not hashed.
            using var tableHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            foreach (var (offset, length) in table)
                disk.PartitionTableExtents.Add(await ReadExtentAsync(handle, offset, offset, length, path, chunker, orchestrator, tableHash, ct));
            disk.PartitionTableHash = Convert.ToHexString(tableHash.GetHashAndReset()).ToLowerInvariant();

            foreach (var partition in disk.Partitions)
            {
                // Needs NTFS, a drive letter and a known cluster size; anything else is read whole
                // through the disk handle.
                if (partition is { FileSystem: "NTFS", DriveLetter: { } letter, ClusterSize: { } clusterSize })
                {
                    // With no snapshot the live volume is read while in use.
                    using var snapshot = VssSnapshot.TryCreate(letter + @":\");
                    var volumePath = snapshot?.Device ?? $@"\\.\{letter}:";
                    var volume = Open(volumePath);
                    try
                    {
                        foreach (var (offset, length) in UsedRanges(volume, clusterSize))
                            partition.Extents.Add(await ReadExtentAsync(volume, offset, partition.Offset + offset, length, volumePath, chunker, orchestrator, null, ct));
                    }
                    finally { NtfsInterop.CloseHandle(volume); }
                }
                else
                    partition.Extents.Add(await ReadExtentAsync(handle, partition.Offset, partition.Offset, partition.Length, path, chunker, orchestrator, null, ct));
            }
        }
        finally { NtfsInterop.CloseHandle(handle); }
    }

    /// <summary>Bytes [readOffset, +length) of the handle as blocks, recorded in order for disk bytes [diskOffset, +length).</summary>
    private async Task<ExtentRef> ReadExtentAsync(IntPtr handle, long readOffset, long diskOffset, long length, string source,
        CDCChunker chunker, PipelineOrchestrator orchestrator, IncrementalHash? hash, CancellationToken ct)
    {
        var extent = new ExtentRef { Offset = diskOffset, Length = length };
        await foreach (var block in chunker.ChunkAsync(new RawRange(handle, readOffset, length, source), source, ct))
        {
            // Only the partition-table reads pass a hash.
            hash?.AppendData(block.Data);
            extent.Blocks.Add(block.Hash);
            // _bytesRead becomes UsedBytes in the manifest.
            Interlocked.Add(ref _bytesRead, block.OriginalSize);
            await orchestrator.WriteBlockAsync(block, ct);
            ReportProgress(source);
        }
        return extent;
    }

    /// <summary>The volume's runs of clusters in use (FSCTL_GET_VOLUME_BITMAP), as byte ranges on the volume.</summary>
    private static List<(long Offset, long Length)> UsedRanges(IntPtr volume, int clusterSize)
    {
        // One 1 MiB call covers (1 MiB − 16) × 8 clusters, about 32 GiB at 4 KiB clusters.
        const int OutSize = 1 << 20, Header = 16; // VOLUME_BITMAP_BUFFER: StartingLcn, BitmapSize, then the bits
        var ranges = new List<(long Offset, long Length)>();
        var input = Marshal.AllocHGlobal(8);
        var output = Marshal.AllocHGlobal(OutSize);
        var bits = new byte[OutSize - Header];
        try
        {
            long lcn = 0;
            while (true)
            {
                Marshal.WriteInt64(input, lcn);
                var complete = NtfsInterop.DeviceIoControl(volume, NtfsInterop.FSCTL_GET_VOLUME_BITMAP, input, 8, output, OutSize, out var returned, IntPtr.Zero);
                // ERROR_MORE_DATA is a partial result, not a failure.
                if (!complete && Marshal.GetLastWin32Error() != ErrorMoreData) throw Win32Error("FSCTL_GET_VOLUME_BITMAP");
                var start = Marshal.ReadInt64(output, 0);
                // BitmapSize counts clusters to the volume end, so it is capped at the bits this
                // buffer actually holds.
                var count = Math.Min(Marshal.ReadInt64(output, 8), (long)(returned - Header) * 8);
                Marshal.Copy(output + Header, bits, 0, returned - Header);
                for (long i = 0; i < count; i++)
                {
                    // Bits are read least significant first within each byte.
                    if ((bits[i >> 3] >> (int)(i & 7) & 1) == 0) continue;
                    var offset = (start + i) * clusterSize;
                    // A range ending at 8 MiB absorbs a used cluster at 9 MiB, the gap read as
                    // free space; one at 9 MiB + 4 KiB starts a new range.
                    if (ranges.Count > 0 && ranges[^1].Offset + ranges[^1].Length + MergeGapBytes >= offset)
                        ranges[^1] = (ranges[^1].Offset, offset + clusterSize - ranges[^1].Offset);
                    else
                        ranges.Add((offset, clusterSize));
                }
                // The next request starts right after the last cluster received.
                lcn = start + count;
                // complete is true only when the rest of the bitmap fit.
                if (complete) return ranges;
            }
        }
        finally
        {
            Marshal.FreeHGlobal(input);
            Marshal.FreeHGlobal(output);
        }
    }

    private static IntPtr Open(string path)
    {
        var handle = NtfsInterop.CreateFileW(path, GenericRead, ShareReadWrite, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);
        return handle == NtfsInterop.INVALID_HANDLE_VALUE ? throw Win32Error($"Opening {path}") : handle;
    }

    private static long DiskLength(IntPtr handle)
    {
        var buffer = Marshal.AllocHGlobal(8);
        try
        {
            if (!NtfsInterop.DeviceIoControl(handle, NtfsInterop.IOCTL_DISK_GET_LENGTH_INFO, IntPtr.Zero, 0, buffer, 8, out _, IntPtr.Zero))
                throw Win32Error("IOCTL_DISK_GET_LENGTH_INFO");
            return Marshal.ReadInt64(buffer);
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    /// <summary>
    /// Must run straight after the failing native call, before another call overwrites the error
    /// code.
    /// </summary>
    private static IOException Win32Error(string what) => new($"{what} failed (error {Marshal.GetLastWin32Error()})");

    private void ReportPhase(string phase) => _send("PHASE_CHANGE", new { jobId = _job.JobId, phase });

    private void ReportProgress(string current)
    {
        var now = DateTime.UtcNow;
        // At most one PROGRESS per interval; blocks in between send nothing.
        if ((now - _lastProgress).TotalMilliseconds < Constants.BackupProgressReportIntervalMs) return;
        _lastProgress = now;
        _send("PROGRESS", new
        {
            jobId = _job.JobId,
            phase = "backing_up",
            bytesProcessed = Interlocked.Read(ref _bytesRead),
            totalBytes = _nominalBytes,
            bytesUploaded = Interlocked.Read(ref _bytesUploaded),
            currentFile = current
        });
    }

    /// <summary>
    /// A byte range of a raw disk or volume handle, read with ReadFile in sector-aligned pieces of
    /// up to 1 MiB (raw handles take no other reads).
    /// </summary>
    private sealed class RawRange(IntPtr handle, long offset, long length, string source) : Stream
    {
        private readonly byte[] _buffer = new byte[1 << 20];
        private int _pos, _len;
        private long _done;

        public override int Read(byte[] buffer, int off, int count)
        {
            if (_pos == _len)
            {
                if (_done >= length) return 0;
                // Seeks only before the first read; later reads rely on the handle's own position,
                // so nothing else may read from it meanwhile.
                if (_done == 0 && !NtfsInterop.SetFilePointerEx(handle, offset, out _, 0)) throw Win32Error($"Seeking {source}");
                var want = (uint)Math.Min(_buffer.Length, length - _done);
                if (!NtfsInterop.ReadFile(handle, _buffer, want, out var read, IntPtr.Zero)) throw Win32Error($"Reading {source}");
                // A zero read before the range ends would otherwise leave the caller reading
                // forever.
                if (read == 0) throw new EndOfStreamException($"{source} ends before {offset + length}");
                (_pos, _len, _done) = (0, (int)read, _done + read);
            }
            // Returns only what is buffered; callers loop, as CDCChunker does.
            var n = Math.Min(count, _len - _pos);
            Buffer.BlockCopy(_buffer, _pos, buffer, off, n);
            _pos += n;
            return n;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => length;
        /// <summary>
        /// Bytes handed to the caller so far, excluding what is still buffered.
        /// </summary>
        public override long Position { get => _done - (_len - _pos); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long o, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int off, int count) => throw new NotSupportedException();
    }
}
