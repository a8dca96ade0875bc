namespace AlriVio.Agent.Platform;

/// <summary>
/// Javlja pokretanje i zavrsetak procesa.
/// </summary>
public interface IProcessWatcher : IAsyncDisposable
{
    /// <summary>
    /// Subscribe to both events before StartAsync so that no start or exit is missed.
    /// </summary>
    event EventHandler<ProcessStartEvent> ProcessStarted;
    event EventHandler<ProcessExitEvent> ProcessExited;

    /// <summary>Start local watcher.</summary>
    Task StartAsync(CancellationToken ct);
    Task StopAsync(CancellationToken ct);
}
