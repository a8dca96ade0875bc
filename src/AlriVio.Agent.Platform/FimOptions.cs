namespace AlriVio.Agent.Platform;

/// <summary>File-change watch configuration.</summary>
public sealed record FimOptions(
    bool IncludeSubdirectories,
    IReadOnlyList<string> ExtensionFilter,
    TimeSpan CoalesceWindow);
