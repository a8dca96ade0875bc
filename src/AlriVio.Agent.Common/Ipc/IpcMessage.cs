using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlriVio.Agent.Common.Ipc;

/// <summary>
/// One message on the agent pipe: a type name and a JSON payload, written as one line.
/// Payloads are serialized in camelCase and read case-insensitively, so the anonymous objects the
/// senders build and the payload classes the receivers read meet on the same keys.
/// </summary>
public sealed class IpcMessage
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    [JsonPropertyName("type")]
    public string Type { get; set; } = "";

    [JsonPropertyName("payload")]
    public JsonElement? Payload { get; set; }

    public static IpcMessage Create(string type, object? payload = null) => new()
    {
        Type = type,
        Payload = payload is null ? null : JsonSerializer.SerializeToElement(payload, payload.GetType(), Json),
    };

    /// <summary>
    /// Null when the message has no payload or the payload does not fit <typeparamref name="T"/>,
    /// so a malformed message is dropped by its handler instead of breaking the pipe loop.
    /// </summary>
    public T? GetPayload<T>()
    {
        if (Payload is not { } p || p.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined) return default;
        try { return p.Deserialize<T>(Json); }
        catch (Exception) { return default; }
    }

    public T? GetData<T>() => GetPayload<T>();

    /// <summary>Single line: the pipe framing is one message per line.</summary>
    public string Serialize() => JsonSerializer.Serialize(this, Json);

    /// <summary>Null for a line that is not a typed message; never throws.</summary>
    public static IpcMessage? Deserialize(string line)
    {
        try
        {
            var msg = JsonSerializer.Deserialize<IpcMessage>(line, Json);
            return string.IsNullOrEmpty(msg?.Type) ? null : msg;
        }
        catch (Exception) { return null; }
    }
}

/// <summary>Message type names the tray switches on, taken from <see cref="IpcTypes"/>.</summary>
public static class IpcMessageTypes
{
    public const string SupportTicketsSync = IpcTypes.SupportTicketsSync;
    public const string RecordingNotify = IpcTypes.RecordingNotify;
    public const string RemoteBadgePolicy = IpcTypes.RemoteBadgePolicy;
    public const string ActiveSession = IpcTypes.ActiveSession;
    public const string GuardSuspend = IpcTypes.GuardSuspendPrompt;
    public const string ConsentRequest = IpcTypes.ConsentRequest;
    public const string ConsentDismiss = IpcTypes.ConsentDismiss;
}

/// <summary>Backup reply type names in the spelling the backup tab uses, taken from <see cref="IpcTypes"/>.</summary>
public static class IpcMessageType
{
    public const string BACKUP_BROWSE_RESP = IpcTypes.BackupBrowseResp;
    public const string BACKUP_SNAPSHOTS_LIST_RESP = IpcTypes.BackupSnapshotsListResp;
    public const string BACKUP_SNAPSHOT_MANIFEST_RESP = IpcTypes.BackupSnapshotManifestResp;
}
