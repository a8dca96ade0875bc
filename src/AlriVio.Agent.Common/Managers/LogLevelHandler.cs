/*
 * Checks a set-log-level command's level against five names, ignoring case, and its TTL against a
 * range of one second to one day. When both pass, it applies the override to the shared
 * Logger.Instance and records who issued it. Invalid input returns a failure without touching the
 * logger.
 */
using Alrivio.Agent.V1;

namespace AlriVio.Agent.Common.Managers;

/// <summary>
/// Handles <c>CMD_SET_LOG_LEVEL</c>.
///
/// <para>
/// Overrides the logger's level for a bounded time-to-live, so a command
/// cannot leave verbose logging on indefinitely.
/// </para>
/// </summary>
public sealed class LogLevelHandler : ICommandHandler
{
    public IReadOnlyCollection<string> Capabilities { get; } = new[]
    {
        "log.write",
    };

    private static readonly HashSet<string> AllowedLevels = new(StringComparer.OrdinalIgnoreCase)
    {
        "trace", "debug", "info", "warn", "error",
    };

    private const uint MinTtlSeconds = 1;
    private const uint MaxTtlSeconds = 24 * 60 * 60; // 24h hard cap

    private readonly Logger _log;

    public LogLevelHandler(Logger log) => _log = log;

    public CommandEnvelope.CommandOneofCase Case => CommandEnvelope.CommandOneofCase.SetLogLevel;

    public Task<HandlerOutcome> HandleAsync(CommandEnvelope envelope, CancellationToken ct)
    {
        var cmd = envelope.SetLogLevel;
        // The level is lowercased before the check, so the logger always receives lowercase, e.g.
        // WARN becomes warn.
        var level = cmd.Level?.ToLowerInvariant() ?? "";
        if (!AllowedLevels.Contains(level))
        {
            return Task.FromResult(HandlerOutcome.Fail(
                "INVALID_LEVEL",
                $"Level must be one of: trace|debug|info|warn|error (got '{cmd.Level}')", false));
        }
        // A TTL of 0 is rejected rather than treated as no expiry; 86400 is the largest value
        // accepted.
        if (cmd.TtlSeconds < MinTtlSeconds || cmd.TtlSeconds > MaxTtlSeconds)
        {
            return Task.FromResult(HandlerOutcome.Fail(
                "INVALID_TTL",
                $"ttl_seconds must be in [{MinTtlSeconds}..{MaxTtlSeconds}] (got {cmd.TtlSeconds})", false));
        }

        var ttl = TimeSpan.FromSeconds(cmd.TtlSeconds);
        // The override is applied to the singleton Logger.Instance. The injected _log only records
        // the change.
        Logger.Instance.SetLevelWithTtl(level, ttl, envelope.IssuedBy);
        _log.Agent($"[Logger] level overridden to {level} for {cmd.TtlSeconds}s by {envelope.IssuedBy}");
        return Task.FromResult(HandlerOutcome.Ok());
    }
}
