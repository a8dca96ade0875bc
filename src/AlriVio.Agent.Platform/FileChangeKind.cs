namespace AlriVio.Agent.Platform;

/// <summary>Tip promene u nadgledanom direktorijumu.</summary>
public enum FileChangeKind
{
    Created = 0,
    Modified = 1,
    Deleted = 2,
    /// <summary>
    /// A rename is reported as one Renamed change rather than as a Deleted and Created pair.
    /// </summary>
    Renamed = 3,
}
