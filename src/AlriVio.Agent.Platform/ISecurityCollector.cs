namespace AlriVio.Agent.Platform;

/// <summary>
/// Sigurnosni pregled sistema.
/// </summary>
public interface ISecurityCollector
{
    /// <summary>
    /// Each call returns one snapshot of the security state.
    /// </summary>
    Task<SecurityState> CollectAsync(CancellationToken ct);
}
