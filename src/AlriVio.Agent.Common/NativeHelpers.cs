using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace AlriVio.Agent.Common;

/// <summary>
/// Win32 reads the collectors need without WMI: memory and power status (kernel32), CPU and OS
/// names (registry), system identity from the raw SMBIOS table. Each returns null when the call
/// fails, e.g. off Windows.
/// </summary>
public static class NativeHelpers
{
    [StructLayout(LayoutKind.Sequential)]
    public struct MEMORYSTATUSEX
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SYSTEM_POWER_STATUS
    {
        public byte ACLineStatus;
        public byte BatteryFlag;
        public byte BatteryLifePercent;
        public byte SystemStatusFlag;
        public int BatteryLifeTime;
        public int BatteryFullLifeTime;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX buffer);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemPowerStatus(out SYSTEM_POWER_STATUS status);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint GetSystemFirmwareTable(uint provider, uint tableId, byte[]? buffer, uint size);

    public static MEMORYSTATUSEX? GetMemoryStatus()
    {
        try
        {
            var ms = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
            return GlobalMemoryStatusEx(ref ms) ? ms : null;
        }
        catch { return null; }
    }

    /// <summary>Null also when the machine has no system battery (BatteryFlag 128).</summary>
    public static SYSTEM_POWER_STATUS? GetBatteryStatus()
    {
        try
        {
            if (!GetSystemPowerStatus(out var ps)) return null;
            return ps.BatteryFlag == 128 ? null : ps;
        }
        catch { return null; }
    }

    public static string? GetCpuModelName()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
            return key?.GetValue("ProcessorNameString")?.ToString()?.Trim();
        }
        catch { return null; }
    }

    /// <summary>e.g. "Windows 11 Pro 23H2 (build 22631.3447)".</summary>
    public static string? GetOsDisplayName()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            if (key is null) return null;
            var product = key.GetValue("ProductName")?.ToString() ?? "Windows";
            var build = key.GetValue("CurrentBuild")?.ToString() ?? "";
            // Windows 11 keeps "Windows 10" in ProductName; build 22000 is its first release.
            if (int.TryParse(build, out var b) && b >= 22000) product = product.Replace("Windows 10", "Windows 11");
            var display = key.GetValue("DisplayVersion")?.ToString();
            var ubr = key.GetValue("UBR")?.ToString();
            var name = string.IsNullOrEmpty(display) ? product : $"{product} {display}";
            return build.Length == 0 ? name : $"{name} (build {build}{(ubr is null ? "" : "." + ubr)})";
        }
        catch { return null; }
    }

    /// <summary>Serial number, manufacturer and product name from the SMBIOS System Information (type 1) structure.</summary>
    public static (string? serial, string? manufacturer, string? product) GetSmbiosInfo()
    {
        try
        {
            const uint Rsmb = 0x52534D42; // 'RSMB'
            var size = GetSystemFirmwareTable(Rsmb, 0, null, 0);
            if (size == 0) return (null, null, null);
            var buf = new byte[size];
            if (GetSystemFirmwareTable(Rsmb, 0, buf, size) == 0) return (null, null, null);

            // RawSMBIOSData: 4 version bytes, a 4-byte table length, then the structures. Each
            // structure is a formatted area (type, length, handle, ...) followed by its strings,
            // each NUL-terminated, the set ending with an extra NUL.
            int end = (int)Math.Min(buf.Length, 8 + BitConverter.ToUInt32(buf, 4));
            int pos = 8;
            while (pos + 4 <= end)
            {
                int type = buf[pos], length = buf[pos + 1];
                if (length < 4 || pos + length > end) break;
                var strings = new List<string>();
                int s = pos + length;
                while (s < end && buf[s] != 0)
                {
                    int z = Array.IndexOf(buf, (byte)0, s, end - s);
                    if (z < 0) z = end;
                    strings.Add(Encoding.ASCII.GetString(buf, s, z - s).Trim());
                    s = z + 1;
                }
                if (type == 1 && length >= 8)
                {
                    string? Str(int i) => i > 0 && i <= strings.Count && strings[i - 1].Length > 0 ? strings[i - 1] : null;
                    return (Str(buf[pos + 7]), Str(buf[pos + 4]), Str(buf[pos + 5]));
                }
                if (type == 127) break; // end-of-table
                // No strings: the formatted area is followed by two NULs; otherwise s is on the final NUL.
                pos = strings.Count == 0 ? s + 2 : s + 1;
            }
        }
        catch { }
        return (null, null, null);
    }
}

/// <summary>Physical memory in use and in total, in bytes; (0, 0) when it cannot be read.</summary>
public static class SystemMemoryProbe
{
    public static (ulong used, ulong total) Read()
    {
        var ms = NativeHelpers.GetMemoryStatus();
        if (ms is null) return (0, 0);
        return (ms.Value.ullTotalPhys - ms.Value.ullAvailPhys, ms.Value.ullTotalPhys);
    }
}
