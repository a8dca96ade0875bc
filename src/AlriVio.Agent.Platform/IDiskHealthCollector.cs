namespace AlriVio.Agent.Platform;

/// <summary>
/// SMART/NVMe info po disku.
/// </summary>
public interface IDiskHealthCollector
{
    Task<IReadOnlyList<DiskHealth>> CollectAsync(CancellationToken ct);
}

/// <summary>SMART status diska.</summary>
public enum SmartStatus
{
    /// <summary>
    /// Unknown is zero, so a default value never reads as Healthy.
    /// </summary>
    Unknown = 0,
    Healthy = 1,
    Warning = 2,
    Failed = 3,
}
