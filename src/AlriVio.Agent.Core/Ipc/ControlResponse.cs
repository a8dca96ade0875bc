using System.Text.Json.Serialization;

namespace AlriVio.Agent.Core.Ipc;

/// <summary>One control-channel response line: <c>{"ok":true|false,"error":code|null}</c>.</summary>
public sealed class ControlResponse
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    /// <summary>Error code (UNAUTHORIZED, BAD_REQUEST, HANDLER_ERROR, BAD_RESPONSE); null when Ok.</summary>
    [JsonPropertyName("error")]
    public string? Error { get; set; }

    public static ControlResponse Fail(string code) => new() { Ok = false, Error = code };
}
