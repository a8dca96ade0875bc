using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace AlriVio.Agent.Common.Guards;

/// <summary>
/// Discovers per-user cloud-sync roots (OneDrive, Dropbox, and the well-known
/// Box, iCloudDrive and Sync folders under each user directory) and exposes
/// them as an immutable snapshot that is swapped atomically on each Refresh().
/// </summary>
public sealed class CloudSyncFolderWatcher
{
    private static readonly Logger Log = Logger.Instance;
    private readonly Func<List<string>> _rootSource; // discovery seam: defaults to the registry read; tests may supply a stub
    private volatile string[] _roots = Array.Empty<string>();
    
    /// <summary>The discovered cloud roots. Immutable after each successful Refresh().</summary>
    public IReadOnlyList<string> Roots => _roots;
    
    /// <param name="rootSource">
    /// Optional discovery source. When none is supplied, the registry and
    /// filesystem discovery below is used.
    /// </param>
    public CloudSyncFolderWatcher(Func<List<string>>? rootSource = null)
    {
        _rootSource = rootSource ?? DiscoverFromRegistry;
    }
    
    /// <summary>
    /// Re-discover cloud roots and atomically swap the immutable snapshot.
    /// </summary>
    public void Refresh()
    {
        try
        {
            string[] fresh = _rootSource()
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Select(p => p.TrimEnd('\\'))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // One reference write publishes the new array whole; readers holding the old array are
            // not affected. A failing source keeps the previous snapshot.
            _roots = fresh;
            Log.Agent($"CloudSyncFolderWatcher: {fresh.Length} cloud root(s): {string.Join("; ", fresh)}");
        }
        catch (Exception ex) { Log.Error("CloudSyncFolderWatcher.Refresh failed: " + ex.Message); }
    }
    
    /// <summary>True if path starts at or under any discovered cloud root.</summary>
    public bool IsCloudPath(string path)
    {
        if (string.IsNullOrEmpty(path)) return false;
        // _roots is read once into the loop, so a Refresh happening at the same time cannot mix
        // the old and new sets.
        foreach (var root in _roots)
        {
            // Matching on root plus a separator keeps "C:\Users\a\Sync2" from matching the root
            // "C:\Users\a\Sync".
            if (path.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase) ||
                path.Equals(root, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }
    
    /// <summary>
    /// Per-loaded-user-hive discovery under HKEY_USERS, followed by a sweep of
    /// well-known cloud folders under every user directory.
    /// </summary>
    private static List<string> DiscoverFromRegistry()
    {
        var roots = new List<string>();
        try
        {
            foreach (var sid in Registry.Users.GetSubKeyNames())
            {
                // The "_Classes" hives are per-user class registrations, not user hives, and carry
                // no OneDrive or Dropbox settings.
                if (sid.EndsWith("_Classes")) continue;
                // OneDrive: Software\Microsoft\OneDrive\Accounts\<account>\UserFolder
                using (var acct = Registry.Users.OpenSubKey($@"{sid}\Software\Microsoft\OneDrive\Accounts"))
                {
                    if (acct != null)
                        foreach (var sub in acct.GetSubKeyNames())
                            using (var k = acct.OpenSubKey(sub))
                                if (k?.GetValue("UserFolder") is string f && Directory.Exists(f))
                                    roots.Add(f);
                }
                // Dropbox: Software\Dropbox\ks\Path
                using (var ks = Registry.Users.OpenSubKey($@"{sid}\Software\Dropbox\ks"))
                {
                    if (ks?.GetValue("Path") is string f && Directory.Exists(f))
                        roots.Add(f);
                }
            }
            // Filesystem defaults: well-known cloud subdirectories under every user directory.
            foreach (var user in SafeUserDirs())
                foreach (var sub in new[] { "Box", "iCloudDrive", "Sync" })
                {
                    var p = Path.Combine(user, sub);
                    if (Directory.Exists(p))
                        roots.Add(p);
                }
        }
        catch (Exception ex) { Log.Error("CloudSync discovery error: " + ex.Message); }
        // Duplicates and paths found by both registry and folder sweep are allowed here; Refresh
        // removes them.
        return roots;
    }
    
    private static IEnumerable<string> SafeUserDirs()
    {
        try
        {
            // The Users directory is assumed to sit on the system drive root, with "C:\" used if
            // no root can be worked out.
            var usersDir = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\", "Users");
            return Directory.Exists(usersDir)
                ? Directory.GetDirectories(usersDir)
                : System.Array.Empty<string>();
        }
        catch { return System.Array.Empty<string>(); }
    }
}
