using System.Collections.Generic;

namespace AlriVio.BackupEngine.Models
{
    /// <summary>
    /// Restore-job payload sent over the named pipe when a restore is requested.
    /// Must round-trip through JSON with the manager's definition of the same type.
    /// </summary>
    public class RestoreJobDefinition
    {
        /// <summary>
        /// Correlates every PROGRESS, PHASE_CHANGE, JOB_COMPLETE and VERIFY_RESULT message this job
        /// sends back over the pipe.
        /// </summary>
        public string RestoreJobId { get; set; } = null!;
        public string DeploymentId { get; set; } = null!;
        /// <summary>
        /// Names the manifest to download; restore throws before touching storage when this is null
        /// or empty.
        /// </summary>
        public string ManifestJobId { get; set; } = null!;

        public string StorageType { get; set; } = "local"; // a StorageAdapterFactory provider: local, network, s3 (or aws), ...
        public string? StorageConfig { get; set; } // JSON-encoded storage configuration

        public string RestorePath { get; set; } = null!; // Target directory
        /// <summary>
        /// An empty list also restores everything. An entry matches a selected path when equal to
        /// it or below it, case-insensitive, with '/' and '\' treated alike.
        /// </summary>
        public List<string>? SelectedPaths { get; set; } // null = restore all

        /// <summary>
        /// Only the DACL is applied; owner, group and SACL pieces of the recorded descriptor are
        /// stripped first.
        /// </summary>
        public bool RestoreAcls { get; set; } = true;
        public bool RestoreAds { get; set; } = true;
        /// <summary>
        /// Skipped entirely when VerifyOnly is true, since that mode hashes downloaded blocks
        /// instead of files on disk.
        /// </summary>
        public bool VerifyChecksums { get; set; } = true;

        /// <summary>
        /// When true, phase-only: download manifest + walk blocks, record hashes, report progress/verify.
        /// No file writes. Default false preserves existing restore behavior.
        /// </summary>
        public bool VerifyOnly { get; set; } = false;

        /// <summary>
        /// Used for the manifest only when ManifestEncryptionKey is empty, and for blocks only when
        /// no block key could be unwrapped from the manifest header.
        /// </summary>
        public string? EncryptionKey { get; set; } // Key for block-level encryption (Base64)

        /// <summary>
        /// AES-256 key (Base64) for decrypting the MANIFEST. The agent wraps the block key under this key.
        /// If null, falls back to <see cref="EncryptionKey"/> for backward compat.
        /// </summary>
        public string? ManifestEncryptionKey { get; set; }

        /// <summary>
        /// One-shot direct restore into the original source paths instead of the RestorePath staging folder.
        /// </summary>
        public bool RestoreInPlace { get; set; } = false;

        /// <summary>
        /// When true and <see cref="RestoreInPlace"/> is false, every restored file is written
        /// DIRECTLY into <see cref="RestorePath"/> (the destination ROOT), ignoring its
        /// manifest-recorded source path. Used when individual files/folders are picked for
        /// download, so they land FLAT instead of re-creating their original deep paths.
        /// Filename collisions get a numeric suffix appended.
        /// </summary>
        public bool FlatRestore { get; set; } = false;
    }

    /// <summary>
    /// Message sent from Manager to Agent with restore job instructions.
    /// </summary>
    public class RestoreJobMessage
    {
        public string Type { get; set; } = "RESTORE_JOB";
        public RestoreJobDefinition Job { get; set; } = null!;
    }

    // ══════════════════════════════════════════════
    // Restore pipe messages (Agent → Manager / GUI)
    // ══════════════════════════════════════════════

    public struct RestoreProgressMessage
    {
        public string Type { get; set; }
        public string RestoreJobId { get; set; }
        public string? Phase { get; set; }
        public long? BytesRestored { get; set; }
        public int? FilesRestored { get; set; }
        public int? FilesTotal { get; set; }
        public int? EtaSeconds { get; set; }
    }

    /// <summary>
    /// Shape of the JOB_COMPLETE payload; RestoreJob sends an anonymous object with the same
    /// camel-case field names.
    /// </summary>
    public struct RestoreCompleteMessage
    {
        public string Type { get; set; }
        public string RestoreJobId { get; set; }
        public bool Success { get; set; }
        public long BytesRestored { get; set; }
        public int FilesRestored { get; set; }
        public int FilesFailed { get; set; }
        public List<RestoreFileError> FailedFiles { get; set; }
        public int DurationSeconds { get; set; }
    }

    /// <summary>
    /// Reason is either a fixed code such as "path_traversal_rejected" or an exception message.
    /// </summary>
    public struct RestoreFileError
    {
        public string Path { get; set; }
        public string Reason { get; set; }
    }

    /// <summary>
    /// Verify-restore completion message. Distinct from RestoreCompleteMessage
    /// so verify receipts can be rendered separately without inferring
    /// intent from the absence of bytes restored.
    /// </summary>
    public struct VerifyResultMessage
    {
        public string Type { get; set; } // "VERIFY_RESULT"
        public string RestoreJobId { get; set; }
        public string ManifestJobId { get; set; }
        public bool Success { get; set; }
        public int FilesChecked { get; set; }
        public int FilesFailed { get; set; }
        public long BlocksVerified { get; set; }
        public int DurationSeconds { get; set; }
        public List<RestoreFileError> FailedFiles { get; set; }
    }
}
