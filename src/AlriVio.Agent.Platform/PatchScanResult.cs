/*
 * Records one patch scan: when it ran, available patches, and whether a reboot is pending.
 */
namespace AlriVio.Agent.Platform;

public sealed record PatchScanResult(DateTime ScannedAtUtc, IReadOnlyList<AvailablePatch> Available, bool RebootPending);
