namespace AlriVio.Agent.Platform;

/// <summary>Osnovni HW + OS identifikacija (za inventory).</summary>
public interface ISystemInfoCollector
{
    /// <summary>
    /// Returns one hardware and OS identification snapshot for inventory.
    /// </summary>
    Task<SystemInfo> CollectAsync(CancellationToken ct);
}
