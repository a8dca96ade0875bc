/*
 * Gives command handlers one result shape and a tolerant reader for JSON arguments. HandlerOutcome
 * is built through its three factories. JsonArgs.TryParse accepts only an object root, and its
 * getters return a fallback instead of throwing when a field is missing or has the wrong kind.
 */
using System.Text;
using System.Text.Json;

namespace AlriVio.Agent.Common.Managers;

public readonly record struct HandlerOutcome
{
    public bool Success { get; init; }
    public string? ErrorCode { get; init; }
    public string? ErrorMessage { get; init; }
    public bool Retryable { get; init; }
    public byte[]? ResultProto { get; init; }
    public string? ResultJson { get; init; }

    public static HandlerOutcome Ok() => new() { Success = true };
    public static HandlerOutcome OkWithResult(string resultJson) => new() { Success = true, ResultJson = resultJson };
    public static HandlerOutcome Fail(string errorCode, string errorMessage, bool retryable = false) =>
        new() { Success = false, ErrorCode = errorCode, ErrorMessage = errorMessage, Retryable = retryable };
}

public static class JsonArgs
{
    public static bool TryParse(string? argsJson, out JsonElement root)
    {
        root = default;
        if (string.IsNullOrWhiteSpace(argsJson)) return false;
        try
        {
            using var doc = JsonDocument.Parse(argsJson);
            // Clone detaches the element from the document that the using disposes on return.
            // Without it, root would point into freed memory.
            root = doc.RootElement.Clone();
            return root.ValueKind == JsonValueKind.Object;
        }
        catch (JsonException) { return false; }
    }

    public static string GetString(JsonElement o, string name) =>
        o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// A number outside Int32 range or with a fraction, such as 3.5, fails TryGetInt32 and yields
    /// the fallback.
    /// </summary>
    public static int GetInt(JsonElement o, string name, int fallback) =>
        o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : fallback;

    public static bool GetBool(JsonElement o, string name, bool fallback) =>
        o.TryGetProperty(name, out var v) && (v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False)
            ? v.GetBoolean() : fallback;
}
