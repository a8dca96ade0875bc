/*
 * Builds a one-shot snapshot of this Windows machine's identity, hardware, OS, network and
 * local-account details for registration. Collect first fills cheap values from Environment, DNS,
 * the runtime and the time zone. It then runs a series of independent probes, mostly WMI queries
 * plus DriveInfo and NetworkInterface, each in its own try/catch, so a failing probe leaves only
 * its own fields unset. The probes share nothing but the profile being filled, so their order does
 * not matter. IsUserAdmin is a helper used only while listing local users.
 */
using AlriVio.Agent.Core;
using AlriVio.Agent.Core.Models;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace AlriVio.Agent.Common.Collectors;

/// <summary>
/// Collects comprehensive device hardware and OS profile for agent registration.
/// Uses System.Management (WMI) and managed networking APIs — no P/Invoke needed.
/// </summary>
public static class DeviceProfileCollector
{
    /// <summary>
    /// Only the initializer below runs outside a try block; every later probe swallows its own
    /// errors, so a failed probe leaves its fields at whatever the DeviceProfile initializer set.
    /// </summary>
    public static DeviceProfile Collect()
    {
        var profile = new DeviceProfile
        {
            ComputerName = Environment.MachineName,
            Hostname = System.Net.Dns.GetHostName(),
            OsType = "windows",
            OsVersion = Environment.OSVersion.Version.ToString(),
            OsName = RuntimeInformation.OSDescription,
            CpuCores = Environment.ProcessorCount,
            Timezone = TimeZoneInfo.Local.Id,
            Language = System.Globalization.CultureInfo.CurrentCulture.Name,
            CurrentUser = Environment.UserName,
            UptimeSeconds = Environment.TickCount64 / 1000
        };

        // CPU model via WMI
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_Processor");
            // Win32_Processor returns one row per processor. The loop takes the first row and
            // breaks, so only the first CPU's name is recorded.
            foreach (var obj in searcher.Get())
            {
                profile.CpuModel = obj["Name"]?.ToString()?.Trim() ?? "";
                break;
            }
        }
        catch { }

        // RAM total via WMI
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT TotalVisibleMemorySize FROM Win32_OperatingSystem");
            // For example, 16,777,216 KB yields 17,179,869,184 bytes. A null property is treated
            // as 0, leaving RamTotalBytes at 0.
            foreach (var obj in searcher.Get())
            {
                // TotalVisibleMemorySize is in KB, convert to bytes
                profile.RamTotalBytes = Convert.ToInt64(obj["TotalVisibleMemorySize"] ?? 0) * 1024;
                break;
            }
        }
        catch { }

        // Disk via DriveInfo (C: drive)
        try
        {
            // Picks the first ready drive whose root name starts with "C"; if none matches, both
            // disk fields keep their defaults. AvailableFreeSpace is the space available to the
            // current user, which can be less than the drive's total free space when quotas apply.
            var systemDrive = DriveInfo.GetDrives().FirstOrDefault(d => d.IsReady && d.Name.StartsWith("C"));
            if (systemDrive != null)
            {
                profile.DiskTotalBytes = systemDrive.TotalSize;
                profile.DiskFreeBytes = systemDrive.AvailableFreeSpace;
            }
        }
        catch { }

        // BIOS info via WMI
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT SerialNumber, SMBIOSBIOSVersion, ReleaseDate FROM Win32_BIOS");
            foreach (var obj in searcher.Get())
            {
                profile.SerialNumber = obj["SerialNumber"]?.ToString()?.Trim() ?? "";
                profile.BiosVersion = obj["SMBIOSBIOSVersion"]?.ToString()?.Trim() ?? "";
                var releaseDate = obj["ReleaseDate"]?.ToString();
                if (!string.IsNullOrEmpty(releaseDate))
                {
                    // ReleaseDate is a CIM datetime string; the converter parses it and only the
                    // date part is kept as yyyy-MM-dd. If parsing throws, SerialNumber and
                    // BiosVersion keep their values because they were assigned first.
                    profile.BiosReleaseDate = ManagementDateTimeConverter.ToDateTime(releaseDate).ToString("yyyy-MM-dd");
                }
                break;
            }
        }
        catch { }

        // Hardware UUID via WMI (Win32_ComputerSystemProduct)
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT UUID, Name FROM Win32_ComputerSystemProduct");
            foreach (var obj in searcher.Get())
            {
                profile.HardwareUuid = obj["UUID"]?.ToString() ?? "";
                profile.ModelIdentifier = obj["Name"]?.ToString() ?? "";
                break;
            }
        }
        catch { }

        // Model name
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Manufacturer, Model FROM Win32_ComputerSystem");
            foreach (var obj in searcher.Get())
            {
                // Interpolating a null property yields an empty string, so Trim removes the stray
                // space when Manufacturer or Model is missing. When both are missing, ModelName is
                // empty.
                profile.ModelName = $"{obj["Manufacturer"]} {obj["Model"]}".Trim();
                break;
            }
        }
        catch { }

        // Motherboard model
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Product FROM Win32_BaseBoard");
            foreach (var obj in searcher.Get())
            {
                profile.MotherboardModel = obj["Product"]?.ToString()?.Trim() ?? "";
                break;
            }
        }
        catch { }

        // OS build and install date
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT BuildNumber, InstallDate FROM Win32_OperatingSystem");
            foreach (var obj in searcher.Get())
            {
                profile.OsBuild = obj["BuildNumber"]?.ToString() ?? "";
                var installDate = obj["InstallDate"]?.ToString();
                if (!string.IsNullOrEmpty(installDate))
                {
                    // OsBuild is set before the install date is parsed, so a parse failure still
                    // keeps the build number.
                    profile.OsInstallDate = ManagementDateTimeConverter.ToDateTime(installDate).ToString("yyyy-MM-dd");
                }
                break;
            }
        }
        catch { }

        // FileVault equivalent: check if BitLocker is enabled on C:
        // Uses root\CIMV2\Security\MicrosoftVolumeEncryption namespace (requires elevation on some systems)
        try
        {
            using var searcher = new ManagementObjectSearcher(
                @"root\CIMV2\Security\MicrosoftVolumeEncryption",
                "SELECT ProtectionStatus FROM Win32_EncryptableVolume WHERE DriveLetter='C:'");
            foreach (var obj in searcher.Get())
            {
                // Only ProtectionStatus 1 counts as enabled. If no row matches C:, the property is
                // left unchanged.
                profile.FilevaultEnabled = Convert.ToInt32(obj["ProtectionStatus"] ?? 0) == 1;
                break;
            }
        }
        catch
        {
            // BitLocker query fails without elevation — not a blocker
            profile.FilevaultEnabled = false;
        }

        // Network interfaces via NetworkInterface class
        try
        {
            var interfaces = NetworkInterface.GetAllNetworkInterfaces();
            foreach (var ni in interfaces)
            {
                // Skips interfaces that are not up, and loopback. The try wraps the whole loop, so
                // an exception on one interface stops collection for the rest but keeps what was
                // already added.
                if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;

                var mac = ni.GetPhysicalAddress().ToString();
                if (!string.IsNullOrEmpty(mac) && mac != "000000000000")
                {
                    // PhysicalAddress.ToString gives bare hex digits; the range splits them into
                    // pairs joined by colons, so 001A2B3C4D5E becomes 00:1A:2B:3C:4D:5E.
                    profile.MacAddresses.Add(new MacAddress { Interface = ni.Name, Address = string.Join(":", Enumerable.Range(0, mac.Length / 2).Select(i => mac.Substring(i * 2, 2))) });
                }

                // Records every unicast address on a kept interface, both IPv4 and IPv6, each
                // tagged with the interface name.
                foreach (var addr in ni.GetIPProperties().UnicastAddresses)
                {
                    profile.IpAddresses.Add(new IpAddress
                    {
                        Interface = ni.Name,
                        Address = addr.Address.ToString(),
                        IsIpv6 = addr.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6
                    });
                }
            }
        }
        catch { }

        // Local users via WMI Win32_UserAccount
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Name, FullName, SID, Disabled FROM Win32_UserAccount WHERE LocalAccount=True");
            foreach (var obj in searcher.Get())
            {
                var disabled = Convert.ToBoolean(obj["Disabled"] ?? false);
                // A missing Disabled value is read as false, so that account is kept.
                if (disabled) continue;

                var username = obj["Name"]?.ToString() ?? "";
                var sid = obj["SID"]?.ToString() ?? "";
                // A SID ending in -500 is the built-in Administrator account and counts as admin
                // without the group lookup. The || short-circuits, so IsUserAdmin runs its
                // separate WMI query only for other accounts.
                var isAdmin = sid.EndsWith("-500") || IsUserAdmin(username);

                // Uid, HomeDirectory and HasPassword are fixed or derived rather than read. The
                // home path is always built as C:\Users\<name>, whatever the account's real
                // profile path is.
                profile.LocalUsers.Add(new LocalUser
                {
                    Username = username,
                    FullName = obj["FullName"]?.ToString() ?? "",
                    Uid = 0, // Windows UIDs come from SID, not numeric
                    IsAdmin = isAdmin,
                    HomeDirectory = Path.Combine(@"C:\Users", username),
                    HasPassword = true // assume password is set for active local accounts
                });
            }
        }
        catch { }

        return profile;
    }

    /// <summary>
    /// Checks if a username belongs to the local Administrators group via WMI.
    /// </summary>
    private static bool IsUserAdmin(string username)
    {
        // Lists the Win32_GroupUser associations whose group is the named administrators group on
        // this machine, then tests each member reference. Any WMI failure, or no match, returns
        // false.
        try
        {
            var domain = Environment.MachineName;
            var groupName = SecurityHelper.AdministratorsGroupName();
            var query = $"SELECT * FROM Win32_GroupUser WHERE GroupComponent=\"Win32_Group.Domain='{domain}',Name='{groupName}'\"";
            using var searcher = new ManagementObjectSearcher(query);
            foreach (var obj in searcher.Get())
            {
                var groupUser = obj["PartComponent"]?.ToString() ?? "";
                // A case-insensitive substring test on the member's WMI path; it compares only the
                // Name key, not the member's domain.
                if (groupUser.Contains($"Name=\"{username}\"", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }
        catch { }
        return false;
    }
}
