using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace AlriVio.Agent.Common;

public sealed class Logger : IDisposable
{
    private readonly string _logDir;
    private readonly string _logFile;
    private readonly string _jsonLogFile;
    private readonly object _lock = new object();
    private bool _dirCreated;

    // Supported levels are trace/debug/info/warn/error. An unknown level passed
    // to Log falls back to rank 2 (same as "info").
    private static readonly Dictionary<string, int> LevelRank = new(StringComparer.OrdinalIgnoreCase)
    {
        ["trace"] = 0, ["debug"] = 1, ["info"] = 2, ["warn"] = 3, ["error"] = 4,
    };

    public static Logger Instance { get; } = new Logger();

    // Dispose the EventLog and TTL timer.
    public void Dispose()
    {
        _eventLog?.Dispose();
        _eventLog = null;
        _ttlTimer?.Dispose();
        _ttlTimer = null;
    }

    /// <summary>
    /// This is volatile because Log reads it without taking _levelLock, while timer callbacks and
    /// setters write it from other threads.
    /// </summary>
    private volatile int _minLevelRank;
    private readonly int _baselineRank;
    private readonly string _baselineLevel;
    private readonly string _overrideStatePath;
    private readonly object _levelLock = new object();
    private System.Threading.Timer? _ttlTimer;

    // DTO for the override-state file. Lowercase names to mirror the JSON keys directly.
    // TryLoadPersistedOverride rejects a file whose `level` or `expires_at` is empty or null.
    private sealed class OverrideState
    {
        public string level { get; set; } = "";
        public string expires_at { get; set; } = "";
        public string? set_by { get; set; }
    }

    private Logger()
    {
        _logDir = Constants.LogDir;
        _logFile = Constants.LogFilePath;
        _jsonLogFile = Path.Combine(_logDir, "agent.json.log");
        _overrideStatePath = Path.Combine(Constants.StateDir, "log-level-override.json");

        var envLevel = Environment.GetEnvironmentVariable("ALRIVIO_LOG_LEVEL");
        // A missing variable becomes "", which is not a key, so the baseline falls back to "warn".
        // A valid value is lowercased so it matches the dictionary keys exactly.
        _baselineLevel = LevelRank.ContainsKey(envLevel ?? "") ? envLevel!.ToLowerInvariant() : "warn";
        _baselineRank = LevelRank[_baselineLevel];
        _minLevelRank = _baselineRank;

        InitEventLog();

        // Restore a previously-persisted temporary verbose level if one is
        // still within its window. After a process restart, the in-memory
        // timer is gone but the file persists; this gives the agent a chance
        // to revert to (or stay at) the elevated level for the remainder.
        TryLoadPersistedOverride();
    }

    public void InstallCrashHandlers()
    {
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            var ex = args.ExceptionObject as Exception;
            var msg = $"UNHANDLED EXCEPTION (terminating={args.IsTerminating}): {ex?.ToString() ?? args.ExceptionObject?.ToString()}";
            Log("error", msg, "error");
            try { WriteEventLog(Redact(msg), EventLogEntryType.Error); } catch { }
        };

        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            Error($"UNOBSERVED TASK EXCEPTION: {args.Exception}");
            // Marking the exception observed stops the runtime from treating it as unhandled after
            // it has been logged.
            args.SetObserved();
        };
    }

    public void Log(string category, string message, string level = "info")
    {
        // An unknown level counts as rank 2 ("info"). Filtering happens before redaction and
        // formatting, so suppressed messages cost only a dictionary lookup.
        var msgRank = LevelRank.TryGetValue(level, out var r) ? r : 2;
        if (msgRank < _minLevelRank) return;

        message = Redact(message);
        var ts = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
        var line = $"[{ts}] [{category}] {message}\n";
        // The JSON line records the level string as the caller passed it, not normalised, with the
        // already-redacted message.
        var jsonLine = JsonSerializer.Serialize(new { ts, level, cat = category, msg = message }) + "\n";

        lock (_lock)
        {
            EnsureDir();
            RotateIfNeeded();
            try
            {
                File.AppendAllText(_logFile, line);
                File.AppendAllText(_jsonLogFile, jsonLine);
            }
            catch { }
        }
    }

    public void Agent(string message) => Log("agent", message, "info");
    public void Heartbeat(string message) => Log("heartbeat", message, "info");
    public void Pipe(string message) => Log("pipe", message, "info");
    public void Script(string message) => Log("script", message, "info");
    public void Patch(string message) => Log("patch", message, "info");
    public void Debug(string message) => Log("agent", message, "debug");
    public void Error(string message)
    {
        Log("error", message, "error");
        WriteEventLog(Redact(message), EventLogEntryType.Error);
    }
    public void Warning(string message)
    {
        Log("warning", message, "warn");
        WriteEventLog(Redact(message), EventLogEntryType.Warning);
    }

    // ---- Redaction ----
    //
    // Bearer/JWT are case-sensitive-anchored to "Bearer" or "eyJ" prefix respectively
    // to avoid stomping normal log text. NKey seeds are base32 runs starting with S.
    private static readonly Regex BearerRegex =
        new(@"Bearer\s+[A-Za-z0-9._\-+/=]{8,}", RegexOptions.Compiled);
    private static readonly Regex JwtRegex =
        new(@"eyJ[A-Za-z0-9_\-]{8,}\.[A-Za-z0-9_\-]{8,}\.[A-Za-z0-9_\-]{8,}", RegexOptions.Compiled);
    private static readonly Regex NkeySeedRegex =
        new(@"\bS[A-Z2-7]{50,}\b", RegexOptions.Compiled);
    private static readonly Regex QuerySecretRegex =
        new(@"([?&](?:token|signature|key|secret|password|sig)=)[^&\s]+", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    internal static string Redact(string input)
    {
        if (string.IsNullOrEmpty(input)) return input;
        // JWTs are replaced before Bearer tokens. "Bearer eyJ..." therefore becomes "Bearer
        // <jwt-redacted>", and because '<' is outside the Bearer character class, the Bearer
        // pattern no longer matches that text.
        var output = JwtRegex.Replace(input, "<jwt-redacted>");
        output = BearerRegex.Replace(output, "Bearer <redacted>");
        output = NkeySeedRegex.Replace(output, "<nkey-redacted>");
        // $1 keeps the "?token=" or "&sig=" prefix, so "?token=abc&x=1" becomes
        // "?token=<redacted>&x=1" and the parameter name stays visible.
        output = QuerySecretRegex.Replace(output, "$1<redacted>");
        return output;
    }

    // ---- Level (read + set) ----
    public string GetLevel()
    {
        var rank = _minLevelRank;
        // This is a reverse lookup that relies on every rank value being unique in LevelRank.
        foreach (var kv in LevelRank) if (kv.Value == rank) return kv.Key;
        return _baselineLevel;
    }

    // Set the level for the lifetime of the current process (does NOT cancel
    // any TTL in progress — caller should use SetLevelWithTtl for the
    // temporary-then-revert pattern).
    public void SetLevel(string level)
    {
        if (!string.IsNullOrEmpty(level) && LevelRank.TryGetValue(level, out var r))
            _minLevelRank = r;
        else
            Warning($"[Logger] SetLevel rejected invalid value '{level}' (allowed: trace|debug|info|warn|error)");
    }

    // Set a temporary level for `ttl` and auto-revert to baseline at expiry.
    // Persists the override to a sidecar file so a process restart during the
    // window restores the elevated level (and the same expiry timer). Setting
    // a second TTL before the first expires replaces it — the file and timer
    // both get rewritten.
    public void SetLevelWithTtl(string level, TimeSpan ttl, string? setBy = null)
    {
        if (string.IsNullOrEmpty(level) || !LevelRank.ContainsKey(level))
        {
            Warning($"[Logger] SetLevelWithTtl rejected invalid level '{level}'");
            return;
        }
        if (ttl <= TimeSpan.Zero)
        {
            Warning($"[Logger] SetLevelWithTtl rejected non-positive ttl {ttl}");
            return;
        }

        lock (_levelLock)
        {
            // Disposing the previous timer first keeps an earlier TTL from reverting the new level
            // early when a second override replaces it.
            _ttlTimer?.Dispose();
            _ttlTimer = null;
            SetLevel(level);
            var expiresAt = DateTime.UtcNow.Add(ttl);
            PersistOverride(level, expiresAt, setBy);
            // Due time is ttl and the period is infinite, so this is a one-shot timer that fires
            // RevertToBaseline once.
            _ttlTimer = new System.Threading.Timer(_ => RevertToBaseline(), null, ttl, System.Threading.Timeout.InfiniteTimeSpan);
        }
    }

    private void RevertToBaseline()
    {
        lock (_levelLock)
        {
            // Only the baseline from the environment is restored here. A plain SetLevel value made
            // during the TTL is overwritten too.
            _minLevelRank = _baselineRank;
            _ttlTimer?.Dispose();
            _ttlTimer = null;
            TryDeleteOverrideFile();
        }
    }

    private void PersistOverride(string level, DateTime expiresAt, string? setBy)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_overrideStatePath)!);
            var json = JsonSerializer.Serialize(new OverrideState
            {
                level = level,
                expires_at = expiresAt.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                set_by = setBy,
            });
            // Write to .tmp then move into place so a mid-write kill doesn't
            // leave a torn JSON that would break the next TryLoadPersistedOverride.
            var tmp = _overrideStatePath + ".tmp";
            File.WriteAllText(tmp, json);
            // File.Move without the overwrite flag throws if the destination exists, so the old
            // file is removed first.
            if (File.Exists(_overrideStatePath)) File.Delete(_overrideStatePath);
            File.Move(tmp, _overrideStatePath);
        }
        catch { /* persistence failure is non-fatal — runtime still works */ }
    }

    private void TryDeleteOverrideFile()
    {
        try { if (File.Exists(_overrideStatePath)) File.Delete(_overrideStatePath); }
        catch { }
    }

    private void TryLoadPersistedOverride()
    {
        try
        {
            if (!File.Exists(_overrideStatePath)) return;
            var json = File.ReadAllText(_overrideStatePath);
            var data = JsonSerializer.Deserialize<OverrideState>(json);
            if (data == null || string.IsNullOrEmpty(data.level) || string.IsNullOrEmpty(data.expires_at))
            {
                // A file missing either field is deleted so the same unusable state is not re-read
                // on every start.
                TryDeleteOverrideFile();
                return;
            }
            // AssumeUniversal together with AdjustToUniversal yields a UTC DateTime from the "Z"
            // string, so subtracting DateTime.UtcNow below compares like with like.
            if (!DateTime.TryParse(data.expires_at, null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var expiresAt))
            {
                TryDeleteOverrideFile();
                return;
            }
            var ttl = expiresAt - DateTime.UtcNow;
            if (ttl <= TimeSpan.Zero)
            {
                TryDeleteOverrideFile();
                return;
            }
            if (!LevelRank.TryGetValue(data.level, out var rank))
            {
                TryDeleteOverrideFile();
                return;
            }
            // This runs from the private constructor before Instance is published, so no other
            // thread can race on the level or the timer here.
            _minLevelRank = rank;
            _ttlTimer = new System.Threading.Timer(_ => RevertToBaseline(), null, ttl, System.Threading.Timeout.InfiniteTimeSpan);
        }
        catch
        {
            // Any read or parse failure removes the file, and the logger stays at its baseline
            // level.
            TryDeleteOverrideFile();
        }
    }

    private void InitEventLog()
    {
        try
        {
            const string source = "AlriVio Agent";
            if (!EventLog.SourceExists(source))
                EventLog.CreateEventSource(source, "Application");
            // If source registration fails, for example without admin rights, _eventLog stays null
            // and event log writes become no-ops.
            _eventLog = new EventLog("Application") { Source = source };
        }
        catch { _eventLog = null; }
    }

    private EventLog? _eventLog;

    private void WriteEventLog(string message, EventLogEntryType type)
    {
        try
        {
            // This keeps the entry under the Windows event log's per-entry size limit. The marker
            // shows that the text was cut.
            if (message.Length > 31000) message = message[..31000] + "\n... [truncated]";
            _eventLog?.WriteEntry(message, type);
        }
        catch { }
    }

    private void EnsureDir()
    {
        if (_dirCreated) return;
        // The flag is set only on success, so a failed create is retried on the next Log call.
        try { Directory.CreateDirectory(_logDir); _dirCreated = true; }
        catch { }
    }

    private void RotateIfNeeded()
    {
        // Rotate both the text agent.log and the parallel JSON file.
        RotateFile(_logFile, "agent");
        RotateFile(_jsonLogFile, "agent.json");
    }

    private void RotateFile(string filePath, string baseName)
    {
        try
        {
            var info = new FileInfo(filePath);
            // The threshold is 10 * 1024 * 1024 = 10,485,760 bytes. The file rotates only once it
            // is larger than that.
            if (!info.Exists || info.Length <= Constants.MaxLogSizeBytes) return;

            // The loop counts down so each slot is emptied before it receives a file. With i=3,
            // agent.3.log is deleted and agent.2.log moves into its place; finally the live file
            // becomes agent.1.log. At most three archives are kept.
            for (int i = Constants.MaxLogBackups; i >= 1; i--)
            {
                // At i == 1 the source is the live log file itself rather than a numbered archive.
                var oldFile = i == 1 ? filePath : Path.Combine(_logDir, $"{baseName}.{i - 1}.log");
                var newFile = Path.Combine(_logDir, $"{baseName}.{i}.log");

                // Skip the move when the source doesn't exist.
                if (File.Exists(newFile)) File.Delete(newFile);
                if (File.Exists(oldFile)) File.Move(oldFile, newFile);
            }
        }
        catch { }
    }
}
