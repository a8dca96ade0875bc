namespace AlriVio.BackupEngine.Pipeline;

using AlriVio.Agent.Common;
using AlriVio.BackupEngine.Models;

/// <summary>
/// Assembles all pipeline components from a job definition.
/// Creates shared resources (Bloom filter, dedup index) once per job,
/// then wires them into the orchestrator's worker tasks.
/// </summary>
public sealed class PipelineFactory
{
    private readonly Logger _log = Logger.Instance;

    /// <summary>
    /// Create and wire all pipeline components for a standard VSS/SCAN job.
    /// The caller is responsible for running the stages (scanner, orchestrator).
    /// </summary>
    public PipelineComponents Build(JobDefinition job, ThrottleState throttle, string? dedupDbPath = null)
    {
        // A caller-supplied path overrides the default index location, for example in tests.
        dedupDbPath ??= Constants.BackupDedupIndexPath;

        // Content-aware profile based on backup type
        var profile = ContentProfile.ForBackupType(job.BackupType);
        // The sizes are shown in KB for the minimum and in MB for the average and maximum, so
        // integer division truncates the MB figures below 1 MB to 0.
        _log.Agent($"[PipelineFactory] Using profile: {profile.Name} " +
            $"(chunk {profile.MinChunkSize / 1024}KB-{profile.AvgChunkSize / 1048576}MB-{profile.MaxChunkSize / 1048576}MB, " +
            $"channel capacity={profile.ChannelCapacity})");

        // Shared resources: one Bloom filter + one dedup index per job
        var bloom = new BloomFilter(10485760, 7);
        var dedup = new DedupIndex(dedupDbPath, bloom);
        _log.Agent($"[PipelineFactory] DedupIndex opened: {dedup.BlockCount} existing blocks, Bloom FPR={bloom.EstimatedFalsePositiveRate:P4}");

        // Per-component configuration — pass content profile to chunker
        var chunker = new CDCChunker(profile);
        var compressor = new Compressor(job.CompressionEnabled);

        // Encryption key priority:
        //   1. BlockEncryptionKey
        //   2. EncryptionKey (legacy)
        // useAad: true — bind block hashes as AES-GCM AAD so backup blocks cannot be swapped between jobs
        // hkdfSalt: generate random salt for client_password mode; other modes use fixed salt for compat
        var encKeyBase64 = !string.IsNullOrEmpty(job.BlockEncryptionKey)
            ? job.BlockEncryptionKey
            : job.EncryptionKey;
        // Only client_password mode gets a fresh random salt per job; all other modes pass null,
        // which selects the fixed salt.
        var kdfSalt = job.EncryptionMode == "client_password"
            ? Encryptor.GenerateRandomSaltBase64()
            : null; // null = fixed salt for compat with other modes
        // AAD binding ties each ciphertext to its block hash, so a block decrypted under a
        // different hash fails authentication.
        var encryptor = new Encryptor(job.EncryptionMode, encKeyBase64, kdfSalt, useAad: true);
        _log.Agent($"[PipelineFactory] Encryption: {job.EncryptionMode} (enabled={encryptor.IsEnabled}, " +
            $"keySource={(string.IsNullOrEmpty(job.BlockEncryptionKey) ? "legacy" : "blockEncryptionKey")}, " +
            $"aadBound=true, salt={(kdfSalt != null ? "random" : "n/a")})");

        // Orchestrator wires all stages
        var orchestrator = new PipelineOrchestrator(dedup, compressor, encryptor, throttle, profile);

        return new PipelineComponents
        {
            Bloom = bloom,
            Dedup = dedup,
            Chunker = chunker,
            Compressor = compressor,
            Encryptor = encryptor,
            Orchestrator = orchestrator,
            Profile = profile
        };
    }

    /// <summary>
    /// Build a ImagePipeline for full_image backup type.
    /// Returns null if the job is not a full_image job.
    /// </summary>
    public static ImagePipeline? CreatePipeline(JobDefinition job, Action<string, object>? sendPipeMessage = null)
    {
        // Only an exact, case-sensitive "full_image" match gets an image pipeline; every other
        // type returns null.
        if (job.BackupType == "full_image")
            return new ImagePipeline(job, sendPipeMessage);
        return null;
    }

    /// <summary>Bundle of pipeline components created by Build().</summary>
    public sealed class PipelineComponents : IAsyncDisposable
    {
        public required BloomFilter Bloom { get; init; }
        public required DedupIndex Dedup { get; init; }
        public required CDCChunker Chunker { get; init; }
        public required Compressor Compressor { get; init; }
        public required Encryptor Encryptor { get; init; }
        public required PipelineOrchestrator Orchestrator { get; init; }
        public required ContentProfile Profile { get; init; }

        /// <summary>
        /// The orchestrator is disposed first because its workers still use the dedup index.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await Orchestrator.DisposeAsync();
            Dedup.Dispose();
        }
    }
}
