using System.Text;
using System.Text.Json.Serialization;

namespace AlriVio.Agent.Common.Collectors;

/// <summary>Where a Windows policy setting comes from, in the detectors' priority order.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum WindowsAutoUpdatePolicySource
{
    None,
    DomainGpo,
    Mdm,
    LocalGpo,
    ManualRegistry,
}

/// <summary>What the detector found for its source; only the fields of that source are set.</summary>
public sealed class WindowsAutoUpdatePolicyDetails
{
    public string? GpoName { get; init; }
    public string? GpoGuid { get; init; }
    public string? DsPath { get; init; }
    public string? Domain { get; init; }
    public Dictionary<string, object?>? MdmValues { get; init; }
    public Dictionary<string, object?>? RegistryValues { get; init; }
    /// <summary>"ValueName=dword" summaries of the local Registry.pol entries.</summary>
    public string[]? PolEntries { get; init; }
}

/// <summary>Defender real-time protection flags, service start mode and policy source.</summary>
public sealed class WindowsDefenderRealtimeInfo
{
    public bool DisableRealtimeMonitoring { get; init; }
    public bool DisableBehaviorMonitoring { get; init; }
    public bool DisableOnAccessProtection { get; init; }
    public bool DisableScanOnRealtimeEnable { get; init; }
    /// <summary>Automatic, Manual, Disabled or Unknown.</summary>
    public string ServiceState { get; init; } = "Unknown";
    public bool PolicyManaged { get; init; }
    public WindowsAutoUpdatePolicySource PolicySource { get; init; }
    public WindowsAutoUpdatePolicyDetails? PolicyDetails { get; init; }
    public string Label { get; init; } = "";
}

/// <summary>One Registry.pol entry (MS-GPREG): key path, value name, REG_* type and raw data.</summary>
public sealed record PolEntry(string Keypath, string ValueName, uint Type, byte[] Data);

/// <summary>
/// Reads Registry.pol files, the inverse of <see cref="RegistryPolWriter"/>: the "PReg" v1 header,
/// then <c>[key;value;type;size;data]</c> entries with UTF-16LE delimiters and NUL-terminated
/// strings. A malformed file throws <see cref="InvalidDataException"/>.
/// </summary>
public static class RegistryPolParser
{
    public const uint RegDword = 4;

    public static IReadOnlyList<PolEntry> Parse(byte[] bytes)
    {
        if (bytes.Length < 8 || Encoding.ASCII.GetString(bytes, 0, 4) != "PReg" || BitConverter.ToUInt32(bytes, 4) != 1)
            throw new InvalidDataException("Not a Registry.pol file (bad PReg header)");

        var entries = new List<PolEntry>();
        int pos = 8;
        while (pos < bytes.Length)
        {
            Expect(bytes, ref pos, '[');
            var key = ReadString(bytes, ref pos);
            Expect(bytes, ref pos, ';');
            var name = ReadString(bytes, ref pos);
            Expect(bytes, ref pos, ';');
            var type = ReadUInt32(bytes, ref pos);
            Expect(bytes, ref pos, ';');
            var size = ReadUInt32(bytes, ref pos);
            Expect(bytes, ref pos, ';');
            if (size > bytes.Length - pos)
                throw new InvalidDataException($"Registry.pol entry at offset {pos} overruns the file");
            var data = bytes.AsSpan(pos, (int)size).ToArray();
            pos += (int)size;
            Expect(bytes, ref pos, ']');
            entries.Add(new PolEntry(key, name, type, data));
        }
        return entries;
    }

    private static void Expect(byte[] b, ref int pos, char c)
    {
        if (pos + 2 > b.Length || b[pos] != (byte)c || b[pos + 1] != 0)
            throw new InvalidDataException($"Registry.pol: expected '{c}' at offset {pos}");
        pos += 2;
    }

    private static string ReadString(byte[] b, ref int pos)
    {
        int start = pos;
        while (pos + 1 < b.Length && (b[pos] | b[pos + 1]) != 0) pos += 2;
        if (pos + 1 >= b.Length) throw new InvalidDataException("Registry.pol: unterminated string");
        var s = Encoding.Unicode.GetString(b, start, pos - start);
        pos += 2;
        return s;
    }

    private static uint ReadUInt32(byte[] b, ref int pos)
    {
        if (pos + 4 > b.Length) throw new InvalidDataException("Registry.pol: truncated entry");
        var v = BitConverter.ToUInt32(b, pos);
        pos += 4;
        return v;
    }
}
