using AlriVio.Agent.Updater.Logging;

namespace AlriVio.Agent.Updater.Service;

/// <summary>
/// Classifies why the Updater's main async loop exited.
/// </summary>
public static class LoopSupervisor
{
    /// <summary>
    /// Decide what to do with an exit reason: a cancelled stopping token is
    /// a normal shutdown, anything else is unexpected.
    /// </summary>
    public static LoopExitKind ClassifyExit(bool stoppingTokenCancelled)
        => stoppingTokenCancelled ? LoopExitKind.NormalShutdown : LoopExitKind.Unexpected;
}
