/*
 * Immutable record of one update attempt and its outcome. The finish time and the rollback reason
 * are nullable.
 */
namespace AlriVio.Agent.Updater.Models;

public sealed record UpdateRun(
    string Id,
    string TargetVersion,
    string FromVersion,
    string SourceManifestSha256,
    DateTime StartedAtUtc,
    DateTime? FinishedAtUtc,
    UpdateOutcome Outcome,
    string? RollbackReason);
