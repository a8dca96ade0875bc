/*
 * Immutable record of one service's settings and state; LastError and Pid may be null, other
 * fields are always set.
 */
namespace AlriVio.Agent.Platform;

public sealed record ServiceEntry(
    string Identifier,
    string DisplayName,
    string Description,
    ServiceStartMode StartMode,
    ServiceRunState RunState,
    string? LastError,
    int? Pid
);
