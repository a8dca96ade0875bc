namespace AlriVio.BackupEngine.Pipeline;

/// <summary>Chunk sizes and channel depth chosen by backup type.</summary>
public sealed record ContentProfile(string Name, int MinChunkSize, int AvgChunkSize, int MaxChunkSize, int ChannelCapacity)
{
    public static ContentProfile ForBackupType(string? backupType) => backupType switch
    {
        // Database dumps and disk images are large and change in place: bigger blocks, fewer in flight.
        "database" => new("database", 1024 * 1024, 4 * 1024 * 1024, 8 * 1024 * 1024, 8),
        "full_image" => new("image", 1024 * 1024, 4 * 1024 * 1024, 8 * 1024 * 1024, 8),
        _ => new("files", 128 * 1024, 512 * 1024, 2 * 1024 * 1024, 32)
    };
}
