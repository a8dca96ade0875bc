using System;

namespace AlriVio.Agent.Core.Guards;

/// <summary>
/// The common event model: every anomaly, whether raised by a
/// filesystem watcher, the scoring detector, or a canary tripwire, is
/// normalised to this record so the rest of the guard pipeline (scoring,
/// response, reporting) consumes one stream.
/// </summary>
public sealed record GuardEvent(
    DateTime ObservedAtUtc,
    GuardEventKind Kind,
    int Score,
    string Reason,
    string? Path = null,
    int? Pid = null,
    string? ProcessName = null,
    string? Owner = null);
