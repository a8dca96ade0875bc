using System.Text.Json;
using Logger = AlriVio.Agent.Common.Logger;

namespace AlriVio.Agent.Common;

/// <summary>
/// Wire shape of <c>state/update-channel.json</c>. <c>channel</c> must be one
/// of <c>stable</c> / <c>beta</c> / <c>canary</c>; <c>set_by</c> and
/// <c>set_at</c> are diagnostic-only.
/// </summary>
public class ChannelOverrideData
{
    [System.Text.Json.Serialization.JsonPropertyName("channel")]
    public string Channel { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("set_by")]
    public string SetBy { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("set_at")]
    public string SetAt { get; set; } = "";
}

/// <summary>
/// Local update-channel override stored in
/// <c>ProgramData\AlriVio\state\update-channel.json</c>. One of:
///   - absent ⇒ channel = release default (<c>stable</c>)
///   - <c>channel: "stable"</c>  ⇒ default channel on disk
///   - <c>channel: "beta" | "canary"</c> ⇒ opt-in advanced channel
/// No DPAPI; the file is plaintext JSON.
/// </summary>
public static class LocalChannelOverride
{
    public const string DefaultChannel = "stable";
    /// <summary>
    /// Lower-case only; callers normalize with ToLowerInvariant before looking a channel up.
    /// </summary>
    private static readonly string[] ValidChannels = ["stable", "beta", "canary"];

    public static string GetEffectiveChannel()
    {
        try
        {
            var path = Constants.UpdateChannelOverridePath;
            if (!File.Exists(path)) return DefaultChannel;
            var raw = File.ReadAllText(path);
            var data = JsonSerializer.Deserialize<ChannelOverrideData>(raw);
            if (data is null || string.IsNullOrWhiteSpace(data.Channel)) return DefaultChannel;
            // Matching ignores case and surrounding spaces, so " Beta " on disk counts as "beta".
            var normalized = data.Channel.Trim().ToLowerInvariant();
            if (!IsValidChannel(normalized))
            {
                Logger.Instance.Warning($"[ChannelOverride] Invalid channel '{data.Channel}' on disk — falling back to '{DefaultChannel}'");
                return DefaultChannel;
            }
            return normalized;
        }
        catch (Exception ex)
        {
            // Bad JSON or a read error never blocks updates; the caller gets the stable channel.
            Logger.Instance.Warning("[ChannelOverride] Read failed: " + ex.Message);
            return DefaultChannel;
        }
    }

    public static void SetChannel(string channel, string setBy)
    {
        if (string.IsNullOrWhiteSpace(channel))
        {
            Logger.Instance.Warning("[ChannelOverride] SetChannel rejected — empty channel");
            return;
        }
        var normalized = channel.Trim().ToLowerInvariant();
        if (!IsValidChannel(normalized))
        {
            Logger.Instance.Warning($"[ChannelOverride] SetChannel rejected — '{channel}' not in {{stable, beta, canary}}");
            return;
        }
        var data = new ChannelOverrideData
        {
            Channel = normalized,
            SetBy = setBy ?? "",
            SetAt = DateTime.UtcNow.ToString("O"),
        };
        var path = Constants.UpdateChannelOverridePath;
        var tmp = path + ".tmp";
        Directory.CreateDirectory(Constants.StateDir);
        var json = JsonSerializer.Serialize(data);
        // Writes go to a temp file and are then moved into place, so a reader does not see a
        // half-written override.
        File.WriteAllText(tmp, json);
        // File.Move without overwrite throws if the target exists, hence the delete. Between the
        // delete and the move, readers briefly see no file and fall back to stable.
        if (File.Exists(path)) File.Delete(path);
        File.Move(tmp, path);
    }

    public static void Clear()
    {
        try
        {
            var path = Constants.UpdateChannelOverridePath;
            if (File.Exists(path)) File.Delete(path);
        }
        catch { /* idempotent */ }
    }

    internal static bool IsValidChannel(string channel) =>
        Array.IndexOf(ValidChannels, channel) >= 0;
}
