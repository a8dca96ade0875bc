namespace AlriVio.Agent.Common.Managers;

/// <summary>
/// Path and attribute helpers of <see cref="FileOpHandler"/>.
/// </summary>
public static class FileOps
{
    /// <summary>True for a drive-letter path with a root separator, e.g. <c>C:\foo</c> or <c>d:/</c>;
    /// false for relative, drive-relative (<c>C:foo</c>) and UNC paths. Off Windows, where there
    /// are no drives, any fully qualified path (<c>/srv/foo</c>).</summary>
    public static bool IsAbsoluteDriveRooted(string path) => !OperatingSystem.IsWindows() ? Path.IsPathFullyQualified(path) :
        path.Length >= 3 && char.IsAsciiLetter(path[0]) && path[1] == ':' && (path[2] == '\\' || path[2] == '/');

    /// <summary>The set attribute flags by name, e.g. ["ReadOnly", "Hidden", "Archive"].</summary>
    public static string[] ToFlags(FileAttributes attributes) =>
        Enum.GetValues<FileAttributes>().Where(f => f != 0 && attributes.HasFlag(f)).Select(f => f.ToString()).ToArray();

    /// <summary>True when <paramref name="dst"/> is <paramref name="src"/> or lies under it (case-insensitive, as on Windows).</summary>
    public static bool IsSameOrNested(string src, string dst)
    {
        var s = Path.TrimEndingDirectorySeparator(Path.GetFullPath(src).Replace('/', '\\'));
        var d = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dst).Replace('/', '\\'));
        return d.Equals(s, StringComparison.OrdinalIgnoreCase)
            || d.StartsWith(s.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>One drive of the <c>list</c> reply for an empty path.</summary>
internal sealed record DriveDto(string name, string type, string label, long totalBytes, long freeBytes, bool isReady);

/// <summary>One directory entry of the <c>list</c> reply; the keys match the <c>stat</c> reply.</summary>
internal sealed record EntryDto(string name, bool isDirectory, long size, string lastWriteUtc, string creationUtc, string[] attributes);
