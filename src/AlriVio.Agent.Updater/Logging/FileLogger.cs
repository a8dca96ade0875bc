/*
 * Appends timestamped, level-tagged lines to the updater's log file and recreates the logs
 * directory on every write. A process-wide lock serializes the appends, and any failure is
 * swallowed.
 */
using AlriVio.Agent.Updater.Config;

namespace AlriVio.Agent.Updater.Logging;

public static class FileLogger
{
    private static readonly object _lock = new();

    public static void Info(string message) => Write("INFO", message);
    public static void Warn(string message) => Write("WARN", message);
    public static void Error(string message) => Write("ERROR", message);

    private static void Write(string level, string message)
    {
        try
        {
            Directory.CreateDirectory(UpdaterConfig.LogsDir);
            // The round-trip "O" format of a UTC time keeps full precision and ends in Z.
            var line = $"{DateTime.UtcNow:O} [{level}] {message}{Environment.NewLine}";
            lock (_lock)
            {
                File.AppendAllText(UpdaterConfig.LogFilePath, line);
            }
        }
        catch
        {
            // Logging must never break the updater's main flow.
        }
    }
}
