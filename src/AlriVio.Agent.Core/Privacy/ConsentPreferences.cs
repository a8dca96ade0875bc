using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using AlriVio.Agent.Platform;

namespace AlriVio.Agent.Core.Privacy
{
    /// <summary>
    /// Local "don't ask me again" records on the agent itself.
    ///
    /// Remember(scope, ttl) → the agent stops demanding fresh operator
    /// acknowledgement for that scope until the TTL lapses.
    ///
    /// Encrypted at rest (IEncryptionProvider), atomic writes.
    /// </summary>
    public sealed class ConsentPreferences
    {
        public const string FileName = "consent-preferences.enc";

        private readonly string _storageDir;
        private readonly IEncryptionProvider _crypto;
        private readonly IPlatformLogger _logger;
        private readonly object _sync = new();
        private Dictionary<string, ConsentEntry> _entries =
            new(StringComparer.Ordinal);

        public ConsentPreferences(string storageDir, IEncryptionProvider crypto, IPlatformLogger logger)
        {
            _storageDir = storageDir;
            _crypto = crypto;
            _logger = logger;
            try { Directory.CreateDirectory(_storageDir); } catch { }
            Reload();
        }

        /// <summary>True if the operator previously opted out of re-acknowledging
        /// <paramref name="scope"/> and the window has not lapsed yet.</summary>
        public bool IsRemembered(string operatorId, string scope, DateTime? nowUtc = null)
        {
            var now = nowUtc ?? DateTime.UtcNow;
            lock (_sync)
            {
                // Strict greater-than: an entry whose ExpiresAtUtc equals now has already lapsed,
                // which matches Prune's <= test.
                return _entries.TryGetValue(Key(operatorId, scope), out var e) &&
                       e.ExpiresAtUtc > now;
            }
        }

        /// <summary>Remember the opt-out for <paramref name="ttl"/>. Overwrites any
        /// previous record for the same operator+scope.</summary>
        public void Remember(string operatorId, string scope, TimeSpan ttl,
            string grantedByUser = null, DateTime? nowUtc = null)
        {
            var now = nowUtc ?? DateTime.UtcNow;
            lock (_sync)
            {
                // Replaces any earlier record for the same operator and scope. A zero or negative
                // ttl stores an entry that is already lapsed, so IsRemembered is false at once. If
                // now + ttl goes past DateTime.MaxValue, DateTime throws before anything is
                // stored.
                _entries[Key(operatorId, scope)] = new ConsentEntry
                {
                    OperatorId = operatorId,
                    Scope = scope,
                    GrantedAtUtc = now,
                    ExpiresAtUtc = now + ttl,
                    GrantedByUser = grantedByUser,
                };
                // Persist runs under the lock, so file writes are in the same order as the
                // in-memory changes. If the write fails, it is only logged: memory keeps the new
                // entry and the file keeps the old contents.
                Persist();
            }
        }

        /// <summary>Drop the opt-out for one scope.</summary>
        public void Forget(string operatorId, string scope)
        {
            lock (_sync)
            {
                if (_entries.Remove(Key(operatorId, scope)))
                    Persist();
            }
        }

        /// <summary>Drop expired entries so the audit list doesn't grow unbounded.</summary>
        public int Prune(DateTime? nowUtc = null)
        {
            var now = nowUtc ?? DateTime.UtcNow;
            lock (_sync)
            {
                // The keys are collected before removing anything, because the dictionary cannot
                // be changed while Where is enumerating it.
                var lapsed = _entries.Where(kv => kv.Value.ExpiresAtUtc <= now)
                    .Select(kv => kv.Key).ToList();
                foreach (var k in lapsed) _entries.Remove(k);
                if (lapsed.Count > 0) Persist();
                return lapsed.Count;
            }
        }

        /// <summary>Copy for the audit view.</summary>
        public IReadOnlyList<ConsentEntry> Snapshot()
        {
            // This includes lapsed entries not yet pruned, ordered soonest-to-expire first. The
            // list is a new copy, so callers can hold it outside the lock.
            lock (_sync) return _entries.Values.OrderBy(e => e.ExpiresAtUtc).ToList();
        }

        private static string Key(string operatorId, string scope)
            => operatorId + "\u0001" + scope; // separator-joined: a scope can't collide with another operator's

        private void Reload()
        {
            var path = FilePath;
            if (!File.Exists(path)) return;
            try
            {
                var raw = File.ReadAllBytes(path);
                var plain = _crypto.Unprotect(raw);
                // A file whose JSON is the literal null gives an empty list, not an exception.
                var list = JsonSerializer.Deserialize<List<ConsentEntry>>(plain) ?? new List<ConsentEntry>();
                lock (_sync)
                    _entries = list.ToDictionary(e => Key(e.OperatorId, e.Scope), e => e, StringComparer.Ordinal);
                // Lapsed entries from the file are dropped here. If any are dropped, the file is
                // rewritten right away.
                Prune();
            }
            catch (Exception ex)
            {
                // A corrupt/undecryptable file must not brick the agent or silently
                // grant anything — drop it and start empty (fail closed: operator is
                // asked again).
                _logger.Warning("consent", "preferences file unreadable, discarding: " + ex.Message);
                // Deleting the file means the next Persist starts fresh instead of failing on the
                // same unreadable bytes.
                try { File.Delete(path); } catch { }
            }
        }

        private void Persist()
        {
            try
            {
                // The list is stored, not the dictionary; the key is rebuilt from OperatorId and
                // Scope on load.
                var json = JsonSerializer.SerializeToUtf8Bytes(_entries.Values.ToList());
                var sealedBytes = _crypto.Protect(json);
                var tmp = FilePath + ".tmp";
                // The file is written to a temporary sibling and then moved over the real one. A
                // crash mid-write then leaves either the old file or the new one, never a
                // half-written file that Reload would discard.
                File.WriteAllBytes(tmp, sealedBytes);
                File.Move(tmp, FilePath, overwrite: true);
            }
            catch (Exception ex)
            {
                _logger.Warning("consent", "failed to persist preferences: " + ex.Message);
            }
        }

        private string FilePath => Path.Combine(_storageDir, FileName);
    }

    public sealed class ConsentEntry
    {
        [JsonPropertyName("operatorId")] public string OperatorId { get; set; } = "";
        [JsonPropertyName("scope")] public string Scope { get; set; } = "";
        [JsonPropertyName("grantedAtUtc")] public DateTime GrantedAtUtc { get; set; }
        /// <summary>UTC instant the opt-out lapses — after this the operator is asked again.</summary>
        [JsonPropertyName("expiresAtUtc")] public DateTime ExpiresAtUtc { get; set; }
        [JsonPropertyName("grantedByUser")] public string GrantedByUser { get; set; }
    }

    /// <summary>
    /// Time-bounded local overrides the operator can set.
    ///
    /// Every override has a mandatory TTL (at most 30 days) and expires on its
    /// own, reverting to the backend-pushed policy.
    ///
    /// Storage mirrors ConsentPreferences (encrypted at rest, atomic writes).
    /// </summary>
    public sealed class LocalPolicyOverride
    {
        public const string FileName = "local-policy-overrides.enc";

        private readonly string _storageDir;
        private readonly IEncryptionProvider _crypto;
        private readonly IPlatformLogger _logger;
        private readonly object _sync = new();
        /// <summary>
        /// The list holds at most one entry per key, because Set removes any old one before adding.
        /// </summary>
        private List<OverrideEntry> _entries = new();

        public LocalPolicyOverride(string storageDir, IEncryptionProvider crypto, IPlatformLogger logger)
        {
            _storageDir = storageDir;
            _crypto = crypto;
            _logger = logger;
            try { Directory.CreateDirectory(_storageDir); } catch { }
            Reload();
        }

        /// <summary>Current value for <paramref name="key"/>, or null if unset/expired.</summary>
        public string? Get(string key, DateTime? nowUtc = null)
        {
            var now = nowUtc ?? DateTime.UtcNow;
            lock (_sync)
                return _entries.FirstOrDefault(e => e.Key == key && e.ExpiresAtUtc > now)?.Value;
        }

        /// <summary>Set a time-bounded override. TTL is required — see class summary.</summary>
        public void Set(string key, string value, TimeSpan ttl, string? setByUser = null, DateTime? nowUtc = null)
        {
            // Checks run before the lock, so a rejected ttl leaves both the stored state and the
            // file untouched.
            if (ttl <= TimeSpan.Zero)
                throw new ArgumentException("overrides require a positive ttl", nameof(ttl));
            var cap = TimeSpan.FromDays(30); // ceiling: "until further notice" means re-affirmed, not forever
            // Exactly 30 days is allowed; anything longer is rejected.
            if (ttl > cap) throw new ArgumentException("overrides longer than 30 days are forbidden — push policy from the backend", nameof(ttl));

            var now = nowUtc ?? DateTime.UtcNow;
            lock (_sync)
            {
                // The old value for this key is dropped before the new one is added, which keeps
                // Get's FirstOrDefault unambiguous.
                _entries.RemoveAll(e => e.Key == key);
                _entries.Add(new OverrideEntry
                {
                    Key = key,
                    Value = value,
                    SetAtUtc = now,
                    ExpiresAtUtc = now + ttl,
                    SetByUser = setByUser,
                });
                Persist();
            }
        }

        /// <summary>Clear one override immediately (back to backend policy).</summary>
        public void Clear(string key)
        {
            lock (_sync)
                if (_entries.RemoveAll(e => e.Key == key) > 0)
                    Persist();
        }

        /// <summary>Active (non-expired) overrides, for the audit list.</summary>
        public IReadOnlyList<OverrideEntry> Snapshot(DateTime? nowUtc = null)
        {
            var now = nowUtc ?? DateTime.UtcNow;
            // Unlike ConsentPreferences.Snapshot, this one filters out lapsed entries even before
            // they are pruned.
            lock (_sync) return _entries.Where(e => e.ExpiresAtUtc > now).OrderBy(e => e.ExpiresAtUtc).ToList();
        }

        /// <summary>Drop expired overrides.</summary>
        public int Prune(DateTime? nowUtc = null)
        {
            var now = nowUtc ?? DateTime.UtcNow;
            lock (_sync)
            {
                var removed = _entries.RemoveAll(e => e.ExpiresAtUtc <= now);
                if (removed > 0) Persist();
                return removed;
            }
        }

        private void Reload()
        {
            var path = FilePath;
            if (!File.Exists(path)) return;
            try
            {
                var raw = File.ReadAllBytes(path);
                var plain = _crypto.Unprotect(raw);
                _entries = JsonSerializer.Deserialize<List<OverrideEntry>>(plain) ?? new List<OverrideEntry>();
                // Prune rewrites the file right away if the stored list held any lapsed overrides.
                Prune();
            }
            catch (Exception ex)
            {
                // Corrupt/undecryptable file: discard and run on backend policy — fail closed.
                _logger.Warning("policy-override", "overrides file unreadable, discarding: " + ex.Message);
                try { File.Delete(path); } catch { }
            }
        }

        private void Persist()
        {
            try
            {
                var json = JsonSerializer.SerializeToUtf8Bytes(_entries);
                var sealedBytes = _crypto.Protect(json);
                var tmp = FilePath + ".tmp";
                File.WriteAllBytes(tmp, sealedBytes);
                File.Move(tmp, FilePath, overwrite: true);
            }
            catch (Exception ex)
            {
                _logger.Warning("policy-override", "failed to persist overrides: " + ex.Message);
            }
        }

        private string FilePath => Path.Combine(_storageDir, FileName);
    }
}
