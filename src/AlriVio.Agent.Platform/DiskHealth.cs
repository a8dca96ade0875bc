namespace AlriVio.Agent.Platform;

/// <summary>A physical disk, with its SMART status, temperature/wear, and the volumes on it.</summary>
public sealed record DiskHealth(
    string DeviceId,
    string Model,
    string SerialNumber,
    long SizeBytes,
    SmartStatus SmartStatus,
    double? TemperatureC,
    int? HoursPoweredOn,
    long? WearLevelPct,
    IReadOnlyList<VolumeInfo> Volumes);
