/*
 * Reads physical-disk health and battery state from WMI and the system power status into agent
 * models. CollectBridgeData pairs a per-disk list of name, health label and temperature with an
 * optional battery record. CollectDiskReliability separately merges MSFT_PhysicalDisk rows with
 * MSFT_StorageReliabilityCounter rows by DeviceId. The two disk paths map the same HealthStatus
 * codes to different labels (OK/WARN/FAIL versus HEALTHY/WARNING/UNHEALTHY). Each query swallows
 * its own errors, so a missing namespace or class yields empty lists or unset fields instead of an
 * exception.
 */
using System.Management;
using AlriVio.Agent.Core;
using AlriVio.Agent.Core.Models;

namespace AlriVio.Agent.Common.Collectors;

/// <summary>
/// Collects disk health info via WMI on Windows.
/// Queries MSFT_PhysicalDisk and MSFT_StorageReliabilityCounter for SMART-like data,
/// and the system power status plus root\WMI battery classes for battery info.
/// </summary>
public static class DiskHealthCollector
{
    public static BridgeData CollectBridgeData()
    {
        // Disks and Battery are gathered independently; Battery is null when no power status is
        // available.
        var data = new BridgeData
        {
            Disks = CollectSmartDisks(),
            Battery = CollectBattery()
        };
        return data;
    }

    public static List<DiskReliabilityInfo> CollectDiskReliability()
    {
        // Keyed by the raw DeviceId so the second query can find the entry made by the first. The
        // stored DeviceId gets a prefix, so a raw "0" becomes "PhysicalDisk0".
        var disks = new Dictionary<string, DiskReliabilityInfo>();

        try
        {
            var physDiskQuery = "SELECT DeviceId, MediaType, HealthStatus FROM MSFT_PhysicalDisk";
            using var physSearcher = new ManagementObjectSearcher(@"root\Microsoft\Windows\Storage", physDiskQuery);
            foreach (var obj in physSearcher.Get())
            {
                var deviceId = obj["DeviceId"]?.ToString() ?? "";
                // Codes 3, 4 and 5 map to HDD, SSD and SCM. A missing value reads as 0 and, like
                // any other code, becomes UNKNOWN.
                string mediaType = Convert.ToInt32(obj["MediaType"] ?? 0) switch
                {
                    3 => "HDD",
                    4 => "SSD",
                    5 => "SCM",
                    _ => "UNKNOWN"
                };

                // A missing HealthStatus reads as 0 and is therefore reported as OK.
                string smartStatus = Convert.ToInt32(obj["HealthStatus"] ?? 0) switch
                {
                    0 => "OK",
                    1 => "WARN",
                    2 => "FAIL",
                    _ => "UNKNOWN"
                };

                // A repeated DeviceId replaces the earlier entry rather than throwing.
                disks[deviceId] = new DiskReliabilityInfo
                {
                    DeviceId = "PhysicalDisk" + deviceId,
                    MediaType = mediaType,
                    SmartStatus = smartStatus
                };
            }
        }
        catch { }

        // This query runs even if the first one failed, so reliability counters can still be
        // returned on their own.
        try
        {
            var reliQuery = "SELECT DeviceId, PowerOnHours, Wear FROM MSFT_StorageReliabilityCounter";
            using var reliSearcher = new ManagementObjectSearcher(@"root\Microsoft\Windows\Storage", reliQuery);
            foreach (var obj in reliSearcher.Get())
            {
                var deviceId = obj["DeviceId"]?.ToString() ?? "";

                // A counter row with no matching physical-disk row still gets an entry, with only
                // DeviceId set and MediaType and SmartStatus left at their defaults.
                if (!disks.TryGetValue(deviceId, out var info))
                {
                    info = new DiskReliabilityInfo { DeviceId = "PhysicalDisk" + deviceId };
                    disks[deviceId] = info;
                }

                info.PowerOnHours = Convert.ToUInt64(obj["PowerOnHours"] ?? 0);
                // Wear is clamped into 0–100 before the unsigned cast, so 120 becomes 100 and -5
                // becomes 0 instead of wrapping to a huge value.
                info.SsdLifeUsedPct = (uint)Math.Clamp(Convert.ToInt32(obj["Wear"] ?? 0), 0, 100);
            }
        }
        catch { }

        return disks.Values.ToList();
    }

    /// <summary>
    /// Collects SMART-like disk health status for bridge data.
    /// </summary>
    private static List<SmartDiskInfo> CollectSmartDisks()
    {
        var result = new List<SmartDiskInfo>();

        try
        {
            // Temperature lives on the reliability counter class, keyed by DeviceId.
            var temps = new Dictionary<string, object?>();
            // This try is nested, so if the temperature query fails, disks are still listed with
            // null temperatures.
            try
            {
                using var reliSearcher = new ManagementObjectSearcher(@"root\Microsoft\Windows\Storage",
                    "SELECT DeviceId, Temperature FROM MSFT_StorageReliabilityCounter");
                foreach (var reli in reliSearcher.Get())
                    temps[reli["DeviceId"]?.ToString() ?? ""] = reli["Temperature"];
            }
            catch { }

            var query = "SELECT DeviceId, FriendlyName, HealthStatus FROM MSFT_PhysicalDisk";
            using var searcher = new ManagementObjectSearcher(@"root\Microsoft\Windows\Storage", query);
            foreach (var obj in searcher.Get())
            {
                var healthStatus = Convert.ToInt32(obj["HealthStatus"] ?? 0);
                int? tempCelsius = null;
                temps.TryGetValue(obj["DeviceId"]?.ToString() ?? "", out var rawTempObj);
                // Values above 100 are treated as Kelvin and converted to Celsius.
                if (rawTempObj is not null)
                {
                    var rawTemp = Convert.ToInt32(rawTempObj);
                    // For example, a reading of 310 becomes 37, while 45 stays 45. A disk with no
                    // counter row, or a null Temperature, keeps TemperatureCelsius null.
                    tempCelsius = rawTemp > 100 ? rawTemp - 273 : rawTemp;
                }

                result.Add(new SmartDiskInfo
                {
                    Model = obj["FriendlyName"]?.ToString() ?? "Unknown",
                    HealthStatus = healthStatus switch
                    {
                        0 => "HEALTHY",
                        1 => "WARNING",
                        2 => "UNHEALTHY",
                        _ => "UNKNOWN"
                    },
                    TemperatureCelsius = tempCelsius
                });
            }
        }
        catch { }

        return result;
    }

    private static BatteryInfo? CollectBattery()
    {
        // When this returns null, no battery record is produced and Battery stays null.
        var ps = NativeHelpers.GetBatteryStatus();
        if (ps is null)
            return null;

        var ps_val = ps.Value;
        // A BatteryLifePercent above 100 is reported as 0. Either bit 0x08 of BatteryFlag or an
        // ACLineStatus of 1 sets IsCharging.
        var info = new BatteryInfo
        {
            Percentage = ps_val.BatteryLifePercent > 100 ? 0 : ps_val.BatteryLifePercent,
            IsCharging = (ps_val.BatteryFlag & 0x08) != 0 || ps_val.ACLineStatus == 1
        };

        // Additional battery info via WMI
        CollectBatteryHealth(info);

        return info;
    }

    /// <summary>
    /// Queries root\WMI battery classes for battery health and cycle count.
    /// Not available on desktop systems without batteries — silently skips.
    /// </summary>
    private static void CollectBatteryHealth(BatteryInfo info)
    {
        // The three queries share one try, so an exception in an earlier query also skips the
        // later ones; values already written to info stay.
        try
        {
            // Query static design capacity from BatteryStaticData (WMI battery class)
            const string staticQuery = "SELECT DesignedCapacity FROM BatteryStaticData";
            long designCapacityMwh = 0;
            using (var staticSearcher = new ManagementObjectSearcher(@"root\WMI", staticQuery))
            {
                foreach (var obj in staticSearcher.Get())
                {
                    designCapacityMwh = Convert.ToInt64(obj["DesignedCapacity"] ?? 0);
                    break;
                }
            }

            // Query current full-charged capacity from BatteryFullChargedCapacity
            const string fullCapacityQuery = "SELECT FullChargedCapacity FROM BatteryFullChargedCapacity";
            long fullChargeCapacityMwh = 0;
            using (var fullCapacitySearcher = new ManagementObjectSearcher(@"root\WMI", fullCapacityQuery))
            {
                foreach (var obj in fullCapacitySearcher.Get())
                {
                    fullChargeCapacityMwh = Convert.ToInt64(obj["FullChargedCapacity"] ?? 0);
                    break;
                }
            }

            // Requiring both capacities to be positive also prevents division by zero. Multiplying
            // before dividing keeps integer precision: 45,000 against a 50,000 mWh design gives
            // 90, and a capacity above design gives more than 100.
            if (designCapacityMwh > 0 && fullChargeCapacityMwh > 0)
            {
                // Health = (current full charge / design capacity) * 100
                info.HealthPercent = (int)((fullChargeCapacityMwh * 100) / designCapacityMwh);
                info.DesignCapacityMwh = designCapacityMwh;
                info.FullChargeCapacityMwh = fullChargeCapacityMwh;
            }

            // Query cycle count from BatteryCycleCount
            using (var cycleSearcher = new ManagementObjectSearcher(@"root\WMI", "SELECT CycleCount FROM BatteryCycleCount"))
            {
                foreach (var obj in cycleSearcher.Get())
                {
                    var cycleObj = obj["CycleCount"];
                    // A null CycleCount leaves info.CycleCount unchanged.
                    if (cycleObj is not null)
                        info.CycleCount = Convert.ToInt32(cycleObj);
                    break;
                }
            }
        }
        catch
        {
            // WMI battery queries may not be available on all systems
        }
    }
}
