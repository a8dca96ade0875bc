namespace AlriVio.Agent.Platform;

/// <summary>Kolektor OS events za zadati period unazad.</summary>
public interface IEventLogCollector
{
    /// <summary>
    /// Both lookback and limit bound the result. With a one-hour lookback and a limit of 50, at
    /// most fifty events come back.
    /// </summary>
    Task<IReadOnlyList<OsEvent>> ReadRecentAsync(TimeSpan lookback, int limit, CancellationToken ct);
}
