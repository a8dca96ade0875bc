namespace AlriVio.Agent.Core.Guards;

/// <summary>
/// What kind of signal a guard event represents. The kind drives the
/// scoring matrix and the auto-response decision — see
/// <see cref="GuardSeverity"/> for how the kind/tier pairing computes
/// a severity.
/// </summary>
public enum GuardEventKind
{
    /// <summary>
    /// A decoy file in the Canary Engine's placement set was written,
    /// renamed, or deleted. Tier-1 hard trigger; score is always
    /// Critical.
    /// </summary>
    CanaryTouched,

    /// <summary>
    /// More than <see cref="GuardConfig.BulkChangeThreshold"/> file
    /// modifications observed in the rolling window. Tier-1
    /// hard trigger; score is always Critical.
    /// </summary>
    BulkChange,

    /// <summary>
    /// A single file matching <see cref="GuardConfig.SuspiciousExtensions"/>
    /// was modified by a non-trusted process. Tier-2 contextual;
    /// escalates with simultaneous bulk change or canary touch.
    /// </summary>
    SuspiciousExtension,

    /// <summary>
    /// Process wrote high-entropy data (typical of encrypted files)
    /// to a previously low-entropy path. Tier-2 contextual.
    /// </summary>
    HighEntropyWrite,

    /// <summary>
    /// A VSS shadow copy was deleted. Tier-1 hard trigger; Critical.
    /// </summary>
    SnapshotDeleted,

    /// <summary>
    /// A user-land process tried to launch a known-suspicious child
    /// (powershell, vssadmin, cipher, …) with the kind of flags
    /// ransomware uses. Tier-2; corroborates canary or bulk-change.
    /// </summary>
    SuspiciousProcessLaunched,

    /// <summary>
    /// A trusted security service (Windows Defender, AMSI) was
    /// stopped or disabled. Tier-1 hard trigger; Critical.
    /// </summary>
    ServiceTampered,

    /// <summary>
    /// File-system traffic from a single process looks like share
    /// enumeration or worm propagation.
    /// </summary>
    LateralMovement,

    /// <summary>
    /// Server told us to suspend (or resume). Synthesised by the
    /// heartbeat handler — never produced by a guard.
    /// </summary>
    ResponseTriggered,

    /// <summary>
    /// Operator manually requested suspend from the console — for
    /// cases where the guards didn't fire but staff is investigating.
    /// </summary>
    ManualSuspendRequested,
}
