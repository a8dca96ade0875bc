namespace AlriVio.Agent.Platform;

/// <summary>
/// One process in a top-N snapshot: resident memory in bytes and CPU share in percent. Owner is
/// null when the account cannot be read.
/// </summary>
public sealed record ProcessSample(int Pid, string Name, string? Owner, long RssBytes, double CpuPct);
