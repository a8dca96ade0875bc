using System;
using System.IO;
using System.Runtime.InteropServices;

namespace AlriVio.Agent.Service;

/// <summary>
/// Prime the current process's default DLL search order before PTY terminal endpoint
/// creation loads native helpers, by calling SetDefaultDllDirectories +
/// AddDllDirectory(&lt;Agent&gt;\os64) when that directory exists.
/// </summary>
internal static class PtyDllSearchPath
{
    /// <summary>
    /// Restricts the default search to the application directory, System32 and directories added
    /// with AddDllDirectory.
    /// </summary>
    private const uint LOAD_LIBRARY_SEARCH_DEFAULT_DIRS = 0x00001000;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr AddDllDirectory(string lpPathName);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetDefaultDllDirectories(uint DirectoryFlags);

    public static void Configure()
    {
        try
        {
            var baseDir = AppContext.BaseDirectory;
            // With no base directory there is no os64 path to add, so the process search order is
            // left untouched.
            if (string.IsNullOrEmpty(baseDir))
                return;

            var os64 = Path.Combine(baseDir, "os64");
            if (!Directory.Exists(os64))
                return;

            // Return values are ignored; on failure the loader keeps its previous search order.
            SetDefaultDllDirectories(LOAD_LIBRARY_SEARCH_DEFAULT_DIRS);
            // Affects every later LoadLibrary in the process, not only the terminal helpers.
            AddDllDirectory(os64);
        }
        catch
        {
            // Best-effort; terminal sessions may still warn if DLLs remain missing.
        }
    }
}
