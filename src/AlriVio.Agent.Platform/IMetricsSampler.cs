namespace AlriVio.Agent.Platform;

/// <summary>
/// Periodicni sampler lokalnih resursa; vraca agregat na upit.
/// </summary>
public interface IMetricsSampler : IAsyncDisposable
{
    Task StartAsync(CancellationToken ct);
    Task StopAsync(CancellationToken ct);
    /// <summary>
    /// This call is synchronous, so it returns the aggregate the sampler already holds for its
    /// window.
    /// </summary>
    MetricsAggregate SnapshotWindow();
}
