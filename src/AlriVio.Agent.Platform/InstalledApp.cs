/*
 * Immutable record describing one installed application; only Name and Source are non-nullable,
 * other details may be absent.
 */
namespace AlriVio.Agent.Platform;

public sealed record InstalledApp(
    string Name,
    string? Version,
    string? Publisher,
    string? InstallLocation,
    DateTime? InstalledAtUtc,
    long? SizeBytes,
    AppSource Source
);
