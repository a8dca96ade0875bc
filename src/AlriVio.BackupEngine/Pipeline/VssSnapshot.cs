using System.Management;
using AlriVio.Agent.Common;

namespace AlriVio.BackupEngine.Pipeline;

/// <summary>
/// A volume shadow copy (WMI Win32_ShadowCopy) that files are read from during one backup, so open
/// files are read consistently. Where no snapshot can be made, TryCreate returns null and the
/// files are read live. While it exists the marker folder {BackupTempDir}/vss-{shadowId} names it,
/// so the service's VssReaper deletes it if the engine dies holding it. Dispose deletes the
/// snapshot, then the marker.
/// </summary>
public sealed class VssSnapshot : IDisposable
{
    private static readonly Logger Log = Logger.Instance;
    private readonly string _id;
    private readonly string _volume;
    private readonly string _device;

    private VssSnapshot(string id, string volume, string device)
    {
        _id = id;
        _volume = volume;
        _device = device;
    }

    /// <summary>The snapshot's device (\\?\GLOBALROOT\Device\HarddiskVolumeShadowCopyN), readable as a raw volume.</summary>
    public string Device => _device;

    private string Marker => Path.Combine(Constants.BackupTempDir, $"vss-{Guid.Parse(_id):D}");

    public static VssSnapshot? TryCreate(string volume)
    {
        try
        {
            using var shadowClass = new ManagementClass(@"root\cimv2", "Win32_ShadowCopy", null);
            using var args = shadowClass.GetMethodParameters("Create");
            args["Volume"] = volume;
            args["Context"] = "ClientAccessible";
            using var result = shadowClass.InvokeMethod("Create", args, null);
            var rc = Convert.ToUInt32(result["ReturnValue"]);
            if (rc != 0) throw new InvalidOperationException($"Win32_ShadowCopy.Create returned {rc}");
            var id = (string)result["ShadowID"];
            using var searcher = new ManagementObjectSearcher($"SELECT DeviceObject FROM Win32_ShadowCopy WHERE ID = '{id}'");
            foreach (var shadow in searcher.Get())
            {
                Log.Agent($"[VSS] Snapshot {id} of {volume}");
                var snapshot = new VssSnapshot(id, volume, (string)shadow["DeviceObject"]);
                Directory.CreateDirectory(snapshot.Marker);
                return snapshot;
            }
            throw new InvalidOperationException($"Shadow copy {id} not found");
        }
        catch (Exception ex)
        {
            Log.Agent($"[VSS] No snapshot of {volume}, reading live files: {ex.Message}");
            return null;
        }
    }

    /// <summary>The snapshot path of a live path on the snapshotted volume.</summary>
    public string MapPath(string livePath) =>
        livePath.StartsWith(_volume, StringComparison.OrdinalIgnoreCase)
            ? Path.Combine(_device + Path.DirectorySeparatorChar, livePath[_volume.Length..])
            : livePath;

    public void Dispose()
    {
        try
        {
            using var shadow = new ManagementObject($"Win32_ShadowCopy.ID='{_id}'");
            shadow.Delete();
            // A snapshot that could not be deleted keeps its marker, for VssReaper.
            Directory.Delete(Marker, recursive: true);
        }
        catch (Exception ex)
        {
            Log.Error($"[VSS] Could not delete snapshot {_id}: {ex.Message}");
        }
    }
}
