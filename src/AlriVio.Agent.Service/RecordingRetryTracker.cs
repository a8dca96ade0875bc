using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using AlriVio.Agent.Common;

namespace AlriVio.Agent.Service;

/// <summary>
/// Uploads again the remote-session recordings whose upload failed. A failed upload is recorded
/// with <see cref="Record"/> in <see cref="Constants.RecordingRetryStatePath"/> (JSON
/// {"entries": [{sessionId, filePath, attempts, firstFailedAt, lastAttemptAt, lastError}]}, DPAPI
/// at machine scope). Each retention cycle runs <see cref="RunAsync"/>: every recorded file is
/// sent as <c>POST {cp}/remote/agents/{agentId}/sessions/{sessionId}/recording</c> (body: the file,
/// application/octet-stream; Bearer access token). A 2xx answer or a file that is gone (the
/// retention sweep prunes recordings) ends the entry; any other outcome keeps it for the next cycle.
/// </summary>
public sealed class RecordingRetryTracker
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };
    private static readonly object FileLock = new();
    private readonly Logger _log = Logger.Instance;

    /// <summary>Records a recording whose upload failed, once per file.</summary>
    public static void Record(string sessionId, string filePath, string? error)
    {
        lock (FileLock)
        {
            var state = Load();
            state.Entries.RemoveAll(e => e.FilePath == filePath);
            state.Entries.Add(new RetryEntry
            {
                SessionId = sessionId, FilePath = filePath, LastError = error,
                FirstFailedAt = DateTime.UtcNow.ToString("O"),
            });
            Save(state);
        }
        Logger.Instance.Agent($"[RecordingRetry] Queued {filePath} (session {sessionId}) for upload retry: {error}");
    }

    public async Task RunAsync(string agentId, string accessToken)
    {
        List<RetryEntry> pending;
        lock (FileLock) pending = Load().Entries;
        if (pending.Count == 0) return;
        var baseUrl = CredentialStore.GetControlPlaneUrl().TrimEnd('/');
        var finished = new HashSet<string>();
        foreach (var entry in pending)
        {
            if (!File.Exists(entry.FilePath))
            {
                _log.Agent($"[RecordingRetry] {entry.FilePath} is gone — dropping its retry");
                finished.Add(entry.FilePath);
                continue;
            }
            entry.Attempts++;
            entry.LastAttemptAt = DateTime.UtcNow.ToString("O");
            try
            {
                await using var file = File.OpenRead(entry.FilePath);
                using var req = new HttpRequestMessage(HttpMethod.Post,
                    $"{baseUrl}/remote/agents/{Uri.EscapeDataString(agentId)}/sessions/{Uri.EscapeDataString(entry.SessionId)}/recording")
                {
                    Content = new StreamContent(file),
                };
                req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                using var resp = await Http.SendAsync(req);
                if (resp.IsSuccessStatusCode)
                {
                    _log.Agent($"[RecordingRetry] Uploaded {entry.FilePath} on attempt {entry.Attempts}");
                    finished.Add(entry.FilePath);
                }
                else entry.LastError = $"HTTP {(int)resp.StatusCode}";
            }
            catch (Exception ex) { entry.LastError = ex.Message; }
        }
        // Merged into the file as it is now, so a recording recorded during the uploads is kept.
        lock (FileLock)
        {
            var state = Load();
            state.Entries.RemoveAll(e => finished.Contains(e.FilePath));
            foreach (var e in state.Entries)
                if (pending.FirstOrDefault(p => p.FilePath == e.FilePath) is { } tried)
                {
                    e.Attempts = tried.Attempts;
                    e.LastAttemptAt = tried.LastAttemptAt;
                    e.LastError = tried.LastError;
                }
            Save(state);
        }
    }

    private static RetryState Load()
    {
        try
        {
            if (!File.Exists(Constants.RecordingRetryStatePath)) return new RetryState();
            var json = ProtectedData.Unprotect(File.ReadAllBytes(Constants.RecordingRetryStatePath), null, DataProtectionScope.LocalMachine);
            return JsonSerializer.Deserialize<RetryState>(json, Json) ?? new RetryState();
        }
        catch (Exception ex)
        {
            Logger.Instance.Error($"[RecordingRetry] State unreadable: {ex.Message}");
            return new RetryState();
        }
    }

    private static void Save(RetryState state)
    {
        try
        {
            Directory.CreateDirectory(Constants.StateDir);
            var json = JsonSerializer.SerializeToUtf8Bytes(state, Json);
            File.WriteAllBytes(Constants.RecordingRetryStatePath, ProtectedData.Protect(json, null, DataProtectionScope.LocalMachine));
        }
        catch (Exception ex) { Logger.Instance.Error($"[RecordingRetry] State save failed: {ex.Message}"); }
    }

    private sealed class RetryState
    {
        public List<RetryEntry> Entries { get; set; } = new();
    }

    private sealed class RetryEntry
    {
        public string SessionId { get; set; } = "";
        public string FilePath { get; set; } = "";
        public int Attempts { get; set; }
        public string FirstFailedAt { get; set; } = "";
        public string? LastAttemptAt { get; set; }
        public string? LastError { get; set; }
    }
}
