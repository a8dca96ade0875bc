namespace AlriVio.Agent.Common.Guards;

/// <summary>
/// Resolve the pid most likely responsible for a filesystem event on a path.
///
/// <paramref name="window"/> is the "recent enough to have plausibly caused
/// this event" cutoff. If nothing qualifies, returns false and the consumer
/// must skip pid-dependent actions.
/// </summary>
public interface IPidResolver
{
    /// <summary>
    /// When this returns false, the value of pid is not to be used.
    /// </summary>
    bool TryResolvePid(string path, TimeSpan window, out int pid);

    /// <summary>
    /// Richer resolution: the image path and signature verdict of the resolved
    /// process. The default implementation resolves the pid only and leaves
    /// <paramref name="procPath"/> and <paramref name="signed"/> null.
    /// </summary>
    public bool TryResolveWriter(string path, TimeSpan window, out int pid,
        out string? procPath, out bool? signed)
    {
        procPath = null;
        signed = null;
        return TryResolvePid(path, window, out pid);
    }
}
