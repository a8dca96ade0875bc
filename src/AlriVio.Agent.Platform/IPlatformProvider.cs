namespace AlriVio.Agent.Platform;

/// <summary>
/// Korenski facade platformskog sloja.
/// </summary>
public interface IPlatformProvider
{
    /// <summary>
    /// Kind selects the platform. OsName, OsVersion and Architecture are plain strings used for
    /// reporting.
    /// </summary>
    PlatformKind Kind { get; }
    string OsName { get; }
    string OsVersion { get; }
    string Architecture { get; }

    IPlatformLogger Logger { get; }

    /// <summary>
    /// Each member from here on exposes one platform service. A feature that a platform lacks can
    /// surface as PlatformNotYetImplementedException.
    /// </summary>
    ICredentialStore CredentialStore { get; }
    IIpcTransportFactory IpcTransportFactory { get; }

    /// <summary>Resource snapshot sampler.</summary>
    IMetricsSampler MetricsSampler { get; }

    /// <summary>HW/OS/CPU/RAM/disk inventory collector.</summary>
    ISystemInfoCollector SystemInfoCollector { get; }

    /// <summary>Top-N process snapshot.</summary>
    IProcessCollector ProcessCollector { get; }

    /// <summary>SMART/NVMe info.</summary>
    IDiskHealthCollector DiskHealthCollector { get; }

    /// <summary>Lista instaliranog softvera.</summary>
    ISoftwareInventory SoftwareInventory { get; }

    /// <summary>Stanje baterije.</summary>
    IBatteryCollector BatteryCollector { get; }

    /// <summary>Sigurnosni pregled.</summary>
    ISecurityCollector SecurityCollector { get; }

    /// <summary>Windows services / systemd / launchd lista.</summary>
    IServicesCollector ServicesCollector { get; }

    /// <summary>OS event log.</summary>
    IEventLogCollector EventLogCollector { get; }

    /// <summary>Patch detection + install.</summary>
    IPatchEngine PatchEngine { get; }

    /// <summary>Izvrsavanje skripti.</summary>
    IScriptExecutor ScriptExecutor { get; }

    /// <summary>Pseudo terminal sesije.</summary>
    ITerminalPtyFactory TerminalPtyFactory { get; }

    /// <summary>Capture ekrana.</summary>
    IScreenCaptureEngine ScreenCaptureEngine { get; }

    /// <summary>Snimanje ekrana.</summary>
    IScreenRecorder ScreenRecorder { get; }

    /// <summary>Salje sintetisane input events.</summary>
    IInputInjector InputInjector { get; }

    /// <summary>File-integrity monitori.</summary>
    IFileIntegrityMonitorFactory FileIntegrityMonitorFactory { get; }

    /// <summary>Pracenje pokretanja i zavrsetka procesa.</summary>
    IProcessWatcher ProcessWatcher { get; }

    /// <summary>Kreira/brise filesistem snapshot-ove.</summary>
    IVolumeSnapshotProvider VolumeSnapshotProvider { get; }

    /// <summary>Zakljucavanje sesije.</summary>
    IWorkstationLock WorkstationLock { get; }
}

/// <summary>Operativni sistem na kojem agent radi.</summary>
public enum PlatformKind
{
    /// <summary>
    /// Windows is zero, so an unset PlatformKind reads as Windows.
    /// </summary>
    Windows = 0,
    MacOS = 1,
    Linux = 2,
}
