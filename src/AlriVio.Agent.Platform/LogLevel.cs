namespace AlriVio.Agent.Platform;

/// <summary>Normalizovani nivoi zapisa u logu.</summary>
public enum LogLevel
{
    /// <summary>
    /// The levels are ordered by severity, so a minimum-level check can compare the integer values.
    /// </summary>
    Trace = 0,
    Debug = 1,
    Info = 2,
    Warning = 3,
    Error = 4,
    Critical = 5,
}
