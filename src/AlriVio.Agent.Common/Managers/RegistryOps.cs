using Microsoft.Win32;
using System.Text;
using System.Text.Json;

namespace AlriVio.Agent.Common.Managers;

/// <summary>RegistryOps.Pure — hive/type/encoding mapping + .reg rendering. No live registry access.</summary>
public static class RegistryOps
{
    public const int EnumerateCap = 5000;
    public const int SearchResultCap = 500;
    public const int SearchDefaultMaxDepth = 8;
    public const int SearchTimeBudgetMs = 20_000;
    public const long ExportInlineMaxBytes = 1_048_576;
    public const string RegFileHeader = "Windows Registry Editor Version 5.00";

    /// <summary>The 5 wire hive names (EXISTING spec naming) -> RegistryHive; false = invalid.</summary>
    public static bool TryMapHive(string hive, out RegistryHive result)
    {
        switch (hive)
        {
            case "HKEY_LOCAL_MACHINE": result = RegistryHive.LocalMachine; return true;
            case "HKEY_CURRENT_USER": result = RegistryHive.CurrentUser; return true;
            case "HKEY_CLASSES_ROOT": result = RegistryHive.ClassesRoot; return true;
            case "HKEY_USERS": result = RegistryHive.Users; return true;
            case "HKEY_CURRENT_CONFIG": result = RegistryHive.CurrentConfig; return true;
            default: result = default; return false;
        }
    }

    /// <summary>32 -> Registry32; anything else (0 default included) -> Registry64.</summary>
    public static RegistryView MapView(uint view) => view == 32 ? RegistryView.Registry32 : RegistryView.Registry64;

    /// <summary>RegistryValueKind -> contract data_type string; unknown/none kinds -> "REG_SZ".</summary>
    public static string KindToTypeString(RegistryValueKind kind) => kind switch
    {
        RegistryValueKind.String => "REG_SZ",
        RegistryValueKind.ExpandString => "REG_EXPAND_SZ",
        RegistryValueKind.DWord => "REG_DWORD",
        RegistryValueKind.QWord => "REG_QWORD",
        RegistryValueKind.Binary => "REG_BINARY",
        RegistryValueKind.MultiString => "REG_MULTI_SZ",
        _ => "REG_SZ",
    };

    /// <summary>data_type string -> RegistryValueKind; false for anything unrecognized.</summary>
    public static bool TryParseKind(string? type, out RegistryValueKind kind)
    {
        switch (type)
        {
            case "REG_SZ": kind = RegistryValueKind.String; return true;
            case "REG_EXPAND_SZ": kind = RegistryValueKind.ExpandString; return true;
            case "REG_DWORD": kind = RegistryValueKind.DWord; return true;
            case "REG_QWORD": kind = RegistryValueKind.QWord; return true;
            case "REG_BINARY": kind = RegistryValueKind.Binary; return true;
            case "REG_MULTI_SZ": kind = RegistryValueKind.MultiString; return true;
            default: kind = RegistryValueKind.Unknown; return false;
        }
    }

    /// <summary>
    /// Raw registry data -> wire string, per the contract encoding:
    /// DWORD (as unsigned) / QWORD -> decimal; Binary -> base64;
    /// MultiString -> "\n"-joined; String/ExpandString (and Unknown) -> string as-is.
    /// </summary>
    public static string EncodeData(object? raw, RegistryValueKind kind) => kind switch
    {
        RegistryValueKind.DWord => unchecked((uint)Convert.ToInt32(raw)).ToString(),
        RegistryValueKind.QWord => Convert.ToInt64(raw).ToString(),
        RegistryValueKind.Binary => Convert.ToBase64String(raw as byte[] ?? []),
        RegistryValueKind.MultiString => string.Join("\n", raw as string[] ?? []),
        _ => raw?.ToString() ?? string.Empty,
    };

    /// <summary>
    /// Wire string + kind -> value suitable for RegistryKey.SetValue (inverse of EncodeData).
    /// Throws on unparseable numeric/base64 input — the live seam treats that as SET_FAILED.
    /// </summary>
    public static object DecodeData(string? data, RegistryValueKind kind)
    {
        data ??= string.Empty;
        return kind switch
        {
            RegistryValueKind.DWord => unchecked((int)uint.Parse(data)),
            RegistryValueKind.QWord => long.Parse(data),
            RegistryValueKind.Binary => Convert.FromBase64String(data),
            RegistryValueKind.MultiString => SplitMultiString(data),
            _ => data,
        };
    }

    /// <summary>"A\nB\nC" -> {"A","B","C"}; drops the empty tail a trailing "\n" leaves behind.</summary>
    public static string[] SplitMultiString(string data)
    {
        if (string.IsNullOrEmpty(data)) return [];
        var parts = data.Split('\n');
        // Only one empty tail is dropped: "A\n\n" gives {"A",""}, so a value that really ends in
        // an empty string does not survive a round trip.
        if (parts.Length > 0 && parts[^1].Length == 0) parts = parts[..^1];
        return parts;
    }

    /// <summary>
    /// REGEDIT4-style rendering of one value line (no trailing newline). name "" = the default value ("@").
    /// Binary-shaped types emit the documented hex encodings (ASCII-hex for the string-shaped ones); Unknown
    /// degrades to a quoted string of raw.ToString().
    /// </summary>
    public static string FormatRegValueLine(string name, RegistryValueKind kind, object? raw)
    {
        // An empty name is written as @, the registry file form of a key's default value; other
        // names are escaped and quoted.
        string n = name.Length == 0 ? "@" : $"\"{EscapeRegString(name)}\"";
        switch (kind)
        {
            case RegistryValueKind.String:
                return $"{n}=\"{EscapeRegString(raw?.ToString() ?? string.Empty)}\"";
            case RegistryValueKind.DWord:
                // The unchecked cast turns a negative Int32 into its unsigned bit pattern, so -1
                // renders as dword:ffffffff.
                return $"{n}=dword:{unchecked((uint)Convert.ToInt32(raw)):x8}";
            case RegistryValueKind.QWord:
                // BitConverter follows machine byte order, which is little-endian on Windows, so 1
                // renders as hex(b):01,00,00,00,00,00,00,00.
                return $"{n}=hex(b):{HexBytes(BitConverter.GetBytes(Convert.ToInt64(raw)))}";
            case RegistryValueKind.Binary:
                return $"{n}=hex:{HexBytes(raw as byte[] ?? [])}";
            case RegistryValueKind.ExpandString:
                return $"{n}=hex(2):{HexBytes(Utf16LeWithNul(raw?.ToString() ?? string.Empty))}";
            case RegistryValueKind.MultiString:
                return $"{n}=hex(7):{HexBytes(MultiStringToBytes(raw as string[] ?? []))}";
            default:
                return $"{n}=\"{EscapeRegString(raw?.ToString() ?? string.Empty)}\"";
        }
    }

    /// <summary>REGEDIT4 quoting: backslash -> \\, then quote -> \".</summary>
    public static string EscapeRegString(string s) => s.Replace("\\", "\\\\").Replace("\"", "\\\"");

    /// <summary>"xx,xx,..,xx" — 25 bytes per line; continuation: ","+backslash+CRLF+2-space; no trailing comma.</summary>
    public static string HexBytes(byte[] bytes)
    {
        // An empty array gives an empty string, so a zero-length binary renders as hex: with
        // nothing after it.
        if (bytes.Length == 0) return string.Empty;
        var sb = new StringBuilder(bytes.Length * 3);
        for (int i = 0; i < bytes.Length; i++)
        {
            if (i > 0)
            {
                sb.Append(',');
                // A line break goes after the comma before every 25th byte, so 26 bytes give 25 on
                // the first line and 1 on the next, and there is never a trailing comma.
                if (i % 25 == 0) sb.Append("\\\r\n  ");
            }
            sb.Append(bytes[i].ToString("x2"));
        }
        return sb.ToString();
    }

    private static byte[] Utf16LeWithNul(string s)
    {
        var raw = Encoding.Unicode.GetBytes(s);
        var buf = new byte[raw.Length + 2];
        Array.Copy(raw, buf, raw.Length);
        return buf; // two trailing zero bytes = the UTF-16LE terminator
    }

    private static byte[] MultiStringToBytes(string[] strings)
    {
        var list = new List<byte>();
        foreach (var str in strings)
        {
            list.AddRange(Encoding.Unicode.GetBytes(str));
            list.Add(0);
            list.Add(0);
        }
        list.Add(0);
        // Each string ends in two zero bytes and the list ends in two more, so an empty array
        // renders as just 00,00.
        list.Add(0); // extra list terminator
        return [.. list];
    }

    /// <summary>
    /// Parses a command's msg_args_json. Empty/whitespace, malformed JSON or non-object -> returns false
    /// (caller answers BAD_REQUEST).
    /// </summary>
    public static bool TryParseArgs(string argsJson, out JsonElement root)
    {
        root = default;
        if (string.IsNullOrWhiteSpace(argsJson)) return false;
        try
        {
            using var doc = JsonDocument.Parse(argsJson);
            // Clone lets the element outlive the disposed document; without it, later reads of
            // root would throw.
            root = doc.RootElement.Clone();
            // Valid JSON that is not an object, such as an array or a number, still returns false,
            // though root holds the value.
            return root.ValueKind == JsonValueKind.Object;
        }
        catch (JsonException)
        {
            // Only JsonException is caught; other exceptions propagate to the caller.
            return false;
        }
    }

    /// <summary>String property value, or "" when absent / not a string.</summary>
    public static string GetString(JsonElement obj, string name)
        => obj.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() ?? string.Empty : string.Empty;

    /// <summary>Int property value, or fallback when absent / not a number.</summary>
    public static int GetInt(JsonElement obj, string name, int fallback)
        => obj.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var v) ? v : fallback;
}
