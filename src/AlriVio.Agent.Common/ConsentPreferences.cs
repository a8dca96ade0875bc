using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlriVio.Agent.Common;

/// <summary>
/// Wire shape of <c>state/consent-preferences.json.dpapi</c>: the "don't ask again" choices the
/// user made in the consent window, each with the UTC time it was made.
/// </summary>
public class ConsentPreferencesData
{
    /// <summary>Session type (e.g. REMOTE_DESKTOP) → when the user chose to remember it.</summary>
    [JsonPropertyName("rememberSessionType")]
    public Dictionary<string, DateTime> RememberSessionType { get; set; } = new();

    /// <summary>Operator id → the operator the user always allows.</summary>
    [JsonPropertyName("allowedOperators")]
    public Dictionary<string, AllowedOperator> AllowedOperators { get; set; } = new();

    /// <summary>The earliest choice still in force, or null when there is none.</summary>
    public DateTime? OldestTimestamp()
    {
        var all = RememberSessionType.Values.Concat(AllowedOperators.Values.Select(o => o.AllowedAt)).ToList();
        return all.Count == 0 ? null : all.Min();
    }
}

public class AllowedOperator
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("allowedAt")]
    public DateTime AllowedAt { get; set; }
}

/// <summary>
/// DPAPI machine-scoped store of the consent preferences at <see cref="Constants.ConsentPreferencesPath"/>.
/// A remembered session type lasts 7 days and an allowed operator 30 days, as the consent window
/// tells the user; lapsed choices are dropped when the file is read.
/// </summary>
public static class ConsentPreferences
{
    private static readonly TimeSpan SessionTypeTtl = TimeSpan.FromDays(7);
    private static readonly TimeSpan OperatorTtl = TimeSpan.FromDays(30);
    private static readonly object Sync = new();

    /// <summary>The choices in force; empty when the file is absent or unreadable.</summary>
    public static ConsentPreferencesData Load()
    {
        ConsentPreferencesData data;
        try
        {
            if (!File.Exists(Constants.ConsentPreferencesPath)) return new();
            var plaintext = ProtectedData.Unprotect(File.ReadAllBytes(Constants.ConsentPreferencesPath), null, DataProtectionScope.LocalMachine);
            data = JsonSerializer.Deserialize<ConsentPreferencesData>(Encoding.UTF8.GetString(plaintext)) ?? new();
        }
        catch { return new(); }

        var now = DateTime.UtcNow;
        foreach (var type in data.RememberSessionType.Where(kv => kv.Value + SessionTypeTtl <= now).Select(kv => kv.Key).ToList())
            data.RememberSessionType.Remove(type);
        foreach (var id in data.AllowedOperators.Where(kv => kv.Value.AllowedAt + OperatorTtl <= now).Select(kv => kv.Key).ToList())
            data.AllowedOperators.Remove(id);
        return data;
    }

    /// <summary>True when the user remembered this session type or always allows this operator.</summary>
    public static bool ShouldAutoAllow(string sessionType, string? operatorId)
    {
        var data = Load();
        return data.RememberSessionType.ContainsKey(sessionType)
            || (!string.IsNullOrEmpty(operatorId) && data.AllowedOperators.ContainsKey(operatorId));
    }

    public static void RememberSessionType(string sessionType)
    {
        lock (Sync)
        {
            var data = Load();
            data.RememberSessionType[sessionType] = DateTime.UtcNow;
            Save(data);
        }
    }

    public static void RememberOperator(string operatorId, string operatorName)
    {
        lock (Sync)
        {
            var data = Load();
            data.AllowedOperators[operatorId] = new AllowedOperator { Name = operatorName, AllowedAt = DateTime.UtcNow };
            Save(data);
        }
    }

    /// <summary>Forgets every choice. Best-effort, like LocalPolicyOverride.Clear.</summary>
    public static void Clear()
    {
        lock (Sync)
        {
            try { File.Delete(Constants.ConsentPreferencesPath); }
            catch { /* best-effort */ }
        }
    }

    private static void Save(ConsentPreferencesData data)
    {
        Directory.CreateDirectory(Constants.StateDir);
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(data));
        File.WriteAllBytes(Constants.ConsentPreferencesPath, ProtectedData.Protect(bytes, null, DataProtectionScope.LocalMachine));
    }
}
