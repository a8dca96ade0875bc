/*
 * Deletes aged files from the log, recordings and backup directories each time RunNow is called.
 * Each sweep compares a file's UTC last-write time against a cutoff computed once per sweep from
 * an age limit in Constants, so recently modified files stay. The sweeps are independent and share
 * only the logger. A per-file failure is swallowed and the file is left for a later run.
 */
using System;
using System.Text.RegularExpressions;
using System.IO;

namespace AlriVio.Agent.Common.Managers;

// Daily sweep of agent-written artifacts:
//   - Remote desktop logs:  delete `alrivio-remote[-input]-*.log*` files in the log dir older than 30 days.
//   - Remote desktop recordings:  delete unfinalized `.h264`/`.part` files older than 2 hours and finalized
//     `.mp4`/`.mp4.enc` files older than 30 days, anywhere under the recordings dir.
//   - Backup temp files:  stale job files, staging blocks/uploads, VSS temp dirs, DB dumps and old backup logs.
// Only files matching these agent-written patterns are ever removed.
public sealed class RetentionManager
{
    /// <summary>
    /// Matches rotated names too: alrivio-remote-input-x.log.2 passes, but alrivio-remote-x.log.bak
    /// fails because only digits may follow .log, and the middle segment cannot contain a dot.
    /// </summary>
    private static readonly Regex RemoteLogPattern = new(
        @"^alrivio-remote(-input)?-[^.]+\.log(\.\d+)?$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private readonly Logger _log = Logger.Instance;

    /// <summary>
    /// Each sweep has its own try, so an exception in one, such as an enumeration failing partway,
    /// is logged and the remaining sweeps still run.
    /// </summary>
    public void RunNow()
    {
        try { CleanLogs(); } catch (Exception ex) { _log.Error("[retention] logs sweep failed: " + ex.Message); }
        try { CleanRecordings(); } catch (Exception ex) { _log.Error("[retention] recordings sweep failed: " + ex.Message); }
        try { CleanBackupTempFiles(); } catch (Exception ex) { _log.Error("[retention] backup temp sweep failed: " + ex.Message); }
    }

    private void CleanBackupTempFiles()
    {
        // Checking the backup root first skips all six calls when it is absent; each helper also
        // checks its own directory.
        if (!Directory.Exists(Constants.BackupDir)) return;
        CleanOldFiles(Constants.BackupJobsDir, "*.json*", TimeSpan.FromDays(Constants.BackupRetentionJobFileDays));
        CleanOldFiles(Constants.BackupStagingDir, "*.block", TimeSpan.FromHours(Constants.BackupRetentionStagingHours));
        CleanOldFiles(Constants.BackupStagingDir, "*.uploading", TimeSpan.FromHours(Constants.BackupRetentionUploadMarkerHours));
        CleanOldDirectories(Constants.BackupTempDir, "vss-*", TimeSpan.FromHours(Constants.BackupRetentionVssTempHours));
        CleanOldFiles(Constants.BackupTempDir, "dbdump-*", TimeSpan.FromHours(Constants.BackupRetentionDbDumpHours));
        CleanOldFiles(Constants.BackupLogsDir, "*.log", TimeSpan.FromDays(Constants.BackupRetentionEngineLogDays));
    }

    /// <summary>
    /// Only top-level files matching the pattern are considered; subdirectories are not searched.
    /// </summary>
    private void CleanOldFiles(string dir, string pattern, TimeSpan maxAge)
    {
        if (!Directory.Exists(dir)) return;
        // With maxAge of 2 hours at 12:00 UTC the cutoff is 10:00, so a file last written at 09:59
        // is deleted and one written at 10:00 is kept.
        var cutoff = DateTime.UtcNow - maxAge;
        foreach (var file in Directory.EnumerateFiles(dir, pattern))
        {
            try
            {
                if (File.GetLastWriteTimeUtc(file) < cutoff)
                {
                    File.Delete(file);
                    _log.Agent("[retention] deleted " + file);
                }
            }
            catch { }
        }
    }

    private void CleanOldDirectories(string dir, string pattern, TimeSpan maxAge)
    {
        if (!Directory.Exists(dir)) return;
        var cutoff = DateTime.UtcNow - maxAge;
        foreach (var sub in Directory.EnumerateDirectories(dir, pattern))
        {
            try
            {
                // Only the directory's own last-write time is compared, not those of the files
                // inside it; a match is deleted with all its contents.
                if (Directory.GetLastWriteTimeUtc(sub) < cutoff)
                {
                    Directory.Delete(sub, true);
                    _log.Agent("[retention] deleted dir " + sub);
                }
            }
            catch { }
        }
    }

    private void CleanLogs()
    {
        if (!Directory.Exists(Constants.LogDir)) return;
        var cutoff = DateTime.UtcNow.AddDays(-Constants.RetentionLogDays);
        var deleted = 0;
        var bytes = 0L;
        foreach (var file in Directory.EnumerateFiles(Constants.LogDir))
        {
            var name = Path.GetFileName(file);
            if (!RemoteLogPattern.IsMatch(name)) continue;
            FileInfo fi;
            try { fi = new FileInfo(file); } catch { continue; }
            // The length is read before deletion, and bytes grows only after a successful delete,
            // so the freed total counts only removed files.
            if (fi.LastWriteTimeUtc >= cutoff) continue;
            var len = fi.Length;
            try { File.Delete(file); deleted++; bytes += len; } catch { }
        }
        // Integer division reports whole MiB, so 900 KB freed shows as 0 MB.
        if (deleted > 0)
            _log.Log("retention", $"Deleted {deleted} remote-desktop log file(s) older than 30d ({bytes / 1024 / 1024} MB freed)", "warn");
    }

    private void CleanRecordings()
    {
        if (!Directory.Exists(Constants.RecordingsDir)) return;
        var hCutoff = DateTime.UtcNow.AddHours(-Constants.RetentionOrphanRecordingHours);
        var mp4Cutoff = DateTime.UtcNow.AddDays(-Constants.RetentionRecordingDays);
        var delH264 = 0;
        var delMp4 = 0;
        long bytes = 0;
        // Unlike the log sweep, this walks every subdirectory and selects files by name ending
        // rather than by a regex.
        foreach (var file in Directory.EnumerateFiles(Constants.RecordingsDir, "*.*", SearchOption.AllDirectories))
        {
            FileInfo fi;
            try { fi = new FileInfo(file); } catch { continue; }
            var name = fi.Name.ToLowerInvariant();
            var isUnfinalized = name.EndsWith(".h264") || name.EndsWith(".h264.part") || name.EndsWith(".part");
            var isFinal = name.EndsWith(".mp4") || name.EndsWith(".mp4.enc");
            if (!isUnfinalized && !isFinal) continue;
            // A name like foo.mp4.part counts as unfinalized, so it gets the shorter hour-based
            // cutoff, not the day-based one.
            var cutoff = isUnfinalized ? hCutoff : mp4Cutoff;
            if (fi.LastWriteTimeUtc >= cutoff) continue;
            var len = fi.Length;
            try { File.Delete(file); if (isUnfinalized) delH264++; else delMp4++; bytes += len; } catch { }
        }
        if (delH264 > 0 || delMp4 > 0)
            _log.Log("retention",
                $"Deleted {delH264} unfinalized (.h264/.part) >2h and {delMp4} old (.mp4/.mp4.enc) >30d recording(s) ({bytes / 1024 / 1024} MB freed)",
                "warn");
    }
}
