namespace AlriVio.Agent.Common.Managers;

/// <summary>Outcome of a request to run a backup immediately.</summary>
public enum BackupRunNowStatus
{
    /// <summary>
    /// Started is the only value meaning a new run began; AlreadyRunning and NoPlan both mean
    /// nothing was started.
    /// </summary>
    Started,

    AlreadyRunning,

    NoPlan,
}
