namespace AlriVio.Agent.Platform;

/// <summary>
/// Fabrika file-integrity monitora nad listom roots. Lifecycle: Create pa StartAsync(ct).
/// </summary>
public interface IFileIntegrityMonitorFactory
{
    /// <summary>Kreira monitor za zadate root-ove i opcije.</summary>
    IFileIntegrityMonitor Create(IReadOnlyList<string> roots, FimOptions options);
}

/// <summary>Handle sa lifecycle-om i eventima.</summary>
public interface IFileIntegrityMonitor : IAsyncDisposable
{
    /// <summary>
    /// The event is nullable, so raising it needs a null check. Subscribe before StartAsync so
    /// early changes are not missed.
    /// </summary>
    event EventHandler<FileChangeEvent>? Changed;

    Task StartAsync(CancellationToken ct);
    Task StopAsync(CancellationToken ct);
}
