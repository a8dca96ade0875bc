using System.Security.AccessControl;
using AlriVio.Agent.Common;

namespace AlriVio.BackupEngine.Pipeline;

/// <summary>One file found by the scan, with the metadata the manifest keeps.</summary>
public sealed class ScannedFile
{
    public required string FullPath { get; init; }
    public long Size { get; init; }
    public DateTime ModifiedUtc { get; init; }
    public FileAttributes Attributes { get; init; }
    /// <summary>The DACL in SDDL form (Windows).</summary>
    public string? AclSddl { get; init; }
    public bool IsSparse { get; init; }
    public bool IsEfs { get; init; }
    public string Status { get; set; } = "ok";
    /// <summary>Named streams (NTFS); names as ":name:$DATA".</summary>
    public List<ScannedStream> AlternateDataStreams { get; init; } = new();
}

public sealed record ScannedStream(string Name, long Size);

/// <summary>Walks the job's source folders (symbolic links are skipped).</summary>
public static class FileScanner
{
    private static readonly Logger Log = Logger.Instance;

    public static List<ScannedFile> Scan(IEnumerable<string> sourcePaths)
    {
        // Reparse points (symbolic links, junctions) are skipped so recursion cannot loop or leave
        // the source tree. Folders that cannot be opened are skipped instead of ending the
        // enumeration.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint
        };
        var files = new List<ScannedFile>();
        foreach (var source in sourcePaths)
        {
            var root = Path.GetFullPath(source);
            // A source may name a single file. A missing source throws out of Scan and fails the
            // whole scan, unlike one unreadable file.
            IEnumerable<string> paths = File.Exists(root) ? [root]
                : Directory.Exists(root) ? Directory.EnumerateFiles(root, "*", options)
                : throw new DirectoryNotFoundException($"Source folder not found: {source}");
            foreach (var path in paths)
            {
                // A file that cannot be described is logged and left out of the result, and the
                // scan goes on.
                try { files.Add(Describe(new FileInfo(path))); }
                catch (Exception ex) { Log.Error($"[Scan] Skipping {path}: {ex.Message}"); }
            }
        }
        return files;
    }

    private static ScannedFile Describe(FileInfo info)
    {
        var attrs = info.Attributes;
        // ACLs and named streams are NTFS metadata, read through the Windows APIs only.
        var windows = OperatingSystem.IsWindows();
        return new ScannedFile
        {
            FullPath = info.FullName,
            Size = info.Length,
            ModifiedUtc = info.LastWriteTimeUtc,
            Attributes = attrs,
            AclSddl = windows ? info.GetAccessControl().GetSecurityDescriptorSddlForm(AccessControlSections.Access) : null,
            IsSparse = attrs.HasFlag(FileAttributes.SparseFile),
            IsEfs = attrs.HasFlag(FileAttributes.Encrypted),
            AlternateDataStreams = windows ? ListStreams(info.FullName) : new()
        };
    }

    /// <summary>Named streams through FindFirstStreamW/FindNextStreamW, without the main "::$DATA".</summary>
    private static List<ScannedStream> ListStreams(string path)
    {
        var streams = new List<ScannedStream>();
        var handle = NtfsInterop.FindFirstStreamW(path, 0, out var data, 0);
        // On failure FindFirstStreamW returns INVALID_HANDLE_VALUE, and the file is then recorded
        // with no named streams.
        if (handle == NtfsInterop.INVALID_HANDLE_VALUE) return streams;
        try
        {
            // This is a do-while because FindFirstStreamW has already filled data with the first
            // stream.
            do
            {
                // The unnamed main stream is left out because its length is already Size.
                if (data.StreamName != "::$DATA")
                    streams.Add(new ScannedStream(data.StreamName, data.StreamSize));
            } while (NtfsInterop.FindNextStreamW(handle, out data));
        }
        finally { NtfsInterop.FindClose(handle); }
        return streams;
    }
}
