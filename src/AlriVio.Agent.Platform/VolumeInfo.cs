namespace AlriVio.Agent.Platform;

/// <summary>A mounted volume.</summary>
public sealed record VolumeInfo(
    string MountPath,
    string Filesystem,
    string Label,
    long TotalBytes,
    long FreeBytes,
    bool IsEncrypted);
