namespace AlriVio.Agent.Platform;

/// <summary>
/// One patch that a scan found and that is not installed yet. SizeBytes is null when the source
/// does not report a download size.
/// </summary>
public sealed record AvailablePatch(
    string Id,
    string Title,
    PatchSeverity Severity,
    long? SizeBytes,
    bool RequiresReboot);
