/*
 * Stores update-run records in a SQLite table and reads them back as UpdateRun objects. Each
 * public method opens its own connection, runs one parameterized statement and disposes everything
 * before returning, so no connection state carries over between calls. CreateSchemaIfNeeded must
 * run before the other methods on a fresh database, since they assume the update_runs table
 * exists. Timestamps are stored as round-trip ("O") text and parsed back with RoundtripKind, and
 * outcomes are stored as their integer enum values.
 */
using Microsoft.Data.Sqlite;
using AlriVio.Agent.Updater.Models;

namespace AlriVio.Agent.Updater.Service;

/// <summary>
/// SQLite-backed persistence for <see cref="UpdateRun"/> records in the
/// <c>update_runs</c> table. Connection per call.
/// </summary>
public sealed class StateStore
{
    private readonly string _connectionString;

    public StateStore(string dbPath)
    {
        // GetDirectoryName returns an empty string for a bare file name such as "state.db", in
        // which case the file goes in the current directory and no folder is created.
        var dir = Path.GetDirectoryName(dbPath);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        // ReadWriteCreate creates the database file on first open if it does not exist.
        _connectionString = $"Data Source={dbPath};Mode=ReadWriteCreate;Cache=Shared";
    }

    /// <summary>Idempotent — creates the table only if it doesn't exist.</summary>
    public void CreateSchemaIfNeeded()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS update_runs (
                id TEXT PRIMARY KEY,
                target_version TEXT NOT NULL,
                from_version TEXT,
                source_manifest_sha256 TEXT,
                started_at_utc TEXT NOT NULL,
                finished_at_utc TEXT,
                outcome INTEGER NOT NULL DEFAULT 0,
                rollback_reason TEXT
            );
            CREATE INDEX IF NOT EXISTS idx_update_runs_outcome_started
                ON update_runs (outcome, started_at_utc DESC);
        """;
        cmd.ExecuteNonQuery();
    }

    public void InsertRun(UpdateRun run)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            INSERT INTO update_runs
                (id, target_version, from_version, source_manifest_sha256,
                 started_at_utc, finished_at_utc, outcome, rollback_reason)
            VALUES
                ($id, $target, $from, $sha, $started, $finished, $outcome, $rb);
        """;
        // Id is the primary key, so inserting a run whose Id already exists fails with a SQLite
        // constraint error instead of overwriting the row.
        cmd.Parameters.AddWithValue("$id", run.Id);
        cmd.Parameters.AddWithValue("$target", run.TargetVersion);
        // Null optional values are passed as DBNull so the column receives SQL NULL.
        cmd.Parameters.AddWithValue("$from", (object?)run.FromVersion ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$sha", (object?)run.SourceManifestSha256 ?? DBNull.Value);
        // Start times are saved as "O" text; values of the same DateTimeKind have the same
        // fixed-width layout, so sorting the text sorts them by time.
        cmd.Parameters.AddWithValue("$started", run.StartedAtUtc.ToString("O"));
        cmd.Parameters.AddWithValue("$finished", run.FinishedAtUtc?.ToString("O") ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$outcome", (int)run.Outcome);
        cmd.Parameters.AddWithValue("$rb", (object?)run.RollbackReason ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    public UpdateRun? GetById(string id)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM update_runs WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", id);
        using var reader = cmd.ExecuteReader();
        return reader.Read() ? Map(reader) : null;
    }

    /// <summary>
    /// Sets the outcome, finish time and rollback reason in one statement; an id with no matching
    /// row changes nothing and raises no error.
    /// </summary>
    public void UpdateOutcome(string id, UpdateOutcome outcome, DateTime finishedAtUtc, string? rollbackReason)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            UPDATE update_runs
               SET outcome = $outcome,
                   finished_at_utc = $finished,
                   rollback_reason = $rb
             WHERE id = $id;
        """;
        cmd.Parameters.AddWithValue("$id", id);
        cmd.Parameters.AddWithValue("$outcome", (int)outcome);
        cmd.Parameters.AddWithValue("$finished", finishedAtUtc.ToString("O"));
        cmd.Parameters.AddWithValue("$rb", (object?)rollbackReason ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns the row with the greatest started_at_utc text for this outcome, or null when none
    /// exists; for example, of two Succeeded-style runs started at 09:00 and 10:00 on the same day,
    /// the 10:00 run is returned.
    /// </summary>
    public UpdateRun? GetLatestByOutcome(UpdateOutcome outcome)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT * FROM update_runs
             WHERE outcome = $outcome
             ORDER BY started_at_utc DESC
             LIMIT 1;
        """;
        cmd.Parameters.AddWithValue("$outcome", (int)outcome);
        using var reader = cmd.ExecuteReader();
        return reader.Read() ? Map(reader) : null;
    }

    private SqliteConnection Open()
    {
        var conn = new SqliteConnection(_connectionString);
        conn.Open();
        return conn;
    }

    /// <summary>
    /// Columns are looked up by name rather than position, so the order SELECT * returns them in
    /// does not matter; each nullable column is checked with IsDBNull before reading.
    /// </summary>
    private static UpdateRun Map(SqliteDataReader r)
    {
        return new UpdateRun(
            Id: r.GetString(r.GetOrdinal("id")),
            TargetVersion: r.GetString(r.GetOrdinal("target_version")),
            FromVersion: r.IsDBNull(r.GetOrdinal("from_version")) ? null : r.GetString(r.GetOrdinal("from_version")),
            SourceManifestSha256: r.IsDBNull(r.GetOrdinal("source_manifest_sha256")) ? null : r.GetString(r.GetOrdinal("source_manifest_sha256")),
            StartedAtUtc: DateTime.Parse(r.GetString(r.GetOrdinal("started_at_utc")), null, System.Globalization.DateTimeStyles.RoundtripKind),
            FinishedAtUtc: r.IsDBNull(r.GetOrdinal("finished_at_utc")) ? null : DateTime.Parse(r.GetString(r.GetOrdinal("finished_at_utc")), null, System.Globalization.DateTimeStyles.RoundtripKind),
            Outcome: (UpdateOutcome)r.GetInt32(r.GetOrdinal("outcome")),
            RollbackReason: r.IsDBNull(r.GetOrdinal("rollback_reason")) ? null : r.GetString(r.GetOrdinal("rollback_reason"))
        );
    }
}
