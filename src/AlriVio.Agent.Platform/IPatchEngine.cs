namespace AlriVio.Agent.Platform;

/// <summary>
/// Patch Manager: detection + install.
/// </summary>
public interface IPatchEngine
{
    /// <summary>Listuje dostupne patch-eve.</summary>
    Task<PatchScanResult> ScanAsync(CancellationToken ct);

    /// <summary>Install pojedinacno ili batch, sa izvestajem o napretku.</summary>
    Task<PatchInstallResult> InstallAsync(IReadOnlyList<string> patchIds, PatchInstallOptions options,
                                          IProgress<PatchProgress> progress, CancellationToken ct);

    /// <summary>Da li sistem zahteva reboot.</summary>
    Task<bool> IsRebootPendingAsync(CancellationToken ct);
}
