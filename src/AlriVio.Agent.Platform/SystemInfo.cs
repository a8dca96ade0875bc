/*
 * Immutable records describing one machine: SystemInfo holds host, OS, CPU, memory, hardware
 * identity, boot and user details plus a list of NetworkInterfaceInfo entries.
 */
using System;
using System.Collections.Generic;

namespace AlriVio.Agent.Platform;

/// <summary>
/// The last four parameters are optional; if omitted they hold an empty string, zero, or null for
/// CpuClockMhz.
/// </summary>
public sealed record SystemInfo(
    string Hostname,
    string OsName,
    string OsVersion,
    string OsBuild,
    string CpuModel,
    int CpuCores,
    int CpuLogicalProcessors,
    long RamTotalBytes,
    string Manufacturer,
    string Model,
    string SerialNumber,
    string MachineUuid,
    string FirmwareVersion,
    DateTime BootTimeUtc,
    TimeSpan Uptime,
    IReadOnlyList<NetworkInterfaceInfo> NetworkInterfaces,
    IReadOnlyList<string> DnsServers,
    string ActiveUser,
    bool IsLaptop,
    string OsInstallDate = "",
    int CpuSockets = 0,
    int CpuPhysicalCores = 0,
    long? CpuClockMhz = null
);

/// <summary>
/// Gateway, DHCP and subnet parameters are optional, defaulting to empty strings and false.
/// </summary>
public sealed record NetworkInterfaceInfo(
    string Name,
    string MacAddress,
    IReadOnlyList<string> IpAddresses,
    bool IsUp,
    long LinkSpeedBps,
    // Extended network details
    string Gateway = "",
    bool DhcpEnabled = false,
    string DhcpServer = "",
    string Subnet = "");
