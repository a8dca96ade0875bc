namespace AlriVio.Agent.Platform;

/// <summary>
/// Request za jednu novu terminal session.
/// </summary>
public sealed record TerminalRequest(
    string SessionId,
    string Shell,
    IReadOnlyDictionary<string, string>? Environment,
    int InitialCols,
    int InitialRows,
    string? WorkingDirectory);

/// <summary>
/// Fabrika PTY sesija.
/// </summary>
public interface ITerminalPtyFactory
{
    /// <summary>
    /// InitialCols and InitialRows set the terminal size when it opens, and ResizeAsync changes it
    /// later. A null Environment or WorkingDirectory leaves that value unset in the request.
    /// </summary>
    Task<ITerminalPty> OpenAsync(TerminalRequest request, CancellationToken ct);
}

/// <summary>
/// Zivi PTY koji drzi shell subprocess; zatvara se preko <see cref="IAsyncDisposable"/>.
/// </summary>
public interface ITerminalPty : IAsyncDisposable
{
    string SessionId { get; }

    /// <summary>Upisuje podatke u PTY.</summary>
    Task WriteAsync(ReadOnlyMemory<byte> data, CancellationToken ct);

    /// <summary>Menja velicinu terminala.</summary>
    Task ResizeAsync(int cols, int rows, CancellationToken ct);

    /// <summary>
    /// Cita izlaz PTY-a.
    /// </summary>
    IAsyncEnumerable<ReadOnlyMemory<byte>> ReadAllAsync(CancellationToken ct);

    /// <summary>Da li je shell proces jos ziv.</summary>
    bool IsAlive { get; }
}
