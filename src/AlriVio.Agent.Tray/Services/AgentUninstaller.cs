using System.Diagnostics;

namespace AlriVio.Agent.Tray.Services;

/// <summary>
/// Starts the installed Uninstall.exe elevated (UAC "runas"), found the way the service finds it:
/// the registry's UninstallString first, then next to or one folder above this executable.
/// </summary>
public static class AgentUninstaller
{
    public static bool TryLaunchElevatedUninstall(out string? error)
    {
        error = null;
        var path = ResolveUninstallerPath();
        if (path is null)
        {
            error = "Uninstall.exe not found";
            return false;
        }
        try
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, Verb = "runas" });
            return true;
        }
        catch (Exception ex)
        {
            // Declining the UAC prompt lands here as well.
            error = ex.Message;
            return false;
        }
    }

    private static string? ResolveUninstallerPath()
    {
        foreach (var view in new[] { Microsoft.Win32.RegistryView.Registry32, Microsoft.Win32.RegistryView.Registry64 })
        {
            try
            {
                using var hklm = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, view);
                using var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\AlriVioAgent");
                var candidate = (key?.GetValue("UninstallString") as string)?.Trim().Trim('"');
                if (!string.IsNullOrEmpty(candidate) && File.Exists(candidate)) return candidate;
            }
            catch { /* registry not accessible — fall through to the disk layouts */ }
        }

        var exeDir = Path.GetDirectoryName(Environment.ProcessPath ?? "");
        if (string.IsNullOrEmpty(exeDir)) return null;
        foreach (var dir in new[] { Path.GetDirectoryName(exeDir), exeDir })
        {
            if (dir is null) continue;
            var candidate = Path.Combine(dir, "Uninstall.exe");
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }
}
