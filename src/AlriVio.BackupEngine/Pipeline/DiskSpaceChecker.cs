using AlriVio.Agent.Common;

namespace AlriVio.BackupEngine.Pipeline;

public sealed class DiskSpaceChecker
{
    private const long SafetyBufferBytes = 1L * 1024 * 1024 * 1024; // 1 GB minimum free space
    private readonly Logger _log = Logger.Instance;

    public record SpaceEstimate(
        long SourceBytes,      // Total selected data
        long TempNeeded,       // Largest single file, at least 100 MB (only this needed concurrently since we stream)
        long UploadEstimate    // Estimated compressed+encrypted upload size
    );

    public SpaceEstimate EstimateFromFiles(List<ScannedFile> files)
    {
        var okFiles = files.Where(f => f.Status == "ok").ToList();
        var sourceBytes = okFiles.Sum(f => f.Size);
        var largestFile = okFiles.Count > 0 ? okFiles.Max(f => f.Size) : 0;
        // Files stream one at a time, so local scratch needs only the largest file, with 100 MB as
        // the minimum; e.g. a 2 GB largest file needs 2 GB.
        var tempNeeded = Math.Max(largestFile, 100L * 1024 * 1024); // At least 100MB temp per file
        // Only UploadEstimate uses this ratio; 50 GB of source gives 5 GB.
        var uploadEst = (long)(sourceBytes * 0.1); // Rough estimate: 10% of source for compressed+encrypted

        return new SpaceEstimate(sourceBytes, tempNeeded, uploadEst);
    }

    public bool CheckLocalSpace(SpaceEstimate estimate)
    {
        // Checks the volume holding the agent data directory, since that is where temp data lands.
        var drive = new DriveInfo(Path.GetPathRoot(Constants.DataDir) ?? "C:\\");
        var freeBytes = drive.AvailableFreeSpace;
        // Example: a 100 MB temp need plus the 1 GB buffer requires 1124 MB free.
        var required = estimate.TempNeeded + SafetyBufferBytes;

        if (freeBytes < required)
        {
            _log.Error($"[DiskCheck] Insufficient space: {freeBytes / (1024 * 1024)}MB free, need {required / (1024 * 1024)}MB");
            return false;
        }

        _log.Agent($"[DiskCheck] OK: {freeBytes / (1024 * 1024)}MB free, need {required / (1024 * 1024)}MB");
        return true;
    }
}
