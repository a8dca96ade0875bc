using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace AlriVio.Agent.Core.Guards;

/// <summary>
/// The agent-side bookkeeper for the canary files
/// deployed under monitored roots:
/// deterministic, well-known content, persisted to a location outside the
/// monitored roots so a ransomware process can't tamper with the state file
/// to "forget" the canaries.
///
/// <para>
/// Invariant: a canary write is an unconditional critical alert, regardless
/// of who's writing. If the writing process is the agent itself (updating a
/// file in a monitored root), the agent's FIM @"self writes" exemption keeps
/// it from firing a canary event — see <see cref="GuardEngine.RecordCanaryWriteAttempt"/>
/// for the second guard.
/// </para>
/// </summary>
public sealed class CanaryManager
{
    // Canary file names: deterministic, well-known files with
    // predictable names (e.g. `!___aaa_DO_NOT_TOUCH.docx`). The same
    // well-known string lands on every fleet device by design — the detection
    // is the write, not the content (detection is the *write*, not the
    // filename, so use a larger *decoy* set distributed across the Estate).
    private static readonly string[] DefaultTemplates =
    {
        "invoice_{0}_final.docx",
        "Q{1}_report_{0}.xlsx",
        "passwords_backup.txt",
        "tax_return_{0}.pdf",
        "scan_{0}_signed.pdf",
        "client_list_{0}.csv",
    };

    // 1024-char signature: a fixed 16-char marker repeated 64 times. Pinning
    // the canary bytes keeps the content hash stable across agent versions.
    private static readonly string CanaryBody =
        string.Concat(Enumerable.Repeat("ALRIVIO-CANARY-", 64));

    private readonly string _stateFilePath;
    /// <summary>
    /// Ordinal comparison, so IsCanary matches only the exact stored path string, case included.
    /// </summary>
    private readonly HashSet<string> _canaryPaths = new(StringComparer.Ordinal);
    private readonly object _sync = new();

    public CanaryManager(string stateFilePath)
    {
        _stateFilePath = stateFilePath;
        TryLoadState();
    }

    public string StateFilePath => _stateFilePath;

    /// <summary>
    /// Snapshot of the currently-known canary paths (persisted + newly
    /// deployed). Stable readonly view so a writer mutating the live set
    /// doesn't surprise a consumer iterating.
    /// </summary>
    public IReadOnlyCollection<string> Paths
    {
        // Returns a copied array, so callers may iterate it while Deploy or Forget change the set.
        get { lock (_sync) return _canaryPaths.ToArray(); }
    }

    public bool IsCanary(string path)
    {
        lock (_sync) return _canaryPaths.Contains(path);
    }

    /// <summary>
    /// Drops canary files into <paramref name="roots"/> — 2 per root by
    /// default. Idempotent:
    /// if a canary already exists at the expected path, it's left alone
    /// (the agent shouldn't *re-create* a canary file on every tick).
    /// </summary>
    /// <remarks>
    /// Each newly written canary is marked read-only; failing to set the
    /// attribute is not treated as an error.
    /// </remarks>
    public IReadOnlyList<string> Deploy(IReadOnlyList<string> roots, int perRoot = 2)
    {
        var deployed = new List<string>();
        int serial = DateTime.UtcNow.Year;
        // Calendar quarter 1–4, e.g. November: (11 - 1) / 3 + 1 = 4. Names embed the year and
        // quarter, so in a new quarter the "Q" template yields a new path, and earlier paths stay
        // in the set.
        int quarter = (DateTime.UtcNow.Month - 1) / 3 + 1;

        foreach (var root in roots)
        {
            if (!Directory.Exists(root)) continue;
            // A perRoot above the template count is capped at six. Roots that don't exist are
            // skipped without error.
            for (int i = 0; i < perRoot && i < DefaultTemplates.Length; i++)
            {
                var name = string.Format(DefaultTemplates[i], serial, quarter);
                var canaryPath = Path.Combine(root, name);
                // A failure on one file skips only that file; it is neither recorded nor returned.
                try
                {
                    // An existing file is left untouched but is still recorded, so repeated calls
                    // return the same paths without rewriting them.
                    if (!File.Exists(canaryPath))
                    {
                        File.WriteAllText(canaryPath, CanaryBody);
                        try { new FileInfo(canaryPath).IsReadOnly = true; }
                        catch { /* not critical */ }
                    }

                    lock (_sync) _canaryPaths.Add(canaryPath);
                    deployed.Add(canaryPath);
                }
                catch { /* canary deployment failure is not critical */ }
            }
        }

        // Saved once per call, even when nothing new was added.
        TrySaveState();
        return deployed;
    }

    /// <summary>
    /// Removes a canary path from the protected set. Used when the operator
    /// unlocks the file (legitimately writes it once into a backup archive
    /// and re-locks it). The next agent cycle re-creates the canary if
    /// 'canaryLocation = Roots' keeps enforcing.
    /// </summary>
    public void Forget(string path)
    {
        // Removing an unknown path changes nothing, but the state file is still rewritten.
        lock (_sync) _canaryPaths.Remove(path);
        TrySaveState();
    }

    private void TryLoadState()
    {
        try
        {
            if (!File.Exists(_stateFilePath)) return;
            // Read in full before taking the lock; if reading fails, the set stays empty.
            var paths = File.ReadAllLines(_stateFilePath);
            lock (_sync)
            {
                foreach (var p in paths)
                {
                    var trimmed = p.Trim();
                    // Surrounding whitespace is trimmed and blank lines are skipped.
                    if (trimmed.Length > 0) _canaryPaths.Add(trimmed);
                }
            }
        }
        catch { /* corrupt state file — forget and redeploy */ }
    }

    private void TrySaveState()
    {
        try
        {
            var dir = Path.GetDirectoryName(_stateFilePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            string[] snapshot;
            // Copy under the lock and write the file outside it, so disk I/O never blocks
            // IsCanary.
            lock (_sync) snapshot = _canaryPaths.ToArray();
            File.WriteAllLines(_stateFilePath, snapshot);
        }
        catch { /* best-effort; next agent cycle re-persists */ }
    }

    /// <summary>
    /// SHA-256 hex hash of the canary content, stable across runs so a
    /// stored content hash can be compared against it.
    /// </summary>
    public static string BodyHash()
    {
        // Hashes the 960 UTF-8 bytes of the body (a 15-char ASCII marker repeated 64 times). Any
        // change to the marker or the repeat count changes the hash.
        return Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(
                Encoding.UTF8.GetBytes(CanaryBody)));
    }
}
