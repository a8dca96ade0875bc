using AlriVio.Agent.Updater.Models;

namespace AlriVio.Agent.Updater.Service;

/// <summary>
/// Computes whether an update manifest is eligible for THIS agent based on
/// the manifest's rolloutPct and a stable hash of the agent ID.
///
/// Bucket assignment is deterministic per-agent so an agent never bounces
/// between buckets — once it's "agent #47 of 100", it stays there until the
/// rollout percentage shifts past 47.
/// </summary>
public static class CohortEvaluator
{
    public sealed record EligibilityDecision(bool Eligible, string? Reason)
    {
        public static EligibilityDecision Yes()                 => new(true,  null);
        public static EligibilityDecision No(string reason)     => new(false, reason);
    }

    /// <summary>
    /// Returns whether this agent should apply the manifest. rolloutPct=0
    /// short-circuits to "no, this manifest is gated off entirely".
    /// rolloutPct>=100 => always eligible.
    /// Otherwise compute bucket = StableHash(agentId) % 100; eligible if
    /// bucket &lt; rolloutPct.
    ///
    /// Also enforces basic version-comparison guard: refuses "downgrades"
    /// below the manifest's minDowngradeVersion.
    /// </summary>
    public static EligibilityDecision IsEligible(
        UpdateManifest manifest,
        string agentId,
        string localChannel,
        string runningVersion,
        DateTime nowUtc)
    {
        // An expired manifest is never applied, whatever its rollout percentage.
        if (manifest.ValidUntil < nowUtc) return EligibilityDecision.No($"manifest expired at {manifest.ValidUntil:O}");
        // Five minutes of clock skew is tolerated before a publish time counts as in the future.
        if (manifest.PublishedAt > nowUtc.AddMinutes(5)) return EligibilityDecision.No($"manifest publishedAt {manifest.PublishedAt:O} is in the future");
        // An empty manifest channel matches every agent; otherwise channels compare trimmed and
        // case-insensitive.
        if (!string.IsNullOrEmpty(manifest.Channel) &&
            !string.Equals(manifest.Channel.Trim(), localChannel.Trim(), StringComparison.OrdinalIgnoreCase))
            return EligibilityDecision.No($"channel mismatch: manifest={manifest.Channel} agent={localChannel}");
        if (!TryParseVersion(manifest.Version, out var targetVer))
            return EligibilityDecision.No($"unparseable manifest version {manifest.Version}");
        // An unparseable running version skips the version guard and goes straight to the cohort
        // check.
        if (TryParseVersion(runningVersion, out var currentVer) && currentVer >= targetVer)
        {
            // Refuse downgrades below minDowngradeVersion; the same version is never re-applied.
            if (currentVer > targetVer && TryParseVersion(manifest.MinDowngradeVersion, out var minDown) && targetVer < minDown)
                return EligibilityDecision.No($"refusing downgrade: target {targetVer} < minDowngradeVersion {minDown}");
            if (currentVer == targetVer) return EligibilityDecision.No($"already at target version {targetVer}");
            // currentVer > targetVer but minDowngradeVersion allows it → fall through to cohort check
        }
        // Rollout limits are checked before the bucket, so 0 and 100 never depend on the agent ID
        // hash.
        if (manifest.RolloutPct >= 100) return EligibilityDecision.Yes();
        if (manifest.RolloutPct <= 0)   return EligibilityDecision.No("rolloutPct=0; this manifest is gated off");

        var bucket = ComputeAgentBucket(agentId);
        // Buckets run 0 to 99, so rolloutPct 25 admits buckets 0 to 24, about a quarter of agents.
        if (bucket >= manifest.RolloutPct)
        {
            return EligibilityDecision.No($"agent bucket={bucket} not in rollout (need bucket < {manifest.RolloutPct})");
        }
        return EligibilityDecision.Yes();
    }

    /// <summary>
    /// Stable bucket 0-99 from agentId. Same input → same bucket forever.
    /// </summary>
    public static int ComputeAgentBucket(string agentId)
    {
        // An empty agent ID always lands in bucket 0, which is inside any rollout above 0.
        if (string.IsNullOrEmpty(agentId)) return 0;
        var hash = StableHash(agentId);
        // int.MinValue maps to 0 because Math.Abs would overflow on it
        return (int)((uint)Math.Abs(hash == int.MinValue ? 0 : hash) % 100);
    }

    /// <summary>
    /// Sub-cohort jitter: spread agents in [0, maxJitterSeconds) so the
    /// expensive "download+stage" step doesn't all start at the same instant.
    /// The hash uses agentId concatenated with manifest.version so the same
    /// agent re-evaluating gets the same jitter (idempotency).
    /// </summary>
    public static TimeSpan ComputeJitter(string agentId, string manifestVersion, int maxJitterSeconds)
    {
        if (maxJitterSeconds <= 0) return TimeSpan.Zero;
        var hash = StableHash(agentId + "|" + manifestVersion);
        // int.MinValue is mapped to 0 first because Math.Abs throws on it.
        var abs = (uint)Math.Abs(hash == int.MinValue ? 0 : hash);
        // The result is in [0, maxJitterSeconds); with 300 and a hash of 1234 this gives 34
        // seconds.
        var seconds = abs % (uint)maxJitterSeconds;
        return TimeSpan.FromSeconds(seconds);
    }

    /// <summary>
    /// 32-bit stable string hash. Do NOT use this for security — it's a
    /// non-cryptographic polynomial (×31) hash.
    /// </summary>
    public static int StableHash(string s)
    {
        // Overflow wraps deliberately so the same string always gives the same value across
        // processes, unlike string.GetHashCode.
        unchecked
        {
            int hash = 17;
            foreach (var ch in s)
            {
                hash = (hash * 31) + ch;
            }
            return hash;
        }
    }

    private static bool TryParseVersion(string? s, out Version v)
    {
        v = new Version(0, 0);
        if (string.IsNullOrEmpty(s)) return false;
        // Strip leading 'v' and any pre-release marker (e.g., "1.4.5-rc1" → "1.4.5")
        s = s.TrimStart('v', 'V');
        var dashIdx = s.IndexOf('-');
        // A dash at index 0 is left in place, so such a string fails to parse.
        if (dashIdx > 0) s = s[..dashIdx];
        // Pad to at least major.minor.build with zeros
        var parts = s.Split('.');
        // Padding makes "2" compare as 2.0.0 and "2.1" as 2.1.0, so short and long forms of one
        // version are equal.
        s = parts.Length switch
        {
            1 => $"{parts[0]}.0.0",
            2 => $"{parts[0]}.{parts[1]}.0",
            _ => s,
        };
        return Version.TryParse(s, out v!);
    }
}
