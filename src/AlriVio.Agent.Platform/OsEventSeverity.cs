namespace AlriVio.Agent.Platform;

/// <summary>Severity za per-OS event log.</summary>
public enum OsEventSeverity
{
    /// <summary>
    /// The values are ordered by severity, from Trace at zero up to Alert at six.
    /// </summary>
    Trace = 0,
    Info = 1,
    Notice = 2,
    Warning = 3,
    Error = 4,
    Critical = 5,
    Alert = 6,
}
