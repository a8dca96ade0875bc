/*
 * Keeps a SQLite-backed record of which block hashes have already been stored, along with each
 * block's size, first/last-seen timestamps and reference count, and saves the last USN position
 * per volume. A Bloom filter sits in front of the blocks table: it is filled from every stored
 * hash at construction, gets each new hash in InsertBlock, and is rebuilt in MaybeGrowBloom or
 * RebuildBloom. Exists consults the filter first and touches the database only on a possible hit.
 * The four cached commands share one connection and their parameter objects, so every
 * bind-and-execute on them happens under _lock.
 */
using System.Data;
using Microsoft.Data.Sqlite;
using AlriVio.Agent.Common;

namespace AlriVio.BackupEngine.Pipeline;

public sealed class DedupIndex : IDisposable
{
    private readonly SqliteConnection _db;
    private readonly BloomFilter _bloom;
    private readonly SqliteCommand _cmdLookup;
    private readonly SqliteCommand _cmdInsert;
    private readonly SqliteCommand _cmdUpdateLastSeen;
    private readonly SqliteCommand _cmdIncrementRef;
    private readonly object _lock = new();
    private readonly Logger _log = Logger.Instance;

    // Bloom filter false-positive-rate monitoring.
    // Every N inserts we sample the FPR and, on violation, double the filter (capped).
    private int _insertsSinceFprCheck;
    /// <summary>
    /// The false-positive rate is sampled once per 10,000 inserts, counted across all threads.
    /// </summary>
    private const int FprCheckInterval = 10_000;
    /// <summary>
    /// A measured rate of 1% or higher triggers growth.
    /// </summary>
    private const double FprGrowThreshold = 0.01;
    /// <summary>
    /// Cap of 83,886,080 bytes; growth stops once the filter reaches it.
    /// </summary>
    private const int MaxBloomSizeBytes = 80 * 1024 * 1024;

    public DedupIndex(string dbPath, BloomFilter bloom)
    {
        _bloom = bloom;
        // The database is opened once and stays open until Dispose; every command in the class
        // runs on this single connection.
        _db = new SqliteConnection($"Data Source={dbPath}");
        _db.Open();

        // Performance pragmas
        Execute("PRAGMA journal_mode=WAL;");
        // FULL makes SQLite sync on each commit, trading write speed for durability of index rows.
        Execute("PRAGMA synchronous=FULL;");
        // A negative cache_size is read by SQLite as KiB rather than pages.
        Execute("PRAGMA cache_size=-8192;"); // 8MB cache
        Execute("PRAGMA temp_store=MEMORY;");

        // One row per distinct hash. A new row starts with ref_count 1 and first_seen equal to
        // last_seen.
        Execute(@"
            CREATE TABLE IF NOT EXISTS blocks (
                hash       TEXT PRIMARY KEY,
                size       INTEGER NOT NULL,
                first_seen TEXT NOT NULL,
                last_seen  TEXT NOT NULL,
                ref_count  INTEGER DEFAULT 1
            );
        ");
        // Holds one row per volume, and SaveUsnState overwrites it in place.
        Execute(@"
            CREATE TABLE IF NOT EXISTS usn_state (
                volume_guid TEXT PRIMARY KEY,
                journal_id  TEXT NOT NULL,
                last_usn    INTEGER NOT NULL,
                updated_at  TEXT NOT NULL
            );
        ");

        // Commands are prepared once and reused; each call only rebinds parameter values.
        _cmdLookup = _db.CreateCommand();
        _cmdLookup.CommandText = "SELECT size FROM blocks WHERE hash = $hash";
        _cmdLookup.Parameters.Add("$hash", SqliteType.Text);

        _cmdInsert = _db.CreateCommand();
        _cmdInsert.CommandText = @"
            INSERT OR IGNORE INTO blocks (hash, size, first_seen, last_seen, ref_count)
            VALUES ($hash, $size, $now, $now, 1)";
        _cmdInsert.Parameters.Add("$hash", SqliteType.Text);
        _cmdInsert.Parameters.Add("$size", SqliteType.Integer);
        _cmdInsert.Parameters.Add("$now", SqliteType.Text);

        _cmdUpdateLastSeen = _db.CreateCommand();
        _cmdUpdateLastSeen.CommandText = "UPDATE blocks SET last_seen = $now WHERE hash = $hash";
        _cmdUpdateLastSeen.Parameters.Add("$hash", SqliteType.Text);
        _cmdUpdateLastSeen.Parameters.Add("$now", SqliteType.Text);

        _cmdIncrementRef = _db.CreateCommand();
        _cmdIncrementRef.CommandText = "UPDATE blocks SET ref_count = ref_count + 1 WHERE hash = $hash";
        _cmdIncrementRef.Parameters.Add("$hash", SqliteType.Text);

        // Seeding the filter from existing rows keeps Exists from wrongly answering "no" for
        // blocks stored in earlier runs.
        LoadBloomFromDb();
    }

    public bool Exists(string hash)
    {
        // A Bloom filter never reports a false negative, so a "no" here is final; a "yes" may be a
        // false positive and must be confirmed by the row lookup below.
        // All cached commands share one connection and mutable parameter objects, so binding and
        // executing must happen under the same lock.
        lock (_lock)
        {
            if (!_bloom.MayContain(hash))
                return false;

            _cmdLookup.Parameters["$hash"].Value = hash;
            // ExecuteScalar yields null when no row matches. Because size is NOT NULL, any
            // matching row gives a non-null value.
            return _cmdLookup.ExecuteScalar() is not null;
        }
    }

    public void InsertBlock(string hash, int sizeBytes)
    {
        // The timestamp is taken before the lock, so it can be slightly earlier than the actual
        // write. The round-trip "O" format stores ISO 8601 text.
        var now = DateTime.UtcNow.ToString("O");

        lock (_lock)
        {
            _cmdInsert.Parameters["$hash"].Value = hash;
            _cmdInsert.Parameters["$size"].Value = sizeBytes;
            _cmdInsert.Parameters["$now"].Value = now;
            // For a hash that already exists, OR IGNORE leaves its size, timestamps and ref_count
            // untouched. The hash is still added to the filter.
            _cmdInsert.ExecuteNonQuery();

            _bloom.Add(hash);
        }

        // Periodic FPR check — every FprCheckInterval inserts. Interlocked because
        // inserts may come from several threads.
        if (Interlocked.Increment(ref _insertsSinceFprCheck) >= FprCheckInterval)
        {
            // The counter is reset before the check runs. For example, the 10,000th insert resets
            // it to 0 and then calls MaybeGrowBloom.
            Interlocked.Exchange(ref _insertsSinceFprCheck, 0);
            MaybeGrowBloom();
        }
    }

    /// <summary>
    /// Doubles the Bloom filter when its measured FPR exceeds the threshold, capped
    /// at <see cref="MaxBloomSizeBytes"/>, then reloads it from the database.
    /// </summary>
    private void MaybeGrowBloom()
    {
        // The resize and reload below run under _lock, so they cannot overlap with lookups or Add
        // calls from other threads.
        var fpr = _bloom.EstimatedFalsePositiveRate;
        if (fpr < FprGrowThreshold) return;

        if (_bloom.SizeBytes >= MaxBloomSizeBytes)
        {
            _log.Agent($"[DedupIndex] Bloom FPR {fpr:P4} >= {FprGrowThreshold:P2} but already at max size ({_bloom.SizeBytes / 1048576}MB); not growing further");
            return;
        }

        // Example: a 48 MB filter would double to 96 MB, but is capped at 80 MB.
        var newSize = Math.Min(_bloom.SizeBytes * 2, MaxBloomSizeBytes);
        _log.Agent($"[DedupIndex] Bloom FPR {fpr:P4} >= {FprGrowThreshold:P2}; growing {_bloom.SizeBytes / 1048576}MB → {newSize / 1048576}MB and rebuilding");
        lock (_lock)
        {
            _bloom.Resize(newSize);
            // Every hash in blocks is added again to the resized filter.
            LoadBloomFromDb();
        }
    }

    /// <summary>
    /// Records another reference to an existing block. If the hash has no row, both UPDATEs match
    /// nothing and nothing changes.
    /// </summary>
    public void TouchBlock(string hash)
    {
        var now = DateTime.UtcNow.ToString("O");
        lock (_lock)
        {
            _cmdUpdateLastSeen.Parameters["$hash"].Value = hash;
            _cmdUpdateLastSeen.Parameters["$now"].Value = now;
            _cmdUpdateLastSeen.ExecuteNonQuery();

            _cmdIncrementRef.Parameters["$hash"].Value = hash;
            _cmdIncrementRef.ExecuteNonQuery();
        }
    }

    public long BlockCount
    {
        get
        {
            using var cmd = _db.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM blocks";
            // COUNT(*) returns 0 on an empty table, so the fallback is rarely reached.
            return (long)(cmd.ExecuteScalar() ?? 0L);
        }
    }

    public long TotalSizeBytes
    {
        get
        {
            using var cmd = _db.CreateCommand();
            // SUM over zero rows is NULL, so COALESCE turns an empty table into 0.
            cmd.CommandText = "SELECT COALESCE(SUM(size), 0) FROM blocks";
            return (long)(cmd.ExecuteScalar() ?? 0L);
        }
    }

    /// <summary>
    /// Returns null when the volume has no saved row.
    /// </summary>
    public (string JournalId, long LastUsn)? GetUsnState(string volumeGuid)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "SELECT journal_id, last_usn FROM usn_state WHERE volume_guid = $guid";
        cmd.Parameters.AddWithValue("$guid", volumeGuid);

        using var reader = cmd.ExecuteReader();
        if (!reader.Read()) return null;
        return (reader.GetString(0), reader.GetInt64(1));
    }

    public void SaveUsnState(string volumeGuid, string journalId, long lastUsn)
    {
        using var cmd = _db.CreateCommand();
        // This is an upsert: the first save inserts a row, and later saves replace the journal id,
        // USN and time.
        cmd.CommandText = @"
            INSERT INTO usn_state (volume_guid, journal_id, last_usn, updated_at)
            VALUES ($guid, $jid, $usn, $now)
            ON CONFLICT(volume_guid) DO UPDATE SET
                journal_id = excluded.journal_id,
                last_usn   = excluded.last_usn,
                updated_at = excluded.updated_at";
        cmd.Parameters.AddWithValue("$guid", volumeGuid);
        cmd.Parameters.AddWithValue("$jid", journalId);
        cmd.Parameters.AddWithValue("$usn", lastUsn);
        cmd.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("O"));
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Runs VACUUM on the dedup index database if its file size exceeds the given
    /// threshold. VACUUM rebuilds the database file to reclaim space from deleted pages.
    /// </summary>
    public void VacuumIfNeeded(long thresholdBytes)
    {
        var fileInfo = new FileInfo(_db.DataSource ?? "");
        // Nothing happens if the file is missing or smaller than the threshold.
        if (!fileInfo.Exists || fileInfo.Length < thresholdBytes)
            return;

        _log.Agent($"[DedupIndex] Vacuuming database ({fileInfo.Length / 1048576L}MB > {thresholdBytes / 1048576L}MB threshold)");
        Execute("VACUUM;");
    }

    public void RebuildBloom()
    {
        // Clearing before reloading leaves the filter holding only hashes currently in the blocks
        // table.
        _bloom.Clear();
        LoadBloomFromDb();
    }

    /// <summary>
    /// The transaction belongs to the shared connection, so statements run through this instance
    /// before commit join it.
    /// </summary>
    public SqliteTransaction BeginTransaction() => _db.BeginTransaction();

    /// <summary>
    /// The cached commands are disposed before the connection they were created on.
    /// </summary>
    public void Dispose()
    {
        _cmdLookup.Dispose();
        _cmdInsert.Dispose();
        _cmdUpdateLastSeen.Dispose();
        _cmdIncrementRef.Dispose();
        _db.Dispose();
    }

    private void Execute(string sql)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Reads every hash with a single query. The log line is skipped when the table is empty.
    /// </summary>
    private void LoadBloomFromDb()
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "SELECT hash FROM blocks";
        using var reader = cmd.ExecuteReader();

        int count = 0;
        while (reader.Read())
        {
            _bloom.Add(reader.GetString(0));
            count++;
        }

        if (count > 0)
            _log.Agent($"[DedupIndex] Loaded {count} hashes into Bloom filter (FPR: {_bloom.EstimatedFalsePositiveRate:P4})");
    }
}
