/*
 * Builds a deduplicated, name-sorted list of installed programs from the registry Uninstall keys.
 * It scans the native and WOW6432Node paths under the local machine hive, then the current user's
 * key. One dictionary passes through every CollectFromKey call, so the first entry seen for a
 * display name wins. Entries with no display name or flagged as system components are skipped, and
 * unreadable keys or subkeys are silently passed over.
 */
namespace AlriVio.Agent.Common.Collectors;

/// <summary>
/// Collects installed software from the Windows registry Uninstall keys.
/// </summary>
public static class SoftwareCollector
{
    private static readonly string[] RegistryPaths = new[]
    {
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
        @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall",
    };

    public static List<SoftwareEntry> CollectInstalledSoftware()
    {
        // Keyed by exact display name with the default case-sensitive comparer, so "App" and "app"
        // are both kept. Because the machine-wide paths are scanned first, a machine-wide entry
        // hides a per-user one with the same name.
        var software = new Dictionary<string, SoftwareEntry>();

        foreach (var path in RegistryPaths)
        {
            CollectFromKey(Microsoft.Win32.Registry.LocalMachine, path, software);
        }

        // Also HKCU
        CollectFromKey(Microsoft.Win32.Registry.CurrentUser,
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", software);

        // The whitespace filter repeats a check CollectFromKey already makes. Sorting uses the
        // default culture-aware string comparison.
        return software.Values
            .Where(s => !string.IsNullOrWhiteSpace(s.Name))
            .OrderBy(s => s.Name)
            .ToList();
    }

    private static void CollectFromKey(Microsoft.Win32.RegistryKey root, string path,
        Dictionary<string, SoftwareEntry> software)
    {
        try
        {
            using var uninstallKey = root.OpenSubKey(path);
            if (uninstallKey is null) return;

            foreach (var productKeyName in uninstallKey.GetSubKeyNames())
            {
                try
                {
                    using var productKey = uninstallKey.OpenSubKey(productKeyName);
                    if (productKey is null) continue;

                    var displayName = productKey.GetValue("DisplayName")?.ToString();
                    if (string.IsNullOrWhiteSpace(displayName)) continue;

                    // Skip system components
                    var systemComponent = productKey.GetValue("SystemComponent");
                    // Only a SystemComponent value of exactly 1 skips the product. A value that
                    // cannot be converted throws, and the per-subkey catch swallows it, so that
                    // product is skipped too.
                    if (systemComponent is not null && Convert.ToInt32(systemComponent) == 1)
                        continue;

                    if (software.ContainsKey(displayName)) continue;

                    long sizeBytes = 0;
                    var estimatedSize = productKey.GetValue("EstimatedSize");
                    if (estimatedSize is not null)
                    {
                        // For example, an EstimatedSize of 2048 becomes 2,097,152 bytes. A missing
                        // or unconvertible value leaves 0.
                        try { sizeBytes = Convert.ToInt64(estimatedSize) * 1024; } // EstimatedSize is in KB on Windows
                        catch { }
                    }

                    software[displayName] = new SoftwareEntry
                    {
                        Name = displayName,
                        Version = productKey.GetValue("DisplayVersion")?.ToString() ?? "",
                        Publisher = productKey.GetValue("Publisher")?.ToString() ?? "",
                        InstallDate = productKey.GetValue("InstallDate")?.ToString() ?? "",
                        Path = productKey.GetValue("InstallLocation")?.ToString() ?? "",
                        SizeBytes = sizeBytes,
                    };
                }
                catch
                {
                    // Skip problematic subkeys
                }
            }
        }
        catch
        {
            // Key not accessible
        }
    }
}
