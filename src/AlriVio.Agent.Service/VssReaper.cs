using System.Management;
using AlriVio.Agent.Common;

namespace AlriVio.Agent.Service;

/// <summary>
/// Deletes the shadow copies a backup run left behind. While the engine holds a shadow copy it
/// keeps a marker directory <c>{BackupTempDir}\vss-{shadowId}</c>; at service start no engine runs,
/// so every marker still there names an orphan. The shadow copy is deleted through WMI, then the
/// marker; a marker whose copy cannot be deleted stays for the next start (and for the retention
/// sweep after 24 h).
/// </summary>
public static class VssReaper
{
    public static async Task ReapOrphansAsync(CancellationToken ct)
    {
        if (!Directory.Exists(Constants.BackupTempDir)) return;
        foreach (var marker in Directory.EnumerateDirectories(Constants.BackupTempDir, "vss-*"))
        {
            ct.ThrowIfCancellationRequested();
            if (!Guid.TryParse(Path.GetFileName(marker)["vss-".Length..], out var shadowId)) continue;
            try
            {
                await Task.Run(() => DeleteShadowCopy(shadowId), ct);
                Directory.Delete(marker, recursive: true);
                Logger.Instance.Agent($"[VssReaper] Deleted orphaned shadow copy {shadowId:B}");
            }
            catch (Exception ex) { Logger.Instance.Error($"[VssReaper] {shadowId:B}: {ex.Message}"); }
        }
    }

    private static void DeleteShadowCopy(Guid shadowId)
    {
        using var searcher = new ManagementObjectSearcher(
            $"SELECT * FROM Win32_ShadowCopy WHERE ID='{shadowId.ToString("B").ToUpperInvariant()}'");
        foreach (ManagementObject shadow in searcher.Get())
            using (shadow) shadow.Delete();
    }
}
