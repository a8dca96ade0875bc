namespace AlriVio.Agent.Common.Collectors;

/// <summary>
/// Writes Registry.pol files in the binary format Windows expects for a
/// GPO Machine/User section. Pure byte manipulation — no external
/// dependencies, same library on every supported platform.
///
/// File format:
///
///   Header   : "PReg" 0x01 0x00 0x00 0x00
///   Entries  : repeated [key;value;type;datalen;data]
///              where every '[' / ';' / ']' delimiter is stored
///              as a two-byte (UTF-16LE) char.
///
/// Reference: MS-GPREG — <i>Registry.pol File Format</i>.
/// </summary>
public static class RegistryPolWriter
{
    private static readonly byte[] Magic = new byte[]
    {
        0x50, 0x52, 0x65, 0x67,  // "PReg"
        0x01, 0x00, 0x00, 0x00   // version 1, reserved
    };

    /// <summary>
    /// Each entry is written as bracketed fields with UTF-16LE delimiters; an empty sequence yields
    /// only the 8-byte header.
    /// </summary>
    public static byte[] Serialize(IEnumerable<PolEntry> entries)
    {
        using var ms = new MemoryStream();
        ms.Write(Magic, 0, Magic.Length);

        foreach (var e in entries)
        {
            ms.WriteByte((byte)'[');  ms.WriteByte(0);
            // Key path and value name carry a two-byte NUL terminator, so "A" becomes 41 00 00 00.
            WriteUtf16Z(ms, e.Keypath);
            ms.WriteByte((byte)';');  ms.WriteByte(0);
            WriteUtf16Z(ms, e.ValueName);
            ms.WriteByte((byte)';');  ms.WriteByte(0);
            // Type and data length are raw little-endian 32-bit integers; the data length counts
            // bytes, so a string value must already include its own terminator.
            ms.Write(BitConverter.GetBytes(e.Type), 0, 4);
            ms.WriteByte((byte)';');  ms.WriteByte(0);
            ms.Write(BitConverter.GetBytes((uint)e.Data.Length), 0, 4);
            ms.WriteByte((byte)';');  ms.WriteByte(0);
            // Data is copied verbatim with no escaping, so it may contain bytes that look like
            // delimiters; readers rely on the length field, not on scanning.
            ms.Write(e.Data, 0, e.Data.Length);
            ms.WriteByte((byte)']');  ms.WriteByte(0);
        }
        return ms.ToArray();
    }

    private static void WriteUtf16Z(Stream s, string val)
    {
        var bytes = System.Text.Encoding.Unicode.GetBytes(val);
        s.Write(bytes, 0, bytes.Length);
        s.WriteByte(0);     // trailing NUL terminator (UTF-16 is two bytes)
        s.WriteByte(0);
    }
}
