using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlriVio.Agent.Updater.Service.Ipc;

/// <summary>
/// Wire shape of one request line. Each request is its own
/// connection — service reads one line, writes one response, closes.
/// </summary>
public sealed record IpcRequest(
    [property: JsonPropertyName("op")]      string Op,
    [property: JsonPropertyName("payload")] JsonElement? Payload = null);

/// <summary>
/// Response frame for one pipe request. Build it through Success or Failure so that Ok always
/// matches whether the error fields are set.
/// </summary>
public sealed class IpcResponse
{
    [JsonPropertyName("ok")]            public bool Ok { get; init; }
    [JsonPropertyName("data")]          public object? Data { get; init; }
    [JsonPropertyName("errorCode")]     public string? ErrorCode { get; init; }
    [JsonPropertyName("errorMessage")]  public string? ErrorMessage { get; init; }

    public static IpcResponse Success(object? data = null) => new() { Ok = true, Data = data };
    public static IpcResponse Failure(string code, string message) => new()
    {
        Ok = false, ErrorCode = code, ErrorMessage = message,
    };
}

/// <summary>Shared JSON options for pipe frames. Ignores nulls, no indent (one-line protocol).</summary>
public static class IpcJson
{
    /// <summary>
    /// Null naming policy means the JsonPropertyName attributes decide the wire names. Without
    /// indentation each frame fits on the single line the protocol reads.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy        = null,
        DefaultIgnoreCondition       = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented                = false,
    };
}
