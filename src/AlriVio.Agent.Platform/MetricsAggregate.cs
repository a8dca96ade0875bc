namespace AlriVio.Agent.Platform;

/// <summary>Pre-aggregated metrics block (min/avg/max per measure).</summary>
public sealed record MetricsAggregate(
    DateTime CollectedAtUtc,
    double CpuAvgPct, double CpuMinPct, double CpuMaxPct,
    double CpuTempAvgC, double CpuTempMaxC,
    IReadOnlyList<double> CpuPerCorePct,
    double RamAvgPct, double RamMinPct, double RamMaxPct,
    long RamUsedBytes, long RamTotalBytes, long RamSwapBytes,
    double DiskUsagePctWorst,
    long DiskReadAvgBps, long DiskReadMaxBps,
    long DiskWriteAvgBps, long DiskWriteMaxBps,
    long NetSentAvgBps, long NetSentMaxBps,
    long NetRecvAvgBps, long NetRecvMaxBps);
