/*
 * Gathers the machine's security posture into one SecurityData object. It queries WMI classes,
 * reads registry values, and runs netsh, manage-bde, powercfg and net, then scrapes their text
 * output. CollectSecurityState is the only public entry point and fills the object step by step.
 * Each source sits inside its own try/catch, so a failing source leaves its fields at a fallback
 * such as false, -1, null or "unknown" and the remaining steps still run. BitLocker switches from
 * WMI to manage-bde only when the WMI query throws.
 */
using System.Diagnostics;
using System.Management;
using Microsoft.Win32;

namespace AlriVio.Agent.Common.Collectors;

/// <summary>
/// Collects security state from the OS.
/// </summary>
public static class SecurityCollector
{
    /// <summary>
    /// Defender's real-time flag is read once and reused for both DefenderEnabled and
    /// AvRealTimeProtection. AvRealTimeProtection therefore reflects Defender alone, not the
    /// third-party products that GetAntivirusStatus counts.
    /// </summary>
    public static SecurityData CollectSecurityState()
    {
        var defenderEnabled = IsDefenderEnabled();
        var data = new SecurityData
        {
            FirewallEnabled = IsFirewallEnabled(),
            DefenderEnabled = defenderEnabled,
            AntivirusStatus = GetAntivirusStatus(),
            AvRealTimeProtection = defenderEnabled,
        };

        // The remaining collectors change data in place. Each one runs even if an earlier one
        // found nothing or failed.
        CollectDefenderDetails(data);
        data.AvProductName = GetPrimaryAntivirusName();
        CollectBitLockerStatus(data);
        CollectOsLicense(data);
        data.FwStealthMode = IsStealthModeEnabled();
        CollectAccountSecurity(data);

        return data;
    }

    // -- Firewall --

    private static bool IsFirewallEnabled()
    {
        // Returns true when "ON" appears anywhere in netsh's output, ignoring case, so one enabled
        // profile is enough. A failed start, a timeout or any exception gives false.
        try
        {
            var startInfo = new ProcessStartInfo("netsh", "advfirewall show allprofiles state")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var proc = Process.Start(startInfo);
            if (proc is null) return false;
            // Stdout is drained before waiting so the child cannot stall on a full pipe. The timed
            // wait after it kills a process that still has not exited and reports false.
            var output = proc.StandardOutput.ReadToEnd();
            if (!proc.WaitForExit(5000)) { proc.Kill(); return false; }
            if (output.Contains("ON", StringComparison.OrdinalIgnoreCase)) return true;
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Checks if stealth mode is enabled in any firewall profile (DisableStealthMode unset or zero).
    /// </summary>
    private static bool IsStealthModeEnabled()
    {
        // Checks three profile keys and returns true if at least one exists with
        // DisableStealthMode absent or 0. Missing keys are skipped, so if none exist the result is
        // false. A non-numeric value makes Convert.ToInt32 throw, which turns the whole check into
        // false.
        try
        {
            var profiles = new[] { "DomainProfile", "PublicProfile", "StandardProfile" };
            var enabled = false;
            foreach (var profile in profiles)
            {
                using var key = Registry.LocalMachine.OpenSubKey(
                    $@"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\{profile}");
                if (key is null) continue;

                var stealthVal = key.GetValue("DisableStealthMode");
                if (stealthVal is null || Convert.ToInt32(stealthVal) == 0)
                    enabled = true;
            }
            return enabled;
        }
        catch { }
        return false;
    }

    // -- Antivirus --

    private static bool IsDefenderEnabled()
    {
        // Only the first MSFT_MpComputerStatus instance is read. No instance, a null property and
        // a WMI error all give false.
        try
        {
            using var searcher = new ManagementObjectSearcher(
                @"root\Microsoft\Windows\Defender",
                "SELECT RealTimeProtectionEnabled FROM MSFT_MpComputerStatus");
            foreach (ManagementObject obj in searcher.Get())
                return Convert.ToBoolean(obj["RealTimeProtectionEnabled"] ?? false);
        }
        catch { /* ignore */ }
        return false;
    }

    private static string GetAntivirusStatus()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(
                @"root\SecurityCenter2",
                "SELECT displayName, productState FROM AntiVirusProduct");
            var products = new System.Collections.Generic.List<string>();
            foreach (ManagementObject obj in searcher.Get())
            {
                var name = obj["displayName"]?.ToString() ?? "Unknown";
                var state = Convert.ToInt32(obj["productState"] ?? 0);
                // productState is treated as a bit field, and only bit 12 decides whether a
                // product is enabled. For example, 4096 >> 12 = 1, so enabled, while 256 >> 12 =
                // 0, so skipped.
                var isEnabled = ((state >> 12) & 0x1) == 1;
                if (isEnabled) products.Add(name);
            }
            // Enabled names are joined in query order, e.g. "A, B". "none" means the query worked
            // but nothing was enabled, while "unknown" means the query threw.
            return products.Count > 0 ? string.Join(", ", products) : "none";
        }
        catch { }
        return "unknown";
    }

    /// <summary>
    /// Returns the display name of the primary enabled antivirus product.
    /// </summary>
    private static string? GetPrimaryAntivirusName()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(
                @"root\SecurityCenter2",
                "SELECT displayName, productState FROM AntiVirusProduct");
            // Uses the same bit-12 test as GetAntivirusStatus but stops at the first enabled
            // product in enumeration order. That product's displayName may itself be null. No
            // match or an error also gives null.
            foreach (ManagementObject obj in searcher.Get())
            {
                var state = Convert.ToInt32(obj["productState"] ?? 0);
                var isEnabled = ((state >> 12) & 0x1) == 1;
                if (isEnabled)
                    return obj["displayName"]?.ToString();
            }
        }
        catch { }
        return null;
    }

    // -- Defender details --

    private static void CollectDefenderDetails(SecurityData data)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(
                @"root\Microsoft\Windows\Defender",
                "SELECT AntivirusSignatureAge, AntivirusSignatureLastUpdated, "
                + "AntivirusSignatureVersion, FullScanEndTime, QuickScanEndTime, "
                + "AMEngineVersion FROM MSFT_MpComputerStatus");
            // Reads only the first status instance, because of the break, and copies the signature
            // and engine fields. A missing signature age becomes -1 and missing versions become
            // empty strings.
            foreach (ManagementObject obj in searcher.Get())
            {
                data.DefenderSignatureAgeDays = Convert.ToInt32(obj["AntivirusSignatureAge"] ?? -1);
                data.DefenderSignatureVersion = obj["AntivirusSignatureVersion"]?.ToString() ?? "";
                data.DefenderEngineVersion = obj["AMEngineVersion"]?.ToString() ?? "";

                var fullScan = ParseWmiDateTime(obj["FullScanEndTime"]);
                var quickScan = ParseWmiDateTime(obj["QuickScanEndTime"]);
                DateTime? lastScan = null;
                // The later of the two scan end times wins, and if only one parses that one is
                // used. For example, a full scan three days ago and a quick scan yesterday give
                // yesterday.
                if (fullScan is not null && quickScan is not null)
                    lastScan = fullScan > quickScan ? fullScan : quickScan;
                else
                    lastScan = fullScan ?? quickScan;

                // When neither time parses, LastScanTime is left unchanged. Otherwise the time is
                // converted to UTC before formatting, so the trailing Z matches the value.
                if (lastScan is not null)
                    data.LastScanTime = lastScan.Value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ");
                break;
            }
        }
        catch { /* ignore */ }
    }

    // -- BitLocker --

    private static void CollectBitLockerStatus(SecurityData data)
    {
        // If the WMI query throws at any point, nothing is assigned here and manage-bde output is
        // parsed instead. A successful but empty result does not trigger the fallback; it reports
        // encryption as off with an empty volume list.
        try
        {
            using var searcher = new ManagementObjectSearcher(
                @"root\CIMV2\Security\MicrosoftVolumeEncryption",
                "SELECT DriveLetter, ProtectionStatus, EncryptionMethod FROM Win32_EncryptableVolume");
            var volumes = new System.Collections.Generic.List<string>();
            string? method = null;
            foreach (ManagementObject obj in searcher.Get())
            {
                var drive = obj["DriveLetter"]?.ToString() ?? "";
                var protStatus = Convert.ToInt32(obj["ProtectionStatus"] ?? 0);
                var encMethod = Convert.ToInt32(obj["EncryptionMethod"] ?? 0);
                // Only volumes with ProtectionStatus 1 are collected. The method label comes from
                // the first protected volume alone, and codes outside the table are reported as
                // plain "BitLocker".
                if (protStatus == 1) // Protected
                {
                    volumes.Add(drive);
                    if (method is null)
                    {
                        method = encMethod switch
                        {
                            1 => "AES-128 with Diffuser",
                            2 => "AES-256 with Diffuser",
                            3 => "AES-128",
                            4 => "AES-256",
                            5 => "Hardware Encryption",
                            6 => "XTS-AES-128",
                            7 => "XTS-AES-256",
                            _ => "BitLocker",
                        };
                    }
                }
            }
            data.EncryptionEnabled = volumes.Count > 0;
            data.EncryptedVolumes = volumes;
            data.EncryptionMethod = method;
        }
        catch
        {
            // Fallback to manage-bde
            try
            {
                CollectBitLockerFallback(data);
            }
            catch { /* ignore */ }
        }
    }

    /// <summary>
    /// Parses manage-bde -status text line by line. It remembers the most recent "Volume X:" header
    /// so a later protection line can be credited to that volume. Exceptions propagate to the
    /// caller's catch.
    /// </summary>
    private static void CollectBitLockerFallback(SecurityData data)
    {
        var startInfo = new ProcessStartInfo("manage-bde", "-status")
        {
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        using var proc = Process.Start(startInfo);
        if (proc is null) return;
        var output = proc.StandardOutput.ReadToEnd();
        // Allows 10 seconds, longer than the other tools get. On timeout it returns without
        // touching data.
        if (!proc.WaitForExit(10000)) { proc.Kill(); return; }

        var volumes = new System.Collections.Generic.List<string>();
        string? currentVolume = null;
        foreach (var line in output.Split('\n'))
        {
            var trimmed = line.Trim();
            if (trimmed.StartsWith("Volume ", StringComparison.OrdinalIgnoreCase) && trimmed.Contains(':'))
            {
                // For example, "Volume C: [OS]" splits to "C:", which is trimmed to "C" and
                // rebuilt as "C:".
                var parts = trimmed.Split(' ');
                if (parts.Length >= 2)
                    currentVolume = parts[1].TrimEnd(':').Trim() + ":";
            }
            // A volume is added when one line mentions both "Protection Status" and "Protection
            // On". Such lines that appear before any volume header are ignored.
            if (trimmed.Contains("Protection Status", StringComparison.OrdinalIgnoreCase)
                && trimmed.Contains("Protection On", StringComparison.OrdinalIgnoreCase)
                && currentVolume is not null)
            {
                volumes.Add(currentVolume);
            }
            // Takes the text after the first colon from the first Encryption Method line that does
            // not mention None. The null check keeps that first value, so any later volume's
            // method is ignored.
            if (trimmed.Contains("Encryption Method", StringComparison.OrdinalIgnoreCase)
                && data.EncryptionMethod is null
                && !trimmed.Contains("None", StringComparison.OrdinalIgnoreCase))
            {
                var value = trimmed.Split(':');
                if (value.Length >= 2)
                    data.EncryptionMethod = value[1].Trim();
            }
        }
        data.EncryptionEnabled = volumes.Count > 0;
        data.EncryptedVolumes = volumes;
    }

    // -- OS License --

    private static void CollectOsLicense(SecurityData data)
    {
        try
        {
            // The query keeps only nonzero-LicenseStatus products for the given ApplicationId, and
            // only the first returned row is used. Status 1 means licensed, and any other nonzero
            // status means not licensed. With no rows, OsLicensed is not assigned, while an
            // exception sets it to true.
            using var searcher = new ManagementObjectSearcher(
                "SELECT LicenseStatus, Name FROM SoftwareLicensingProduct "
                + "WHERE ApplicationId = '55c92734-d682-4d71-983e-d6ec3f16059f' "
                + "AND LicenseStatus > 0");
            foreach (ManagementObject obj in searcher.Get())
            {
                var status = Convert.ToInt32(obj["LicenseStatus"] ?? 0);
                data.OsLicensed = status == 1; // 1 = Licensed
                break;
            }
        }
        catch
        {
            // Fallback: assume licensed if OS is running
            data.OsLicensed = true;
        }

        try
        {
            // With no scope given, the query runs in the default root\cimv2 namespace. The first
            // Caption becomes OsEdition, and OsEdition is left unchanged on failure.
            using var searcher = new ManagementObjectSearcher(
                "SELECT Caption FROM Win32_OperatingSystem");
            foreach (ManagementObject obj in searcher.Get())
            {
                data.OsEdition = obj["Caption"]?.ToString();
                break;
            }
        }
        catch { }
    }

    // -- Additional --

    private static void CollectAccountSecurity(SecurityData data)
    {
        // Local admin count
        data.LocalAdminCount = GetLocalAdminCount();

        // Guest account
        data.GuestAccountEnabled = IsGuestAccountEnabled();

        // Auto-login (AutoAdminLogon)
        data.AutoLoginEnabled = IsAutoLoginEnabled();

        // Screen lock timeout (seconds)
        data.ScreenLockSeconds = GetScreenLockTimeout();

        // Password min length
        data.PasswordMinLength = GetPasswordMinLength();
    }

    private static int GetLocalAdminCount()
    {
        try
        {
            // Counts the Win32_GroupUser association rows whose GroupComponent is this machine's
            // group with that name, one row per member. -1 signals a failure, which keeps it
            // distinct from a real count of 0.
            var groupName = SecurityHelper.AdministratorsGroupName();
            using var searcher = new ManagementObjectSearcher(
                $"SELECT * FROM Win32_GroupUser WHERE GroupComponent=\"Win32_Group.Domain='{Environment.MachineName}',Name='{groupName}'\"");
            int count = 0;
            foreach (ManagementObject obj in searcher.Get()) count++;
            return count;
        }
        catch { return -1; }
    }

    private static bool IsGuestAccountEnabled()
    {
        try
        {
            // Only a local account named Guest is considered. No such account gives false, and a
            // null Disabled value is read as disabled.
            using var searcher = new ManagementObjectSearcher(
                "SELECT Disabled FROM Win32_UserAccount WHERE LocalAccount=TRUE AND Name='Guest'");
            foreach (ManagementObject obj in searcher.Get())
                return !Convert.ToBoolean(obj["Disabled"] ?? true); // Disabled=False means enabled
        }
        catch { }
        return false;
    }

    private static bool IsAutoLoginEnabled()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon");
            if (key is null) return false;
            // Only the exact string "1" counts as enabled. A missing value, "0" or any other text
            // gives false.
            var val = key.GetValue("AutoAdminLogon")?.ToString();
            return val == "1";
        }
        catch { return false; }
    }

    private static int GetScreenLockTimeout()
    {
        try
        {
            var startInfo = new ProcessStartInfo("powercfg", "/query SCHEME_CURRENT SUB_VIDEO VIDEOIDLE")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var proc = Process.Start(startInfo);
            if (proc is null) return -1;
            var output = proc.StandardOutput.ReadToEnd();
            if (!proc.WaitForExit(5000)) { proc.Kill(); return -1; }

            // Parse: "Current AC Power Setting Index: 0x..."
            foreach (var line in output.Split('\n'))
            {
                if (line.Contains("Current AC Power Setting Index", StringComparison.OrdinalIgnoreCase))
                {
                    // Takes the text after the last "0x" and parses it as hex. For example,
                    // "Current AC Power Setting Index: 0x0000012c" gives 300. Only the AC line is
                    // used, and -1 means not found, unparseable, timed out or failed.
                    var hex = line.Split("0x")[^1].Trim();
                    if (int.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out var seconds))
                        return seconds;
                }
            }
        }
        catch { }
        return -1;
    }

    private static int GetPasswordMinLength()
    {
        try
        {
            var startInfo = new ProcessStartInfo("net", "accounts")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var proc = Process.Start(startInfo);
            if (proc is null) return -1;
            var output = proc.StandardOutput.ReadToEnd();
            if (!proc.WaitForExit(5000)) { proc.Kill(); return -1; }

            foreach (var line in output.Split('\n'))
            {
                // Matches the minimum-length line by either of two label texts and parses the
                // number after the first colon. A non-numeric value fails TryParse and the search
                // goes on, ending at -1 if nothing parses.
                if (line.Contains("Minimum password length", StringComparison.OrdinalIgnoreCase)
                    || line.Contains("Lungimea minima", StringComparison.OrdinalIgnoreCase))
                {
                    var parts = line.Split(':');
                    if (parts.Length >= 2 && int.TryParse(parts[1].Trim(), out var len))
                        return len;
                }
            }
        }
        catch { }
        return -1;
    }

    /// <summary>
    /// Converts a WMI DMTF date string. Null, empty or unparseable input gives null instead of
    /// throwing, which lets the caller fall back to the other scan time.
    /// </summary>
    private static DateTime? ParseWmiDateTime(object? value)
    {
        if (value is null) return null;
        try
        {
            var str = value.ToString()!;
            if (string.IsNullOrEmpty(str)) return null;
            return ManagementDateTimeConverter.ToDateTime(str);
        }
        catch { return null; }
    }
}
