using System;
using System.IO;

namespace AlriVio.Agent.Updater.Config;

/// <summary>
/// Central configuration constants for the updater service.
/// </summary>
public static class UpdaterConfig
{
    /// <summary>
    /// Service name as registered with SCM.
    /// </summary>
    public const string ServiceName = "AlriVioUpdater";

    public const string PipeName = "AlriVio.Updater";

    /// <summary>
    /// <c>%ProgramData%\AlriVio\</c> — shared data root.
    /// </summary>
    public static string DataDir =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "AlriVio");

    /// <summary>
    /// <c>%ProgramData%\AlriVio\updater\</c> — parent of the updater's
    /// SQLite state DB and log directory.
    /// </summary>
    public static string UpdaterDataDir => Path.Combine(DataDir, "updater");

    /// <summary>
    /// Every path here is derived on each read from CommonApplicationData, typically
    /// C:\ProgramData, so nothing is cached.
    /// </summary>
    public static string StateDbPath => Path.Combine(UpdaterDataDir, "state.db");

    public static string LogsDir => Path.Combine(UpdaterDataDir, "logs");

    public static string LogFilePath => Path.Combine(LogsDir, "updater.log");
}
