/*
 * Immutable record of three account security flags, compared by value.
 */
namespace AlriVio.Agent.Platform;

public sealed record AccountSecurityState(
    bool UacEnabled,
    bool BuiltinAdminDisabled,
    bool AutomaticLoginDisabled
);
