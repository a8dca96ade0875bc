using System.Text.Json;
using AlriVio.Agent.Common;

namespace AlriVio.BackupEngine.Anomaly;

/// <summary>
/// Durable per-plan store for the data the anomaly detector keeps inside the
/// backup engine process: the rolling backup averages and the extension
/// history. Both are deliberately scoped to the plan — each backup plan has
/// its own storage namespace, its own deduplication, and its own job history,
/// so its averages and extension churn have nothing to do with any other
/// plan's values and must not be derived from or aggregated across them.
///
/// Because this store is per plan, a brand-new plan starts with no baseline.
/// </summary>
public sealed class AnomalyBaselineStore
{
    private readonly string _dir;
    private readonly Logger _log = Logger.Instance;

    /// <summary>
    /// <paramref name="baseDir"/> defaults to BackupStateDir; the store lives in
    /// its "anomaly" subdirectory.
    /// </summary>
    public AnomalyBaselineStore(string? baseDir = null)
    {
        _dir = Path.Combine(baseDir ?? Constants.BackupStateDir, "anomaly");
    }

    /// <summary>
    /// Load one plan's baseline. Missing or corrupt files return
    /// <see cref="Baseline.Empty"/> (a fresh plan's first run legitimately has
    /// no history). Never throws — a bad artifact must not fail a backup run.
    /// </summary>
    public Baseline Load(string planId)
    {
        var path = PathFor(planId);
        // An invalid planId is treated the same as a missing file, so the load never throws.
        if (path == null || !File.Exists(path)) return Baseline.Empty;

        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var root = doc.RootElement;

            string? extensionHistoryJson = null;
            if (root.TryGetProperty("extensionHistory", out var ext))
                extensionHistoryJson = ext.GetRawText();

            // The extension history is kept even when the averages section is missing or
            // malformed.
            if (!root.TryGetProperty("rollingAverages", out var avg)
                || avg.ValueKind != JsonValueKind.Object)
                return Baseline.Empty with { ExtensionHistoryJson = extensionHistoryJson };

            // A missing field defaults to 0. A field with the wrong type throws, and the catch
            // below then discards the whole baseline, including the extension history.
            var dedupAvg = avg.TryGetProperty("dedupAvg", out var d) ? d.GetDouble() : 0;
            var sizeAvg  = avg.TryGetProperty("sizeAvg", out var s)  ? s.GetInt64() : 0;
            var durAvg   = avg.TryGetProperty("durationAvg", out var du) ? du.GetInt32() : 0;
            var count    = avg.TryGetProperty("backupCount", out var c) ? c.GetInt32() : 0;
            string? lastClean = avg.TryGetProperty("lastCleanJobId", out var lc)
                                && lc.ValueKind == JsonValueKind.String
                ? lc.GetString() : null;

            return new Baseline(dedupAvg, sizeAvg, durAvg, count, lastClean, extensionHistoryJson);
        }
        catch (Exception ex)
        {
            // Never let a bad artifact fail a backup run — fall back to a
            // fresh plan and overwrite on the next save.
            _log.Agent($"[Anomaly] Baseline load failed for plan {planId} (starting fresh): {ex.Message}");
            // An Empty baseline has a BackupCount of 0, so the completion checks stay silent until
            // history rebuilds.
            return Baseline.Empty;
        }
    }

    /// <summary>
    /// Durably persist one plan's updated baseline, replacing the file
    /// atomically through a temporary file.
    ///
    /// Both JSON payloads must already be valid JSON on their own: they are
    /// parsed and merged into one on-disk document, never spliced by string
    /// concatenation. Failures are logged and never thrown out of the backup
    /// job.
    /// </summary>
    public void Save(string planId, string rollingAveragesJson, string extensionHistoryJson)
    {
        var path = PathFor(planId);
        // Unlike Load, an invalid id is logged here, because silently dropping a save would lose
        // history.
        if (path == null)
        {
            _log.Agent($"[Anomaly] Refusing to persist baseline — invalid planId '{planId}'");
            return;
        }

        try
        {
            Directory.CreateDirectory(_dir);
            // Parsing both payloads first means malformed input throws before the temp file is
            // written, so the existing file stays as it is.
            using var avg = JsonDocument.Parse(
                string.IsNullOrWhiteSpace(rollingAveragesJson) ? "{}" : rollingAveragesJson);
            using var ext = JsonDocument.Parse(
                string.IsNullOrWhiteSpace(extensionHistoryJson) ? "[]" : extensionHistoryJson);

            byte[] json;
            using (var ms = new MemoryStream())
            {
                using (var writer = new Utf8JsonWriter(ms))
                {
                    writer.WriteStartObject();
                    writer.WritePropertyName("rollingAverages");
                    avg.RootElement.WriteTo(writer);
                    writer.WritePropertyName("extensionHistory");
                    ext.RootElement.WriteTo(writer);
                    writer.WriteEndObject();
                }
                json = ms.ToArray();
            }

            // The write goes to a sibling temp file and is then renamed over the target, so
            // readers never see a partly written document.
            var tmp = path + ".tmp";
            File.WriteAllBytes(tmp, json);
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception ex)
        {
            _log.Agent($"[Anomaly] Baseline save failed for plan {planId}: {ex.Message}");
        }
    }

    /// <summary>
    /// planId is interpolated into a file path, so it is allow-listed to a
    /// conservative filename-safe set AND the resolved path is verified to
    /// stay inside _dir.
    /// </summary>
    private string? PathFor(string planId)
    {
        if (string.IsNullOrWhiteSpace(planId)) return null;
        foreach (var c in planId)
        {
            // Only letters, digits, '-' and '_' are allowed, which excludes separators, dots and
            // so prevents "..".
            if (!(char.IsLetterOrDigit(c) || c == '-' || c == '_')) return null;
        }
        var baseFull = Path.GetFullPath(_dir);
        var candidate = Path.GetFullPath(Path.Combine(baseFull, planId + ".json"));
        // A separator is appended so that a sibling directory whose name starts with "anomaly"
        // cannot pass the prefix test.
        return candidate.StartsWith(baseFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            ? candidate
            : null;
    }

    /// <summary>One plan's accumulated position against the three average-based checks.</summary>
    public sealed record Baseline(
        double DedupAvg,
        long SizeAvg,
        int DurationAvg,
        int BackupCount,
        string? LastCleanJobId,
        // Raw JSON of the extension-history section.
        string? ExtensionHistoryJson)
    {
        /// <summary>
        /// All zeros mean no history: every completion check is skipped, and the first save seeds
        /// the averages with the current values.
        /// </summary>
        public static Baseline Empty { get; } = new(0, 0, 0, 0, null, null);
    }
}
