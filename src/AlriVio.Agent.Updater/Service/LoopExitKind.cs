namespace AlriVio.Agent.Updater.Service;

/// <summary>
/// Why the updater loop exited. <see cref="NormalShutdown"/> means the host
/// asked the loop to stop; <see cref="Unexpected"/> means the loop died on its own.
/// </summary>
public enum LoopExitKind
{
    NormalShutdown,
    Unexpected,
}
