/*
 * Data shapes serialized into done.json. AnomalySignal describes one detection, with its threshold
 * and measured value. AnomalySummary is the run-level result that the aggregator builds from its
 * flags and signals.
 */
using System.Text.Json.Serialization;

namespace AlriVio.BackupEngine.Anomaly;

public sealed class AnomalySignal
{
    [JsonPropertyName("type")]        public string Type     { get; set; } = "";
    [JsonPropertyName("severity")]    public string Severity { get; set; } = "warning";
    [JsonPropertyName("detail")]      public string Detail   { get; set; } = "";
    [JsonPropertyName("threshold")]   public double Threshold { get; set; }
    [JsonPropertyName("actualValue")] public double ActualValue { get; set; }
    /// <summary>
    /// Stamped when the object is constructed, in UTC and round-trip ("o") format.
    /// </summary>
    [JsonPropertyName("detectedAt")]  public string DetectedAt { get; set; } = DateTime.UtcNow.ToString("o");
    [JsonPropertyName("affectedFiles")] public List<string>? AffectedFiles { get; set; }
}

public sealed class AnomalySummary
{
    [JsonPropertyName("potentiallyCompromised")]
    public bool PotentiallyCompromised { get; set; }

    [JsonPropertyName("lastCleanRestorePoint")]
    public string? LastCleanRestorePoint { get; set; }

    [JsonPropertyName("flags")]
    public List<string> Flags { get; set; } = new();

    [JsonPropertyName("signals")]
    public List<AnomalySignal> Signals { get; set; } = new();
}
