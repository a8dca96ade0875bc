namespace AlriVio.Agent.Common.Managers;

/// <summary>
/// Outcome of deleting a consumed pending enrollment code.
/// </summary>
public enum PendingCodeResult
{
    /// <summary>File missing or content was empty.</summary>
    NoCode,

    /// <summary>Content matched consumedCode; file deleted.</summary>
    ConsumedAndDeleted,

    /// <summary>Content drifted or read/delete failed; file kept for the next tick.</summary>
    KeptForRetry,
}
