using System.Management;
using System.Runtime.InteropServices;
using AlriVio.Agent.Common;
using AlriVio.BackupEngine.Shared.Models;

namespace AlriVio.BackupEngine.Pipeline;

/// <summary>
/// Lists physical disks through WMI, reads each partition table by IOCTL, then attaches drive
/// letters and file systems from WMI.
/// </summary>
public sealed class DiskInventory
{
    private readonly Logger _log = Logger.Instance;

    // Partition type GUIDs for GPT partitions
    private const string TypeGuidEsp = "c12a7328-f81f-11d2-ba4b-00a0c93ec93b";       // EFI System Partition
    private const string TypeGuidMsr = "e3c9e316-0b5c-4db8-817d-f92df00215ae";       // Microsoft Reserved
    private const string TypeGuidBasicData = "ebd0a0a2-b9e5-4433-87c0-68b6b72699c7"; // Windows Data
    private const string TypeGuidRecovery = "de94bba4-06d1-4d40-a16a-bfd50179d6ac";  // Windows RE

    /// <summary>
    /// Classifies a partition kind from its partition-type GUID. Called from the
    /// DeviceIoControl layout parser, which has the type GUID to hand but not yet the
    /// drive letter / file system (those come from the later WMI enumeration pass).
    /// </summary>
    public static string ClassifyPartition(string typeGuid, string? fileSystem)
    {
        // The type GUID is lowercased because the constants are lowercase and Guid.ToString yields
        // lowercase too; fileSystem is not used.
        return typeGuid.ToLowerInvariant() switch
        {
            TypeGuidEsp => "esp",
            TypeGuidMsr => "msr",
            TypeGuidRecovery => "recovery",
            // GPT Basic Data (the standard type for OS and data volumes alike) and
            // everything else is generic data.
            TypeGuidBasicData => "data",
            _ => "data",
        };
    }

    /// <summary>
    /// Refines a data partition's kind from its resolved drive letter. The volume that
    /// hosts the Windows system root (%SystemRoot%, e.g. C:) is the OS partition.
    /// Only applied after the drive letter is resolved, hence the separate pass.
    /// </summary>
    public static void RefineKindByDriveLetter(PartitionCapture p, string systemRoot)
    {
        if (string.IsNullOrEmpty(p.DriveLetter)) return;
        // esp, msr and recovery keep their kind even if they have a drive letter.
        if (p.Kind != "data") return; // only refine plain data partitions
        // systemRoot is e.g. "C:\Windows"; compare the drive letter prefix case-insensitively.
        var sysLetter = systemRoot.Length > 0 ? systemRoot[0].ToString() : null;
        // Compares only the first character of systemRoot with the letter that ResolveDriveLetters
        // stored without its colon.
        if (sysLetter is not null && string.Equals(p.DriveLetter, sysLetter, StringComparison.OrdinalIgnoreCase))
            p.Kind = "os";
    }

    public List<DiskCapture> Enumerate()
    {
        var disks = new List<DiskCapture>();

        using var searcher = new ManagementObjectSearcher(
            "SELECT Index, Size, BytesPerSector, InterfaceType FROM Win32_DiskDrive");

        foreach (var obj in searcher.Get())
        {
            var disk = new DiskCapture
            {
                DiskNumber = Convert.ToInt32(obj["Index"]),
                SizeBytes = Convert.ToInt64(obj["Size"] ?? 0L),
                SectorSize = Convert.ToInt32(obj["BytesPerSector"] ?? 512),
            };

            // A disk whose layout cannot be read is logged and left out of the list, while the
            // other disks are still enumerated.
            try
            {
                disk.Partitions = ReadPartitionLayout(disk.DiskNumber, out var diskType, out var diskGuid);
                disk.Type = diskType;
                disk.DiskGuid = diskGuid;

                // Resolve drive letters via WMI LogicalDisk <-> DiskPartition association
                try { ResolveDriveLetters(disk); }
                catch (Exception ex) { _log.Agent($"[DiskInventory] Drive letter resolution failed for disk {disk.DiskNumber}: {ex.Message}"); }

                // Refine OS/system partition kind now that drive letters are resolved.
                var systemRoot = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                foreach (var p in disk.Partitions)
                    RefineKindByDriveLetter(p, systemRoot);

                disks.Add(disk);
            }
            catch (Exception ex)
            {
                _log.Agent($"[DiskInventory] Failed to enumerate disk {disk.DiskNumber}: {ex.Message}");
            }
        }

        _log.Agent($"[DiskInventory] Enumerated {disks.Count} physical disks");
        return disks;
    }

    /// <summary>
    /// Reads the partition layout directly from the device using IOCTL_DISK_GET_DRIVE_LAYOUT_EX,
    /// which returns the exact partition offsets, lengths, and GPT type GUIDs.
    /// </summary>
    private List<PartitionCapture> ReadPartitionLayout(int diskNumber, out string diskType, out string diskGuid)
    {
        diskType = "GPT";
        diskGuid = "";
        var partitions = new List<PartitionCapture>();

        var path = $@"\\.\PhysicalDrive{diskNumber}";
        // Opens read-only (GENERIC_READ) with shared read/write access and OPEN_EXISTING, so the
        // disk stays usable by others.
        var handle = NtfsInterop.CreateFileW(path, 0x80000000, 3, IntPtr.Zero, 3, 0, IntPtr.Zero);
        if (handle == new IntPtr(-1))
            throw new InvalidOperationException($"Cannot open {path}");

        try
        {
            // DRIVE_LAYOUT_INFORMATION_EX:
            //  0: PartitionStyle (DWORD) — 0=MBR, 1=GPT
            //  4: PartitionCount (DWORD)
            //  8-23: Gpt.DiskId (GUID)
            // 24-31: Gpt.StartingUsableOffset (LARGE_INTEGER)
            // 32-39: Gpt.UsableLength (LARGE_INTEGER)
            // 40-43: Gpt.MaxPartitionCount (DWORD)
            // 48+: PartitionEntry[] (each 144 bytes)
            const int LayoutBufSize = 48 + 128 * 144;
            var layoutBuf = Marshal.AllocHGlobal(LayoutBufSize);
            try
            {
                if (!NtfsInterop.DeviceIoControl(handle, NtfsInterop.IOCTL_DISK_GET_DRIVE_LAYOUT_EX,
                        IntPtr.Zero, 0, layoutBuf, LayoutBufSize, out var _, IntPtr.Zero))
                    throw new InvalidOperationException($"IOCTL_DISK_GET_DRIVE_LAYOUT_EX failed for {path}");

                var style = Marshal.ReadInt32(layoutBuf, 0);
                var partCount = Marshal.ReadInt32(layoutBuf, 4);
                // Any style other than GPT, RAW included, is reported as MBR.
                diskType = style == NtfsInterop.PARTITION_STYLE_GPT ? "GPT" : "MBR";

                if (style == NtfsInterop.PARTITION_STYLE_GPT)
                {
                    var diskIdBytes = new byte[16];
                    Marshal.Copy(layoutBuf + 8, diskIdBytes, 0, 16);
                    // The Guid(byte[]) constructor reads the first three fields little-endian,
                    // matching the in-memory GUID layout Windows returns.
                    diskGuid = new Guid(diskIdBytes).ToString();
                }

                // Partition entries start at offset 48 (header: Style=4 + Count=4 + Guid=16 + Usable=16 + Reserved=8)
                for (int i = 0; i < partCount; i++)
                {
                    // Example: entry 2 starts at 48 + 2 * 144 = 336 bytes into the buffer.
                    var entryOffset = 48 + i * 144;
                    // PARTITION_INFORMATION_EX layout:
                    //  +0: PartitionStyle (DWORD) — MBR/GPT
                    //  +8: StartingOffset (LARGE_INTEGER)
                    // +16: PartitionLength (LARGE_INTEGER)
                    // +24: PartitionNumber (DWORD)
                    // +28: RewritePartition, IsServicePartition (BOOLEAN)
                    // +32: Union { Mbr, Gpt {+32 PartitionType GUID, +48 PartitionId, +64 Attributes, +72 Name} }
                    var entryStyle = Marshal.ReadInt32(layoutBuf, entryOffset);
                    var offset = Marshal.ReadInt64(layoutBuf, entryOffset + 8);
                    var length = Marshal.ReadInt64(layoutBuf, entryOffset + 16);
                    var partNum = Marshal.ReadInt32(layoutBuf, entryOffset + 24);

                    // A zero length marks an unused slot, which MBR tables often report.
                    if (length == 0) continue;

                    var partition = new PartitionCapture
                    {
                        Index = partNum,
                        Offset = offset,
                        Length = length,
                    };

                    // MBR entries keep TypeGuid and PartitionGuid unset and are classified through
                    // the default arm.
                    if (entryStyle == NtfsInterop.PARTITION_STYLE_GPT)
                    {
                        // Gpt union at base+32: PartitionType GUID (16) + PartitionId GUID (16)
                        const int GptUnionOff = 32;
                        var typeBytes = new byte[16];
                        Marshal.Copy(layoutBuf + entryOffset + GptUnionOff, typeBytes, 0, 16);
                        partition.TypeGuid = new Guid(typeBytes).ToString();

                        var idBytes = new byte[16];
                        Marshal.Copy(layoutBuf + entryOffset + GptUnionOff + 16, idBytes, 0, 16);
                        partition.PartitionGuid = new Guid(idBytes).ToString();
                    }

                    partition.Kind = ClassifyPartition(partition.TypeGuid, null);
                    partitions.Add(partition);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(layoutBuf);
            }
        }
        finally
        {
            NtfsInterop.CloseHandle(handle);
        }

        return partitions;
    }

    /// <summary>
    /// Fills DriveLetter, FileSystem, Label, ClusterSize on partitions that already
    /// have offsets.
    /// </summary>
    private void ResolveDriveLetters(DiskCapture disk)
    {
        // Get all logical disks with their file systems in one pass
        using var logSearcher = new ManagementObjectSearcher(
            "SELECT DeviceID, FileSystem, VolumeName, BlockSize FROM Win32_LogicalDisk");

        // Map: deviceID → (fileSystem, label, clusterSize)
        var logicalMap = new Dictionary<string, (string fs, string label, int cluster)>();
        foreach (var obj in logSearcher.Get())
        {
            // Stored without the colon so keys line up with the drive letters from the association
            // query.
            var dev = obj["DeviceID"]?.ToString()?.TrimEnd(':');
            var fs = obj["FileSystem"]?.ToString() ?? "";
            var vol = obj["VolumeName"]?.ToString() ?? "";
            var cluster = Convert.ToInt32(obj["BlockSize"] ?? 0);
            if (!string.IsNullOrEmpty(dev))
                logicalMap[dev] = (fs, vol, cluster);
        }

        // Map DiskPartition → LogicalDisk via the WMI association
        using var assocSearcher = new ManagementObjectSearcher(
            $@"ASSOCIATORS OF {{Win32_DiskDrive.DeviceID='\\\\.\\PHYSICALDRIVE{disk.DiskNumber}'}} WHERE AssocClass=Win32_DiskDriveToDiskPartition");

        foreach (var part in assocSearcher.Get())
        {
            var partDeviceId = part["DeviceID"]?.ToString() ?? "";

            // Find the logical disk associated with this partition
            using var logAssoc = new ManagementObjectSearcher(
                $@"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{partDeviceId}'}} WHERE AssocClass=Win32_LogicalDiskToPartition");

            foreach (var log in logAssoc.Get())
            {
                var driveLetter = log["DeviceID"]?.ToString()?.TrimEnd(':');
                if (string.IsNullOrEmpty(driveLetter)) continue;

                // Partition device ID is like "Disk #0, Partition #1";
                // extract the numeric partition index after the last '#'.
                var partIndex = ExtractPartitionIndex(partDeviceId);

                // Match to existing PartitionCapture and fill in drive letter + file system
                var match = disk.Partitions.FirstOrDefault(p => p.Index == partIndex + 1);
                if (match is not null && logicalMap.TryGetValue(driveLetter, out var info))
                {
                    match.DriveLetter = driveLetter;
                    match.FileSystem = info.fs;
                    match.Label = info.label;
                    // A BlockSize of zero or absent becomes null, not a cluster size of 0.
                    match.ClusterSize = info.cluster > 0 ? info.cluster : null;
                }
            }
        }
    }

    private static int ExtractPartitionIndex(string deviceId)
    {
        var hashIndex = deviceId.LastIndexOf('#');
        if (hashIndex < 0)
            return -1;

        // Example: "Disk #0, Partition #1" yields 1, and a non-numeric tail yields -1.
        return int.TryParse(deviceId[(hashIndex + 1)..], out var index)
            ? index
            : -1;
    }
}
