namespace AlriVio.Agent.Platform;

/// <summary>
/// OS snapshot volumena: kreiranje, oslobadjanje i lista postojecih.
/// </summary>
public interface IVolumeSnapshotProvider
{
    Task<VolumeSnapshot> CreateAsync(string volumeIdentifier, CancellationToken ct);
    /// <summary>
    /// This takes the VolumeSnapshot returned by CreateAsync. Each snapshot that is created should
    /// be released once.
    /// </summary>
    Task ReleaseAsync(VolumeSnapshot snapshot, CancellationToken ct);
    /// <summary>
    /// ExistingSnapshot has no MountPath, and its SizeBytes is null when the size is not known.
    /// </summary>
    Task<IReadOnlyList<ExistingSnapshot>> ListAsync(CancellationToken ct);
}

/// <summary>Snapshot kreiran preko <see cref="IVolumeSnapshotProvider.CreateAsync"/>.</summary>
public sealed record VolumeSnapshot(
    string Handle,
    string MountPath,
    DateTime CreatedAtUtc,
    string SourceVolume);

/// <summary>Postojeci snapshot na sistemu.</summary>
public sealed record ExistingSnapshot(
    string Handle,
    DateTime CreatedAtUtc,
    string SourceVolume,
    long? SizeBytes);
