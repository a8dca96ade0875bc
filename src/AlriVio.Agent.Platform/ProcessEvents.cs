/*
 * Immutable records for observed process starts and exits, each stamped with its UTC observation
 * time and process ID.
 */
using System;

namespace AlriVio.Agent.Platform;

public sealed record ProcessStartEvent(
    DateTime ObservedAtUtc,
    int Pid,
    int? ParentPid,
    string Name,
    string ExecutablePath,
    string CommandLine,
    string? Owner);

public sealed record ProcessExitEvent(
    DateTime ObservedAtUtc,
    int Pid,
    int ExitCode);
