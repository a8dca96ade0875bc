/*
 * Describes one device for the wire contract: DeviceProfile carries naming, OS, hardware, disk and
 * session data, plus lists of IpAddress, MacAddress and LocalUser entries. Keys are the snake_case
 * names in each JsonPropertyName, so renaming a C# property leaves the JSON unchanged, but
 * changing a key alters the contract.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace AlriVio.Agent.Core.Models
{
    /// <summary>
    /// Device identification &amp; OS metadata. Field names match the wire
    /// contract exactly.
    /// </summary>
    public sealed class DeviceProfile
    {
        [JsonPropertyName("computer_name")]    public string ComputerName { get; set; } = "";
        [JsonPropertyName("hostname")]         public string Hostname { get; set; } = "";
        /// <summary>
        /// Defaults to "unknown" rather than empty, so a profile whose OS type was never set still
        /// sends a non-empty value.
        /// </summary>
        [JsonPropertyName("os_type")]          public string OsType { get; set; } = "unknown";
        [JsonPropertyName("os_version")]       public string OsVersion { get; set; } = "";
        [JsonPropertyName("os_build")]         public string OsBuild { get; set; } = "";
        [JsonPropertyName("os_name")]          public string OsName { get; set; } = "";
        [JsonPropertyName("cpu_model")]        public string CpuModel { get; set; } = "";
        /// <summary>
        /// Numeric fields default to zero, which on the wire looks the same as a real reading of
        /// zero.
        /// </summary>
        [JsonPropertyName("cpu_cores")]        public int CpuCores { get; set; }
        /// <summary>
        /// Byte counts are long because an int tops out at 2,147,483,647, about 2 GiB.
        /// </summary>
        [JsonPropertyName("ram_total_bytes")]  public long RamTotalBytes { get; set; }
        [JsonPropertyName("disk_total_bytes")] public long DiskTotalBytes { get; set; }
        [JsonPropertyName("disk_free_bytes")]  public long DiskFreeBytes { get; set; }
        [JsonPropertyName("serial_number")]    public string SerialNumber { get; set; } = "";
        [JsonPropertyName("hardware_uuid")]    public string HardwareUuid { get; set; } = "";
        [JsonPropertyName("model_identifier")] public string ModelIdentifier { get; set; } = "";
        [JsonPropertyName("model_name")]       public string ModelName { get; set; } = "";
        [JsonPropertyName("motherboard_model")] public string MotherboardModel { get; set; } = "";
        [JsonPropertyName("bios_version")]     public string BiosVersion { get; set; } = "";
        [JsonPropertyName("bios_release_date")] public string BiosReleaseDate { get; set; } = "";
        [JsonPropertyName("os_install_date")]  public string OsInstallDate { get; set; } = "";
        [JsonPropertyName("timezone")]         public string Timezone { get; set; } = "";
        [JsonPropertyName("language")]         public string Language { get; set; } = "";
        [JsonPropertyName("filevault_enabled")] public bool FilevaultEnabled { get; set; }
        [JsonPropertyName("uptime_seconds")]   public long UptimeSeconds { get; set; }
        [JsonPropertyName("current_user")]     public string CurrentUser { get; set; } = "";
        /// <summary>
        /// Lists start as empty instances, so when never assigned they serialize as [] and can be
        /// iterated without a null check.
        /// </summary>
        [JsonPropertyName("ip_addresses")]     public List<IpAddress> IpAddresses { get; set; } = new();
        [JsonPropertyName("mac_addresses")]    public List<MacAddress> MacAddresses { get; set; } = new();
        [JsonPropertyName("local_users")]      public List<LocalUser> LocalUsers { get; set; } = new();
    }

    /// <summary>
    /// One OS account on this device.
    /// </summary>
    public sealed class LocalUser
    {
        [JsonPropertyName("username")]       public string Username { get; set; } = "";
        [JsonPropertyName("full_name")]      public string FullName { get; set; } = "";
        [JsonPropertyName("uid")]            public int Uid { get; set; }
        [JsonPropertyName("is_admin")]       public bool IsAdmin { get; set; }
        [JsonPropertyName("home_directory")] public string HomeDirectory { get; set; } = "";
        /// <summary>
        /// Defaults to true, so an account whose password state was never filled in is reported as
        /// having a password.
        /// </summary>
        [JsonPropertyName("has_password")]   public bool HasPassword { get; set; } = true;
    }
}
