namespace AlriVio.Agent.Platform;

/// <summary>
/// Vrsi sken za instalirani softver.
/// </summary>
public interface ISoftwareInventory
{
    Task<IReadOnlyList<InstalledApp>> CollectAsync(CancellationToken ct);
}

/// <summary>Izvor iz kojeg je aplikacija pronadjena.</summary>
public enum AppSource
{
    /// <summary>
    /// Unknown is zero, so an app whose source was never set is not misreported. A new source
    /// should take the next number, 10, to keep existing values stable.
    /// </summary>
    Unknown = 0,
    SystemPackage = 1,
    AppBundle = 2,
    MacAppStore = 3,
    Homebrew = 4,
    WindowsUninstallRegistry = 5,
    MsStore = 6,
    Msix = 7,
    Apt = 8,
    Dpkg = 9,
}
