namespace AlriVio.Agent.Platform;

/// <summary>
/// Top-N procesi.
/// </summary>
public interface IProcessCollector
{
    /// <summary>
    /// The limit caps how many processes are returned; for example, 10 gives at most ten.
    /// </summary>
    Task<IReadOnlyList<ProcessSample>> CollectTopAsync(int limit, CancellationToken ct);
}
