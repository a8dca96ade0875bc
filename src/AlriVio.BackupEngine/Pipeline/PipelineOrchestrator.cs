/*
 * Runs backup blocks through three background stages linked by bounded channels: dedup checks each
 * block's hash against the index, new blocks are compressed and then encrypted, and duplicates
 * skip straight to the output channel. Callers call Start, feed blocks with WriteBlockAsync, call
 * CompleteInput, and await WaitForCompletionAsync while a consumer drains OutputReader. Every
 * channel waits when full, so an unread output stalls each stage back to the writer. Completion
 * passes stage by stage as each stage's finally block completes the next channel. The counters are
 * written by stage threads and read through Interlocked.
 */
using System.Threading.Channels;
using AlriVio.Agent.Common;
using AlriVio.BackupEngine.Shared;
using AlriVio.BackupEngine.Shared.Models;

namespace AlriVio.BackupEngine.Pipeline;

public sealed class PipelineOrchestrator : IAsyncDisposable
{
    private readonly DedupIndex _dedup;
    private readonly Compressor _compressor;
    private readonly Encryptor _encryptor;
    private readonly ThrottleState _throttle;
    private readonly ContentProfile _profile;
    private readonly Channel<BlockData> _inputToDedup;
    private readonly Channel<BlockData> _dedupToCompress;
    private readonly Channel<BlockData> _compressToEncrypt;
    /// <summary>
    /// Output channel written by both the dedup stage (duplicates) and the encrypt stage, hence
    /// SingleWriter is false here.
    /// </summary>
    private readonly Channel<BlockData> _encryptToUpload;

    private long _blocksProcessed;
    private long _blocksDeduplicated;
    private long _bytesBeforeDedup;
    private long _bytesAfterDedup;
    private long _bytesCompressedTotal;
    private long _bytesEncryptedTotal;

    private Task? _dedupTask;
    private Task? _compressTask;
    private Task? _encryptTask;

    private readonly Logger _log = Logger.Instance;
    /// <summary>
    /// Set when the dedup stage ends, with its exception if it failed; the encrypt task awaits it
    /// before finishing.
    /// </summary>
    private readonly TaskCompletionSource _dedupDone = new();

    public PipelineOrchestrator(
        DedupIndex dedup,
        Compressor compressor,
        Encryptor encryptor,
        ThrottleState throttle,
        ContentProfile profile)
    {
        _dedup = dedup;
        _compressor = compressor;
        _encryptor = encryptor;
        _throttle = throttle;
        _profile = profile;

        // Wait mode makes WriteAsync pause when a channel holds ChannelCapacity blocks, giving
        // backpressure instead of dropping blocks.
        var opts = new BoundedChannelOptions(profile.ChannelCapacity)
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = true,
            SingleWriter = true
        };

        _inputToDedup = Channel.CreateBounded<BlockData>(opts);
        _dedupToCompress = Channel.CreateBounded<BlockData>(opts);
        _compressToEncrypt = Channel.CreateBounded<BlockData>(opts);
        _encryptToUpload = Channel.CreateBounded<BlockData>(
            new BoundedChannelOptions(profile.ChannelCapacity)
            {
                FullMode = BoundedChannelFullMode.Wait,
                SingleReader = true,
                SingleWriter = false
            });
    }

    public ChannelReader<BlockData> OutputReader => _encryptToUpload.Reader;

    public void Start(CancellationToken ct)
    {
        _dedupTask = Task.Run(() => RunDedupStageAsync(ct), ct);
        _compressTask = Task.Run(() => RunCompressStageAsync(ct), ct);
        // The encrypt task ends only after the dedup stage has signalled, and a dedup failure is
        // rethrown here so this task faults too.
        _encryptTask = Task.Run(async () =>
        {
            await RunEncryptStageAsync(ct);
            await _dedupDone.Task;
            _encryptToUpload.Writer.TryComplete();
        }, ct);

        _log.Agent($"[Pipeline] Started 3 stages, capacity={_profile.ChannelCapacity} ({_profile.Name})");
    }

    public async ValueTask WriteBlockAsync(BlockData block, CancellationToken ct)
    {
        // Waits while the input channel is full; before Start nothing drains it, so writes stall
        // once capacity is reached.
        await _inputToDedup.Writer.WriteAsync(block, ct);
    }

    public void CompleteInput()
    {
        // Unlike TryComplete, this throws if the writer was already completed.
        _inputToDedup.Writer.Complete();
    }

    public async Task WaitForCompletionAsync()
    {
        var tasks = new List<Task>();
        if (_dedupTask != null) tasks.Add(_dedupTask);
        if (_compressTask != null) tasks.Add(_compressTask);
        if (_encryptTask != null) tasks.Add(_encryptTask);

        // WhenAll rethrows a stage failure, in which case the summary below is not logged; with
        // Start never called the list is empty and this returns at once.
        await Task.WhenAll(tasks);

        _log.Agent(
            $"[Pipeline] Done — blocks={_blocksProcessed}, deduped={_blocksDeduplicated}, " +
            $"inBytes={_bytesBeforeDedup}, outBytes={_bytesEncryptedTotal}, " +
            $"dedupRatio={DedupRatio:P1}, compressRatio={CompressionRatio:P1}");
    }

    public long BlocksProcessed => Interlocked.Read(ref _blocksProcessed);
    public long BlocksDeduplicated => Interlocked.Read(ref _blocksDeduplicated);
    public long BytesBeforeDedup => Interlocked.Read(ref _bytesBeforeDedup);
    public long BytesAfterDedup => Interlocked.Read(ref _bytesAfterDedup);
    public long BytesEncrypted => Interlocked.Read(ref _bytesEncryptedTotal);

    public double DedupRatio
    {
        get
        {
            var before = Interlocked.Read(ref _bytesBeforeDedup);
            var after = Interlocked.Read(ref _bytesAfterDedup);
            // Fraction of input bytes removed as duplicates, e.g. 1000 bytes in and 400 unique
            // gives 1 - 400/1000 = 0.6.
            return before > 0 ? 1.0 - (double)after / before : 0;
        }
    }

    public double CompressionRatio
    {
        get
        {
            var before = Interlocked.Read(ref _bytesAfterDedup);
            var after = Interlocked.Read(ref _bytesCompressedTotal);
            // Measured against unique bytes only, e.g. 400 unique bytes compressed to 100 gives 1
            // - 100/400 = 0.75.
            return before > 0 ? 1.0 - (double)after / before : 0;
        }
    }

    private async Task RunDedupStageAsync(CancellationToken ct)
    {
        // Cancellation and writes to an already-completed channel end the stage without error; any
        // other exception is logged and rethrown.
        try
        {
            // Loop ends once the input is completed and empty, which happens after CompleteInput
            // or DisposeAsync.
            await foreach (var block in _inputToDedup.Reader.ReadAllAsync(ct))
            {
                await _throttle.WaitIfPausedAsync(ct);

                Interlocked.Increment(ref _blocksProcessed);
                Interlocked.Add(ref _bytesBeforeDedup, block.OriginalSize);

                // A known hash marks the block duplicate; its bytes are excluded from
                // _bytesAfterDedup and it is never compressed or encrypted.
                if (_dedup.Exists(block.Hash))
                {
                    block.IsDuplicate = true;
                    _dedup.TouchBlock(block.Hash);
                    Interlocked.Increment(ref _blocksDeduplicated);
                    // Duplicates bypass the later stages, so they can reach the output ahead of
                    // earlier unique blocks still being compressed or encrypted.
                    await _encryptToUpload.Writer.WriteAsync(block, ct);
                }
                else
                {
                    Interlocked.Add(ref _bytesAfterDedup, block.OriginalSize);
                    await _dedupToCompress.Writer.WriteAsync(block, ct);
                }

                // Each stage applies the throttle's delay after every block it handles.
                if (_throttle.InterBlockDelayMs > 0)
                    await Task.Delay(_throttle.InterBlockDelayMs, ct);
            }
        }
        catch (OperationCanceledException) { }
        catch (ChannelClosedException) { }
        catch (Exception ex)
        {
            _log.Error($"[Pipeline] Dedup stage error: {ex.Message}");
            // Passes the failure to the compress stage's reader; the finally block's TryComplete
            // and TrySetResult then do nothing because both are already set.
            _dedupToCompress.Writer.TryComplete(ex);
            _dedupDone.TrySetException(ex);
            throw;
        }
        finally { _dedupToCompress.Writer.TryComplete(); _dedupDone.TrySetResult(); }
    }

    private async Task RunCompressStageAsync(CancellationToken ct)
    {
        try
        {
            await foreach (var block in _dedupToCompress.Reader.ReadAllAsync(ct))
            {
                await _throttle.WaitIfPausedAsync(ct);

                _compressor.Compress(block);
                // CompressedSize is read after Compress has filled it on the block.
                Interlocked.Add(ref _bytesCompressedTotal, block.CompressedSize);

                await _compressToEncrypt.Writer.WriteAsync(block, ct);

                if (_throttle.InterBlockDelayMs > 0)
                    await Task.Delay(_throttle.InterBlockDelayMs, ct);
            }
        }
        catch (OperationCanceledException) { }
        catch (ChannelClosedException) { }
        catch (Exception ex)
        {
            _log.Error($"[Pipeline] Compress stage error: {ex.Message}");
            _compressToEncrypt.Writer.TryComplete(ex);
            throw;
        }
        finally { _compressToEncrypt.Writer.TryComplete(); }
    }

    private async Task RunEncryptStageAsync(CancellationToken ct)
    {
        try
        {
            await foreach (var block in _compressToEncrypt.Reader.ReadAllAsync(ct))
            {
                await _throttle.WaitIfPausedAsync(ct);

                _encryptor.Encrypt(block);
                // EncryptedSize is summed after Encrypt; duplicate blocks never add to this total.
                Interlocked.Add(ref _bytesEncryptedTotal, block.EncryptedSize);

                await _encryptToUpload.Writer.WriteAsync(block, ct);

                if (_throttle.InterBlockDelayMs > 0)
                    await Task.Delay(_throttle.InterBlockDelayMs, ct);
            }
        }
        catch (OperationCanceledException) { }
        catch (ChannelClosedException) { }
        catch (Exception ex)
        {
            _log.Error($"[Pipeline] Encrypt stage error: {ex.Message}");
            _encryptToUpload.Writer.TryComplete(ex);
            throw;
        }
        finally { _encryptToUpload.Writer.TryComplete(); }
    }

    public async ValueTask DisposeAsync()
    {
        // Completing every writer ends each stage loop once drained, and setting _dedupDone keeps
        // the encrypt task from waiting on a dedup stage that never started.
        _inputToDedup.Writer.TryComplete();
        _dedupToCompress.Writer.TryComplete();
        _compressToEncrypt.Writer.TryComplete();
        _encryptToUpload.Writer.TryComplete();
        _dedupDone.TrySetResult();

        try
        {
            // Each stage gets up to five seconds; only timeouts are caught, so a faulted stage's
            // exception propagates from DisposeAsync.
            if (_dedupTask != null)
                await _dedupTask.WaitAsync(TimeSpan.FromSeconds(5));
            if (_compressTask != null)
                await _compressTask.WaitAsync(TimeSpan.FromSeconds(5));
            if (_encryptTask != null)
                await _encryptTask.WaitAsync(TimeSpan.FromSeconds(5));
        }
        catch (TimeoutException)
        {
            _log.Error("[Pipeline] Stages did not drain within timeout");
        }
    }
}
