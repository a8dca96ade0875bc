namespace AlriVio.Agent.Platform;

/// <summary>Current battery/charge state.</summary>
public sealed record BatteryState(
    double ChargePct,
    double? HealthPct,
    int? CycleCount,
    bool IsCharging,
    TimeSpan? EstimatedTimeRemaining,
    string Condition);
