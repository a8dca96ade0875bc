namespace AlriVio.Agent.Platform;

/// <summary>One observed filesystem event.</summary>
public sealed record FileChangeEvent(DateTime ObservedAtUtc, string Path, FileChangeKind Kind, long? NewSizeBytes);
