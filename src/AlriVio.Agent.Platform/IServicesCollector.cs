namespace AlriVio.Agent.Platform;

/// <summary>
/// Platform-specific servisi — Windows SCM, Linux systemd, macOS launchd.
/// </summary>
public interface IServicesCollector
{
    /// <summary>
    /// The filter is applied by the list call itself, so callers get back only the matching
    /// services.
    /// </summary>
    Task<IReadOnlyList<ServiceEntry>> ListAsync(ServiceStateFilter filter, CancellationToken ct);
}
