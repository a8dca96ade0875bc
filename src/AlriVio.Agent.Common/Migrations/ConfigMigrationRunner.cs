using System.Text.Json;

namespace AlriVio.Agent.Common.Migrations;

/// <summary>
/// Central ordered registry of the agent's ONE-SHOT persisted-schema migrations, applied by
/// <see cref="ConfigMigrationRunner"/>, which persists a marker so they never re-run.
/// </summary>
/// <remarks>
/// <para>
/// This is the <b>config/migration pattern</b> — the long-term answer to the
/// Windows→cross-platform refactor breaking existing on-disk INSTALLS by migrating files
/// mid-refactor. It backs up the deferred extraction-parity safety-net item.
/// </para>
/// <para>
/// <b>It forbids startup-tail "clean up every boot" patches.</b> The agent is a persistent
/// Windows service, so any <c>DeleteValue</c>/<c>File.Delete</c> that lives in a hot, every-boot
/// setup path permanently taxes non-target boots and can crater startup on consumer-plugin /
/// GPO-heavy estates. So every failure-isolation cleanup belongs
/// *here* instead: each migration runs <b>at most once per install</b>, recorded in the
/// persisted marker <c>state\config-schema-version.json</c>.
/// </para>
/// <para>
/// <b>How a new migration ships safely</b> (never a hot-path edit):
/// <list type="number">
/// <item><description>Append a <see cref="IConfigMigration"/> implementation; assign it a new,
/// strictly-increasing <c>Id</c>. Never change a shipped migration or reuse/renumber an id.</description></item>
/// <item><description>Register it in this registry.</description></item>
/// <item><description>Ship it via a <b>normal service restart</b> (the daily
/// <c>astrocyte.scheduled-check</c> self-repair restarts a broken/stopped service, so the
/// migration runs within ~24h even if a staged update is never explicitly applied).</description></item>
/// </list>
/// </para>
/// <para>
/// <b>Failure/retry semantics:</b> the marker is advanced ONLY after a migration's
/// <see cref="IConfigMigration.Apply"/> succeeds, and the runner stops at the first failure.
/// A failed migration is therefore retried on the next restart. Migrations must be
/// idempotent (ready-state no-op) and transient-failure-tolerant so the retry converges.
/// </para>
/// </remarks>
public static class ConfigMigrationRegistry
{
    /// <summary>
    /// The v2 (cross-platform) migration set, in ascending <see cref="IConfigMigration.Id"/>
    /// order. Empty at harness creation: the runner + marker are plumbed but no migration ships
    /// yet. The old-shape-install one-shot migrations land later under the restart-daily /
    /// single-migration-per-release scheme.
    /// </summary>
    public static readonly IReadOnlyList<IConfigMigration> Migrations = new IConfigMigration[0];
}

/// <summary>
/// Applies every pending <see cref="IConfigMigration"/> exactly once per install, in
/// ascending <see cref="IConfigMigration.Id"/> order, persisting progress to a marker file in
/// the agent state directory.
/// </summary>
/// <remarks>
/// <para>
/// Lives in <c>AlriVio.Agent.Common</c> (cross-platform, no Windows-ism) so the v2 service
/// can call it. The Windows/macOS host owns the concrete registry + the state-dir path, passes
/// both into this class, and calls <see cref="Run"/> once at startup before the agent loop —
/// so the runner is unit-testable with a fake registry + fake dir, no host required (same
/// dependency-injection pattern as <c>PortableModeMigration</c>).
/// </para>
/// <para>
/// Marker file <c>&lt;stateDir&gt;\config-schema-version.json</c>:
/// <code>{"SchemaVersion": 0, "UpdatedAt": "2026-05-08T00:00:00Z"}</code>
/// A missing/unreadable marker is treated as version <c>0</c> (nothing applied), which also
/// makes <i>every</i> migration run on the first boot of a legacy install that already has an
/// un-migrated old-shape file.
/// </para>
/// </remarks>
public sealed class ConfigMigrationRunner
{
    /// <summary>Marker file name, written under the agent state directory.</summary>
    public const string MarkerFileName = "config-schema-version.json";

    // Internal bookkeeping shape of the marker file; kept as a nested DTO to avoid a public
    // model merely to support the harness foundation.
    private sealed class Marker
    {
        /// <summary>
        /// Holds the Id of the last applied migration, not a count; Ids do not have to be
        /// consecutive.
        /// </summary>
        public int SchemaVersion { get; set; }
        public string? UpdatedAt { get; set; }
    }

    private readonly string _stateDir;
    private readonly IReadOnlyList<IConfigMigration> _migrations;
    private readonly Action<string>? _log;
    private readonly Action<string>? _logError;

    /// <param name="stateDir">Agent state directory (the one containing the identity file); the marker lives here.</param>
    /// <param name="migrations">Registered migrations (need not be sorted — the runner sorts by <c>Id</c>).</param>
    /// <param name="log">Optional informational logger.</param>
    /// <param name="logError">Optional error logger, invoked when a migration fails (the runner then stops).</param>
    public ConfigMigrationRunner(
        string stateDir,
        IReadOnlyList<IConfigMigration> migrations,
        Action<string>? log = null,
        Action<string>? logError = null)
    {
        _stateDir = stateDir;
        _migrations = migrations;
        _log = log;
        _logError = logError;
    }

    /// <summary>The marker file path inside the state directory.</summary>
    private string MarkerPath => Path.Combine(_stateDir, MarkerFileName);

    /// <summary>
    /// Marker value meaning "this migration has been applied". A missing, empty, or
    /// unreadable marker reads as <c>0</c> (nothing applied → every migration runs).
    /// </summary>
    public int ReadAppliedVersion()
    {
        try
        {
            if (!File.Exists(MarkerPath)) return 0;
            var json = File.ReadAllText(MarkerPath);
            // A JSON "null" document deserialises to null and so also reads as 0.
            return JsonSerializer.Deserialize<Marker>(json)?.SchemaVersion ?? 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Advance the marker to <paramref name="id"/> via an atomic write-then-rename, so a crash
    /// mid-write can never leave a truncated/corrupt marker. Written with default JSON options:
    /// <c>{"SchemaVersion":N,"UpdatedAt":"…"}</c>.
    /// </summary>
    private void WriteAppliedVersion(int id)
    {
        var marker = new Marker
        {
            SchemaVersion = id,
            UpdatedAt = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
        };
        var json = JsonSerializer.Serialize(marker);
        // A leftover .tmp file from a crash is simply overwritten by the next write.
        var tempPath = MarkerPath + ".tmp";
        File.WriteAllText(tempPath, json);
        // overwrite: true is needed because the marker already exists after the first migration.
        File.Move(tempPath, MarkerPath, overwrite: true);
    }

    /// <summary>
    /// Run every migration whose <see cref="IConfigMigration.Id"/> exceeds the persisted marker,
    /// in ascending order. Returns the marker value after processing (unchanged if no
    /// migrations were pending or all were already applied).
    /// </summary>
    /// <remarks>
    /// For each pending migration: call <see cref="IConfigMigration.Apply"/>, and on success
    /// advance + persist the marker. <i>Apply-then-advance</i> is delayed for crash-safety —
    /// if <c>Apply</c> throws, the marker stays put and the <i>whole</i> migration is retried
    /// next boot (so it must be ready-state-idempotent). If <c>Apply</c> succeeds but writing
    /// the marker throws, the loop also stops rather than proceeding to a later migration that
    /// might depend on the earlier one's side effect. A marker-write failure is only logged
    /// after the migration's work has already been applied; the foundation logger does not
    /// provide a severity argument, so keep the "applied, but marker failed" distinction in the
    /// message text. The runner stops at the first failure — a later migration never assumes an
    /// unapplied earlier one.
    /// </remarks>
    public int Run()
    {
        var applied = ReadAppliedVersion();
        // Migrations are sorted here, so registration order does not matter; two migrations with
        // the same Id would both run before either is recorded.
        foreach (var migration in _migrations.OrderBy(m => m.Id))
        {
            // Migrations are skipped by comparison with the highest applied Id, so a new migration
            // given an Id at or below the marker never runs.
            if (migration.Id <= applied) continue;          // already applied
            try
            {
                migration.Apply(_stateDir);
            }
            catch (Exception ex)
            {
                // Apply failed → marker NOT advanced → retried on the next boot.
                _logError?.Invoke(
                    $"[ConfigMigration] #{migration.Id} ({migration.Description}) failed; stopping at v{applied}: {ex.Message}");
                break;
            }

            try
            {
                WriteAppliedVersion(migration.Id);          // success → record
                // applied is advanced only after the marker has been written, so the returned
                // value always matches the file on disk.
                applied = migration.Id;
                _log?.Invoke($"[ConfigMigration] applied #{migration.Id}: {migration.Description}");
            }
            catch (Exception ex)
            {
                _logError?.Invoke(
                    $"[ConfigMigration] #{migration.Id} ({migration.Description}) applied but advancing the marker failed; will retry next boot (stopping at v{applied}): {ex.Message}");
                // Apply succeeded, but the marker write did not, so it will be retried next boot.
                // Stop regardless — never proceed to a later migration that might depend on this
                // one.
                break;
            }
        }

        // Returns the last Id recorded, or the starting marker value when nothing new was applied.
        return applied;
    }
}
