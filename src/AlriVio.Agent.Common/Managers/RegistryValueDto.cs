namespace AlriVio.Agent.Common.Managers;

/// <summary>
/// One registry value rendered for the wire (matches the registry_enumerate reply shape).
/// <c>data</c> is already re-encoded per the contract (REG_DWORD/REG_QWORD decimal strings,
/// REG_BINARY base64, REG_MULTI_SZ "\n"-joined) — RegistryOps.EncodeData does that, not this type.
/// </summary>
internal sealed record RegistryValueDto(string name, string type, string data, bool? notSet = null);
