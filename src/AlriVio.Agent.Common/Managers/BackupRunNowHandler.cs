/*
 * Keeps the agent's backup bookkeeping and computes when the next scheduled backup is due.
 * BackupState holds the active job and recent completed jobs, saved as JSON encrypted with Windows
 * DPAPI at machine scope; Load falls back to an empty default state on any read, decrypt or parse
 * failure. BackupScheduler keeps its plans sorted by priority. On every UpdatePlans call and every
 * timer tick it recomputes NextRunAt by matching each enabled plan's five-field cron expression
 * against upcoming minutes in that plan's own time zone. Ticks only refresh NextRunAt; nothing
 * here starts a job.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Alrivio.Agent.V1;
using AlriVio.Agent.Common;
using AlriVio.Agent.Core;

namespace AlriVio.Agent.Common.Managers;

/// <summary>
/// Pairs a run-now status with the plan it concerns; Plan is nullable, so callers must handle a
/// decision with no plan attached.
/// </summary>
public readonly record struct BackupRunNowDecision(BackupRunNowStatus Status, ScheduledPlan? Plan);

public sealed class BackupState
{
    public ActiveJobState? ActiveJob { get; set; }
    public List<CompletedJobState> LastCompletedJobs { get; set; } = new();
    public string? LastCompletedAt { get; set; }
    public string LastStatus { get; set; } = "n/a";

    /// <summary>
    /// Serializes the whole object, encrypts it with DPAPI at LocalMachine scope so only this
    /// machine can decrypt it, and writes the bytes. Any exception is logged and turns into false
    /// rather than propagating.
    /// </summary>
    public bool TrySave(string path)
    {
        try
        {
            var json = System.Text.Json.JsonSerializer.Serialize(this);
            var protectedData = System.Security.Cryptography.ProtectedData.Protect(
                System.Text.Encoding.UTF8.GetBytes(json), null,
                System.Security.Cryptography.DataProtectionScope.LocalMachine);
            System.IO.File.WriteAllBytes(path, protectedData);
            return true;
        }
        catch (Exception ex)
        {
            Logger.Instance.Error($"[Backup] State save failed ({path}): {ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Ignores the success flag, so a failed write is visible only in the log.
    /// </summary>
    public void Save(string path) => TrySave(path);

    public static BackupState Load(string path)
    {
        try
        {
            // A missing file is the normal first-run case and yields the same default as a
            // failure: no active job, an empty job list and LastStatus "n/a".
            if (!System.IO.File.Exists(path))
                return new BackupState();
            var data = System.Security.Cryptography.ProtectedData.Unprotect(
                System.IO.File.ReadAllBytes(path), null,
                System.Security.Cryptography.DataProtectionScope.LocalMachine);
            var json = System.Text.Encoding.UTF8.GetString(data);
            var state = System.Text.Json.JsonSerializer.Deserialize<BackupState>(json) ?? new BackupState();
            // Job entries whose JobType was stored as null or empty are normalised to "backup".
            // Entries that lack the property entirely already get "backup" from the initializer.
            foreach (var j in state.LastCompletedJobs)
                if (string.IsNullOrEmpty(j.JobType)) j.JobType = "backup";
            return state;
        }
        catch (Exception ex)
        {
            Logger.Instance.Error($"[Backup] State load failed ({path}): {ex.GetType().Name}: {ex.Message}");
            return new BackupState();
        }
    }
}

public sealed class ActiveJobState
{
    public string JobId { get; set; } = "";
    public string PlanId { get; set; } = "";
    public string StartedAt { get; set; } = "";
    public string Phase { get; set; } = "";
    public string JobType { get; set; } = "backup";
    /// <summary>
    /// 480 minutes is eight hours.
    /// </summary>
    public int MaxDurationMinutes { get; set; } = 480;
    public int RetryCount { get; set; }
}

public sealed class CompletedJobState
{
    public string JobId { get; set; } = "";
    public bool Success { get; set; }
    public string CompletedAt { get; set; } = "";
    public long BytesWritten { get; set; }
    public int FilesCount { get; set; }
    public string JobType { get; set; } = "backup";
}

public sealed class BackupScheduler : IDisposable
{
    private List<ScheduledPlan> _plans = new();
    private readonly Logger _log = Logger.Instance;
    private System.Threading.Timer? _timer;

    /// <summary>UTC ISO-8601 of the next scheduled run, or null if no enabled plan has a cron.</summary>
    public string? NextRunAt { get; private set; }

    /// <summary>
    /// The first evaluation happens 10 seconds after Start and then every 60 seconds. Until then
    /// NextRunAt reflects only whatever UpdatePlans last computed.
    /// </summary>
    public void Start()
    {
        _timer = new System.Threading.Timer(
            _ => EvaluateSchedules(),
            null,
            TimeSpan.FromSeconds(10),   // first tick shortly after start
            TimeSpan.FromSeconds(60)    // then every 60 s
        );
        _log.Agent("[Scheduler] Started, evaluating every 60s");
    }

    public void UpdatePlans(List<ScheduledPlan> plans)
    {
        // OrderBy sorts ascending and is stable, so a lower Priority value comes first and equal
        // priorities keep their input order. The list reference is replaced, not mutated.
        _plans = plans.OrderBy(p => p.Priority).ToList();
        // Recomputes immediately so NextRunAt follows new plans without waiting for a tick. A
        // failure is logged and leaves the previous value in place.
        try { UpdateNextRunAt(); } catch (Exception ex) { _log.Error("[Scheduler] NextRunAt compute error: " + ex.Message); }
        _log.Agent($"[Scheduler] Updated {_plans.Count} plans");
    }

    private void EvaluateSchedules()
    {
        try { UpdateNextRunAt(); } catch (Exception ex) { _log.Error("[Scheduler] NextRunAt refresh error: " + ex.Message); }
    }

    private static bool ShouldRunNow(string cron, DateTime localNow)
    {
        // Simplified cron parser — supports: * , - /
        // Format: minute hour dayOfMonth month dayOfWeek
        var parts = cron.Split(' ');
        // Any expression that does not split into exactly five space-separated fields never
        // matches. This means an empty cron string leaves that plan with no next run.
        if (parts.Length != 5) return false;

        // localNow must already be in plan timezone (caller's responsibility)
        return MatchesCronField(parts[0], localNow.Minute) &&
               MatchesCronField(parts[1], localNow.Hour) &&
               MatchesCronField(parts[2], localNow.Day) &&
               MatchesCronField(parts[3], localNow.Month) &&
               MatchesCronField(parts[4], (int)localNow.DayOfWeek);
    }

    private static bool MatchesCronField(string field, int value)
    {
        // Each comma-separated part is tested on its own, and the field matches if any one part
        // matches. For example, "1-5,10" matches 3 and 10.
        if (field == "*") return true;

        // Handle comma-separated values
        foreach (var part in field.Split(','))
        {
            if (part.Contains('/'))
            {
                // Step: */5
                var stepParts = part.Split('/');
                if (stepParts.Length == 2 && int.TryParse(stepParts[1], out var step))
                {
                    if (step > 0 && value % step == 0) return true;
                }
            }
            else if (part.Contains('-'))
            {
                // Range: 1-5
                var rangeParts = part.Split('-');
                if (rangeParts.Length == 2 &&
                    int.TryParse(rangeParts[0], out var start) &&
                    int.TryParse(rangeParts[1], out var end))
                {
                    // The range includes both ends, so "1-5" matches 1 and 5.
                    if (value >= start && value <= end) return true;
                }
            }
            else
            {
                // Exact value
                if (int.TryParse(part, out var exact) && exact == value) return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Walks every minute from now+1min up to now+1 day, tests ShouldRunNow with plan-local
    /// time, and returns the earliest UTC match across all enabled plans. 1440 iterations
    /// worst case, no system calls per-iteration. Bails early the first time a match is
    /// found (minute granularity, so no point checking further).
    /// </summary>
    private void UpdateNextRunAt()
    {
        var nowUtc = DateTime.UtcNow;
        DateTime? earliest = null;

        foreach (var plan in _plans.Where(p => p.Enabled))
        {
            TimeZoneInfo tz;
            // An unknown or invalid time zone id falls back to UTC instead of skipping the plan.
            try { tz = TimeZoneInfo.FindSystemTimeZoneById(plan.ScheduleTimezone); }
            catch { tz = TimeZoneInfo.Utc; }

            var nowLocal = TimeZoneInfo.ConvertTimeFromUtc(nowUtc, tz);
            for (int i = 1; i <= 1440; i++)
            {
                // Candidates start one minute ahead, so a schedule matching the current minute is
                // reported at its next occurrence within the day.
                var candidateLocal = nowLocal.AddMinutes(i);
                if (!ShouldRunNow(plan.ScheduleCron, candidateLocal)) continue;

                var candidateUtc = TimeZoneInfo.ConvertTimeToUtc(candidateLocal, tz);
                if (earliest is null || candidateUtc < earliest.Value)
                {
                    earliest = candidateUtc;
                }
                // Stops scanning only this plan at its first match; the other plans are still
                // scanned, and the smallest UTC time among them is kept.
                break;
            }
        }

        // Stays null when no enabled plan matches within the next 1440 minutes. Otherwise it is
        // the round-trip ISO-8601 form.
        NextRunAt = earliest?.ToString("O");
    }

    /// <summary>
    /// Safe when Start was never called, because the timer is then null.
    /// </summary>
    public void Dispose() => _timer?.Dispose();
}

public sealed class ScheduledPlan
{
    public string PlanId { get; set; } = "";
    public string Name { get; set; } = "";
    public string ScheduleCron { get; set; } = "";
    /// <summary>
    /// Passed to FindSystemTimeZoneById in UpdateNextRunAt.
    /// </summary>
    public string ScheduleTimezone { get; set; } = "UTC";
    public string BackupWindowStart { get; set; } = "";
    public string BackupWindowEnd { get; set; } = "";
    public int Priority { get; set; } = 10;
    public bool Enabled { get; set; } = true;
    public System.Text.Json.JsonElement FullPlanPayload { get; set; }
}
