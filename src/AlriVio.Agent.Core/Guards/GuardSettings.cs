namespace AlriVio.Agent.Core.Guards;

/// <summary>
/// Tunable knobs for the ransomware guard. Defaults are conservative —
/// fewer false positives is more important than the fastest tripwire.
/// </summary>
public sealed class GuardSettings
{
    /// <summary>Directories to monitor. Caller is responsible for exclusions.</summary>
    public required IReadOnlyList<string> MonitoredRoots { get; init; }

    /// <summary>Where canary manifest state is persisted.</summary>
    public string CanaryStateFilePath { get; init; } =
        "/var/db/alrivio/guard/canaries.txt";

    /// <summary>Canary files per monitored root. Spread them across all roots.</summary>
    public int CanariesPerRoot { get; init; } = 2;

    /// <summary>Sliding window for bulk-change detection.</summary>
    public TimeSpan BulkChangeWindow { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>Distinct files touched within the window that count as "bulk".</summary>
    public int BulkChangeThreshold { get; init; } = 50;

    /// <summary>Score at which the guard declares an active attack.</summary>
    public int ScoringTripThreshold { get; init; } = 100;

    /// <summary>Half-life for decay of stale evidence — e.g. 10 min means a
    /// score halves every 10 min.</summary>
    public TimeSpan ScoringDecayHalfLife { get; init; } = TimeSpan.FromMinutes(10);

    /// <summary>FIM coalesce window — a single editor save may fan out to
    /// several events; collapse them.</summary>
    public TimeSpan FimCoalesceWindow { get; init; } = TimeSpan.FromMilliseconds(500);

    /// <summary>Whether to run Shannon entropy on modifications. Legitimately
    /// encrypted or compressed writes (your own backup writer, an archiver,
    /// etc.) can trip this.</summary>
    public bool CheckEntropy { get; init; } = true;

    /// <summary>If true, never actually kill processes. Log only. Useful for
    /// staging deployments.</summary>
    public bool DryRun { get; init; } = false;
}
