namespace AlriVio.Agent.Platform;

/// <summary>Stanje servisa u SCM/systemctl/launchctl.</summary>
public enum ServiceRunState
{
    /// <summary>
    /// Unknown is zero, so a default state never reads as Stopped or Running.
    /// </summary>
    Unknown = 0,
    Stopped = 1,
    Running = 2,
    Paused = 3,
    Failed = 4,
}

/// <summary>Startup mode servisa (Windows SCM, systemd, launchd plist).</summary>
public enum ServiceStartMode
{
    Unknown = 0,
    Auto = 1,
    Manual = 2,
    Disabled = 3,
    Boot = 4,
}

/// <summary>Filter za listu servisa.</summary>
public enum ServiceStateFilter
{
    All = 0,
    Running = 1,
    Failed = 2,
    /// <summary>
    /// RunningOrFailed is its own value, not a bit combination. Running | Failed also gives 3, but
    /// this enum has no Flags attribute.
    /// </summary>
    RunningOrFailed = 3,
}

/// <summary>Family/category patch-a za Patch Manager UI tagove.</summary>
public enum PatchCategory
{
    Unknown = 0,
    Security = 1,
    Feature = 2,
    Driver = 3,
    Firmware = 4,
    RapidSecurityResponse = 5,
    Definition = 6,
    ServicePack = 7,
    CumulativeUpdate = 8,
    Other = 9,
}
