namespace AlriVio.Agent.Platform;

/// <summary>
/// Stanje baterije.
/// </summary>
public interface IBatteryCollector
{
    /// <summary>
    /// Each call returns one snapshot of the battery state.
    /// </summary>
    Task<BatteryState> CollectAsync(CancellationToken ct);
}
