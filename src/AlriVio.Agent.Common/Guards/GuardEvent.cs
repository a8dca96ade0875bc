namespace AlriVio.Agent.Common.Guards;

/// <summary>
/// One detector signal on its way to the scoring engine (through <see cref="GuardEventBus"/>, or
/// straight from the canary watcher). Producers fill only what they know; Timestamp defaults to
/// the moment of creation, because score decay ages events by it.
/// </summary>
public sealed class GuardEvent
{
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    /// <summary>Detector family: canary, bulk, vss, fim, network, defender, system, scoring, response.</summary>
    public string Source { get; set; } = "";
    public string EventType { get; set; } = "";
    /// <summary>Writer PID; null or 0 when the event could not be attributed.</summary>
    public int? Pid { get; set; }
    public string? ProcessName { get; set; }
    public string? ProcessPath { get; set; }
    /// <summary>Authenticode verdict for the process image; null = unknown.</summary>
    public bool? IsSigned { get; set; }
    /// <summary>Detector weight; the scoring engine multiplies it by 10.</summary>
    public int BaseScore { get; set; }
    public string? AffectedFile { get; set; }
    public Dictionary<string, string>? Metadata { get; set; }
    /// <summary>Hard evidence with no PID (Defender or VSS disabled) that boosts the last active PID.</summary>
    public bool SystemAttributed { get; set; }
    /// <summary>The PID has written at least one file that passed the entropy gate.</summary>
    public bool HasEncryptedWrite { get; set; }
    /// <summary>The PID has touched a file under a cloud-sync root.</summary>
    public bool InCloudRoot { get; set; }
}

/// <summary>
/// Kinds of file activity counted per PID. The entropy gate records HighEntropy and
/// HighEntropyDocument; the tracker counts them under their window names EntropySpike and
/// EncryptedWrite, which are the same values.
/// </summary>
public enum FileActivityType
{
    Create,
    Modify,
    Rename,
    EntropySpike,
    EncryptedWrite,
    HighEntropy = EntropySpike,
    HighEntropyDocument = EncryptedWrite,
}

/// <summary>Who touched a canary decoy (see <see cref="CanaryDiscriminator.Classify"/>).</summary>
public enum CanaryVerdict
{
    Unknown,
    User,
    Threat,
}
