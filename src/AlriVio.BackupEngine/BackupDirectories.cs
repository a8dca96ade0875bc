/*
 * Creates the backup engine's working directories, whose paths come from shared constants, so
 * later code can write into them.
 */
using System.IO;
using AlriVio.Agent.Common;

namespace AlriVio.BackupEngine;

public static class BackupDirectories
{
    /// <summary>
    /// Directory.CreateDirectory also builds missing parent folders and does nothing for folders
    /// that already exist, so repeated calls have no further effect; a failure such as denied
    /// access throws and skips the remaining folders.
    /// </summary>
    public static void EnsureCreated()
    {
        Directory.CreateDirectory(AlriVio.Agent.Common.Constants.BackupDir);
        Directory.CreateDirectory(AlriVio.Agent.Common.Constants.BackupStateDir);
        Directory.CreateDirectory(AlriVio.Agent.Common.Constants.BackupJobsDir);
        Directory.CreateDirectory(AlriVio.Agent.Common.Constants.BackupStagingDir);
        Directory.CreateDirectory(AlriVio.Agent.Common.Constants.BackupTempDir);
        Directory.CreateDirectory(AlriVio.Agent.Common.Constants.BackupLogsDir);
    }
}
