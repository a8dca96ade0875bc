namespace AlriVio.Agent.Platform;

/// <summary>
/// Lock the user session.
/// </summary>
public interface IWorkstationLock
{
    Task LockAsync(CancellationToken ct);
    /// <summary>
    /// Reports whether a user session is active.
    /// </summary>
    Task<bool> IsUserSessionActiveAsync(CancellationToken ct);
}
