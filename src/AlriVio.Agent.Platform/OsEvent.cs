namespace AlriVio.Agent.Platform;

/// <summary>A normalized OS log entry; <see cref="Fields"/> carries source-specific structured data.</summary>
public sealed record OsEvent(
    DateTime TimestampUtc,
    string Source,
    string Category,
    OsEventSeverity Severity,
    string Message,
    IReadOnlyDictionary<string, string> Fields);
