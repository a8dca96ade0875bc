using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using AlriVio.Agent.Common.Collectors;
using Alrivio.Agent.V1;

namespace AlriVio.Agent.Common.Managers;

/// <summary>
/// File-explorer command handler.
///
/// Every op returns a single NATS HandlerOutcome.OkWithResult(result_json) /
/// Fail(code, msg) shape.
///
/// Supported ops: `list`, `stat`, `download`, `upload` (inline, ≤1 MiB),
/// `mkdir`, `rename`, `move`, `copy` and `delete`.
/// </summary>
public sealed class FileOpHandler : ICommandHandler
{
    public IReadOnlyCollection<string> Capabilities { get; } =
        new[] { "file.read", "file.write", "file.delete" };

    private readonly Logger _log;

    public FileOpHandler(Logger log)
    {
        _log = log;
    }

    public CommandEnvelope.CommandOneofCase Case => CommandEnvelope.CommandOneofCase.FileOp;

    /// <summary>
    /// Every outcome is built synchronously and wrapped in a completed Task, so the handler never
    /// awaits and the token is not observed.
    /// </summary>
    public Task<HandlerOutcome> HandleAsync(CommandEnvelope envelope, CancellationToken ct)
    {
        var cmd = envelope.FileOp;
        string op = cmd.Op ?? string.Empty;
        _log.Agent($"[File] op={op}");

        // Arguments are validated before the op switch, so even an unknown op with malformed args
        // is reported as a bad-args failure.
        if (!JsonArgs.TryParse(cmd.ArgsJson, out var args))
        {
            return Task.FromResult(HandlerOutcome.Fail(
                "INVALID_ARGS",
                "args_json is missing or not a JSON object", false));
        }

        // The catch order matters. FileNotFound, DirectoryNotFound and PathTooLong are all
        // IOException subclasses, so they must come before the filtered IOException clause and the
        // general Exception clause, or they would be reported under the wrong code.
        try
        {
            var outcome = op switch
            {
                "list" => List(args),
                "stat" => Stat(args),
                "download" => Download(args),
                "upload" => Upload(args),
                "mkdir" => Mkdir(args),
                "rename" => Rename(args),
                "move" => Move(args),
                "copy" => Copy(args),
                "delete" => Delete(args),
                _ => HandlerOutcome.Fail("INVALID_ARGS", $"Unknown op '{op}'", false),
            };
            return Task.FromResult(outcome);
        }
        catch (FileNotFoundException fnf)
        {
            return Task.FromResult(HandlerOutcome.Fail("PATH_NOT_FOUND", fnf.Message, false));
        }
        catch (DirectoryNotFoundException dnf)
        {
            return Task.FromResult(HandlerOutcome.Fail("PATH_NOT_FOUND", dnf.Message, false));
        }
        catch (UnauthorizedAccessException uae)
        {
            return Task.FromResult(HandlerOutcome.Fail("ACCESS_DENIED", uae.Message, false));
        }
        catch (System.Security.SecurityException se)
        {
            return Task.FromResult(HandlerOutcome.Fail("ACCESS_DENIED", se.Message, false));
        }
        catch (PathTooLongException ptl)
        {
            return Task.FromResult(HandlerOutcome.Fail("INVALID_ARGS", ptl.Message, false));
        }
        catch (NotSupportedException nse)
        {
            return Task.FromResult(HandlerOutcome.Fail("INVALID_ARGS", nse.Message, false));
        }
        catch (ArgumentException ae)
        {
            return Task.FromResult(HandlerOutcome.Fail("INVALID_ARGS", ae.Message, false));
        }
        catch (FormatException fe)
        {
            return Task.FromResult(HandlerOutcome.Fail("INVALID_ARGS", fe.Message, false));
        }
        catch (IOException ioe) when (IsDirectoryNotEmpty(ioe))
        {
            return Task.FromResult(HandlerOutcome.Fail("DIR_NOT_EMPTY", ioe.Message, false));
        }
        catch (Exception e)
        {
            _log.Warning($"[File] op={op} unexpected error: {e.Message}");
            return Task.FromResult(HandlerOutcome.Fail("FILE_ERROR", e.Message, false));
        }
    }

    // D4 / INVALID_ARGS: reject any non-empty path that isn't drive-rooted.
    // Keeps the contract uniform across every op.
    private static HandlerOutcome? CheckDriveRooted(string path, string argName = "path")
    {
        // An empty path is let through on purpose, because list treats it as the drive listing.
        // Every other op rejects empty input before it calls this.
        if (!string.IsNullOrEmpty(path) && !FileOps.IsAbsoluteDriveRooted(path))
        {
            return HandlerOutcome.Fail(
                "INVALID_ARGS",
                $"'{argName}' must be an absolute drive-rooted path (e.g. C:\\foo); got: {path}",
                false);
        }
        return null;
    }

    // Windows shell "directory not empty" maps to HRESULT 0x80070091 ⇒ -2147024751.
    private static bool IsDirectoryNotEmpty(IOException ex) => ex.HResult == -2147024751;

    // ---- list --------------------------------------------------------------

    private HandlerOutcome List(JsonElement args)
    {
        string path = JsonArgs.GetString(args, "path");
        // An empty or absent path lists the drives instead of a directory. Size and label fields
        // are zero or empty for drives that are not ready, because reading them would throw.
        if (string.IsNullOrEmpty(path))
        {
            // Drives listing: path is "root: list drives".
            var drives = DriveInfo.GetDrives().Select(d => new DriveDto(
                d.Name,
                d.DriveType.ToString(),
                d.IsReady ? d.VolumeLabel : string.Empty,
                d.IsReady ? d.TotalSize : 0L,
                d.IsReady ? d.AvailableFreeSpace : 0L,
                d.IsReady)).ToList();
            return HandlerOutcome.OkWithResult(JsonSerializer.Serialize(new { drives }, JsonOpts));
        }

        var rooted = CheckDriveRooted(path);
        if (rooted != null) return rooted.Value;

        var di = new DirectoryInfo(path);
        if (!di.Exists)
            return HandlerOutcome.Fail("PATH_NOT_FOUND", $"Directory not found: {path}", false);

        var entries = new List<EntryDto>();
        bool truncated = false;
        foreach (var fsi in di.EnumerateFileSystemInfos())
        {
            // The check runs before each add, so at most 10,000 entries are returned. "truncated"
            // is true only when a 10,001st entry actually exists.
            if (entries.Count >= 10_000) { truncated = true; break; }
            try
            {
                bool isDir = fsi is DirectoryInfo;
                long size = fsi is FileInfo fi ? fi.Length : 0L;
                entries.Add(new EntryDto(
                    fsi.Name,
                    isDir,
                    size,
                    fsi.LastWriteTimeUtc.ToString("o"),
                    fsi.CreationTimeUtc.ToString("o"),
                    FileOps.ToFlags(fsi.Attributes)));
            }
            catch
            {
                // Skip entries we can't stat — continuity outweighs strictness.
            }
        }

        return HandlerOutcome.OkWithResult(JsonSerializer.Serialize(
            new { entries, truncated }, JsonOpts));
    }

    // ---- stat --------------------------------------------------------------

    private HandlerOutcome Stat(JsonElement args)
    {
        string path = JsonArgs.GetString(args, "path");
        if (string.IsNullOrEmpty(path))
        {
            return HandlerOutcome.Fail("INVALID_ARGS",
                "stat requires a non-empty 'path'", false);
        }
        var rooted = CheckDriveRooted(path);
        if (rooted != null) return rooted.Value;

        // The directory check comes first, so a path that is a directory is never probed as a
        // file.
        bool isDir = Directory.Exists(path);
        bool isFile = !isDir && File.Exists(path);
        if (!isDir && !isFile)
            return HandlerOutcome.Fail("PATH_NOT_FOUND", $"Path not found: {path}", false);

        FileSystemInfo fsi = isDir ? new DirectoryInfo(path) : new FileInfo(path);
        long size = isDir ? 0L : ((FileInfo)fsi).Length;

        // Owner stays null when it cannot be read, and JsonOpts then drops the field from the
        // result instead of sending null.
        string? owner = null;
        try
        {
            FileSystemSecurity sec = isDir
                ? new DirectoryInfo(path).GetAccessControl()
                : new FileInfo(path).GetAccessControl();
            var ownerRef = sec.GetOwner(typeof(NTAccount));
            owner = ownerRef?.Value;
        }
        catch
        {
            // Owner may be unreadable — omit.
        }

        // D17: PE selector — only for files with .exe/.dll extension.
        object? versionInfo = null;
        if (isFile)
        {
            // The extension match is case-insensitive, so "APP.EXE" also gets version info.
            string ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext == ".exe" || ext == ".dll")
            {
                try
                {
                    var vi = System.Diagnostics.FileVersionInfo.GetVersionInfo(path);
                    versionInfo = new
                    {
                        productName = vi.ProductName,
                        fileVersion = vi.FileVersion,
                        companyName = vi.CompanyName,
                    };
                }
                catch
                {
                    // PE inspection failure must not fail the whole stat op (D17).
                }
            }
        }

        var dto = new
        {
            name = fsi.Name,
            isDirectory = isDir,
            size,
            lastWriteUtc = fsi.LastWriteTimeUtc.ToString("o"),
            creationUtc = fsi.CreationTimeUtc.ToString("o"),
            attributes = FileOps.ToFlags(fsi.Attributes),
            owner,
            versionInfo,
        };
        return HandlerOutcome.OkWithResult(JsonSerializer.Serialize(dto, JsonOpts));
    }

    // ---- download ----------------------------------------------------------

    private HandlerOutcome Download(JsonElement args)
    {
        string path = JsonArgs.GetString(args, "path");
        if (string.IsNullOrEmpty(path))
        {
            return HandlerOutcome.Fail("INVALID_ARGS",
                "download requires a non-empty 'path'", false);
        }
        var rooted = CheckDriveRooted(path);
        if (rooted != null) return rooted.Value;

        var fi = new FileInfo(path);
        if (!fi.Exists)
            return HandlerOutcome.Fail("PATH_NOT_FOUND", $"File not found: {path}", false);

        long size = fi.Length;
        // 1,048,576 bytes is 1 MiB. Base64 grows content by about 4/3, so the largest inline reply
        // carries roughly 1.4 MB of text. Larger files return a tooLarge marker with OK status
        // rather than a failure.
        if (size > 1_048_576L)
            return HandlerOutcome.OkWithResult(JsonSerializer.Serialize(
                new { tooLarge = true, size }, JsonOpts));

        string b64 = Convert.ToBase64String(File.ReadAllBytes(path));
        return HandlerOutcome.OkWithResult(JsonSerializer.Serialize(
            new { contentBase64 = b64, size }, JsonOpts));
    }

    // ---- upload ------------------------------------------------------------

    private HandlerOutcome Upload(JsonElement args)
    {
        string dirPath = JsonArgs.GetString(args, "path");
        if (string.IsNullOrEmpty(dirPath))
            return HandlerOutcome.Fail("INVALID_ARGS",
                "upload requires a non-empty 'path'", false);
        var rooted = CheckDriveRooted(dirPath, "path");
        if (rooted != null) return rooted.Value;

        string fileName = JsonArgs.GetString(args, "fileName");
        if (string.IsNullOrEmpty(fileName))
            return HandlerOutcome.Fail("INVALID_ARGS",
                "upload requires a non-empty 'fileName'", false);
        // Rejecting separators keeps the write inside dirPath, because Path.Combine would
        // otherwise follow or replace the directory part.
        if (fileName.IndexOfAny(new[] { '/', '\\' }) >= 0)
            return HandlerOutcome.Fail("INVALID_ARGS",
                "'fileName' must not contain path separators", false);

        string content = JsonArgs.GetString(args, "contentBase64");
        if (string.IsNullOrEmpty(content))
            return HandlerOutcome.Fail("INVALID_ARGS",
                "inline upload only, ≤1 MiB in v1 — 'contentBase64' is required", false);

        byte[] data;
        try { data = Convert.FromBase64String(content); }
        catch (FormatException fe)
        {
            return HandlerOutcome.Fail("INVALID_ARGS",
                $"contentBase64 is not valid base64: {fe.Message}", false);
        }

        // The limit is checked on the decoded bytes, not on the base64 length, so the cap is
        // exactly 1 MiB of file content.
        if (data.Length > 1_048_576L)
            return HandlerOutcome.Fail("INVALID_ARGS",
                $"inline upload only, ≤1 MiB in v1 — received {data.Length} bytes", false);

        if (!Directory.Exists(dirPath))
            return HandlerOutcome.Fail("PATH_NOT_FOUND",
                $"Directory not found: {dirPath}", false);

        string dest = Path.Combine(dirPath, fileName);
        bool overwrite = JsonArgs.GetBool(args, "overwrite", false);
        // File.WriteAllBytes replaces an existing file, so this check is the only thing that stops
        // a write when overwrite is false.
        if (!overwrite && File.Exists(dest))
            return HandlerOutcome.Fail("DEST_EXISTS",
                $"File already exists; pass overwrite=true to replace: {dest}", false);

        File.WriteAllBytes(dest, data);
        return HandlerOutcome.OkWithResult("{\"ok\":true}");
    }

    // ---- mkdir -------------------------------------------------------------

    private HandlerOutcome Mkdir(JsonElement args)
    {
        string path = JsonArgs.GetString(args, "path");
        if (string.IsNullOrEmpty(path))
            return HandlerOutcome.Fail("INVALID_ARGS",
                "mkdir requires a non-empty 'path'", false);
        var rooted = CheckDriveRooted(path);
        if (rooted != null) return rooted.Value;

        // CreateDirectory also creates missing parents and succeeds when the directory already
        // exists, so mkdir is idempotent.
        Directory.CreateDirectory(path);
        return HandlerOutcome.OkWithResult("{\"ok\":true}");
    }

    // ---- rename ------------------------------------------------------------

    private HandlerOutcome Rename(JsonElement args)
    {
        string path = JsonArgs.GetString(args, "path");
        if (string.IsNullOrEmpty(path))
            return HandlerOutcome.Fail("INVALID_ARGS",
                "rename requires a non-empty 'path'", false);
        var rooted = CheckDriveRooted(path);
        if (rooted != null) return rooted.Value;

        string newName = JsonArgs.GetString(args, "newName");
        if (string.IsNullOrEmpty(newName))
            return HandlerOutcome.Fail("INVALID_ARGS",
                "rename requires a non-empty 'newName'", false);
        // The separator check keeps the rename inside the same parent directory. Relocating an
        // item goes through move.
        if (newName.IndexOfAny(new[] { '/', '\\' }) >= 0)
            return HandlerOutcome.Fail("INVALID_ARGS",
                "'newName' must not contain path separators", false);

        string? parent = Path.GetDirectoryName(path);
        // GetDirectoryName returns null for a drive root such as "C:\", so a root cannot be
        // renamed.
        if (parent == null)
            return HandlerOutcome.Fail("INVALID_ARGS",
                $"Cannot determine parent directory of '{path}'", false);

        string newPath = Path.Combine(parent, newName);
        if (Directory.Exists(path))
            Directory.Move(path, newPath);
        else
            File.Move(path, newPath);

        return HandlerOutcome.OkWithResult("{\"ok\":true}");
    }

    // ---- move --------------------------------------------------------------

    private HandlerOutcome Move(JsonElement args)
    {
        string src = JsonArgs.GetString(args, "src");
        if (string.IsNullOrEmpty(src))
            return HandlerOutcome.Fail("INVALID_ARGS",
                "move requires a non-empty 'src'", false);
        string dst = JsonArgs.GetString(args, "dst");
        if (string.IsNullOrEmpty(dst))
            return HandlerOutcome.Fail("INVALID_ARGS",
                "move requires a non-empty 'dst'", false);
        var srcRooted = CheckDriveRooted(src, "src");
        if (srcRooted != null) return srcRooted.Value;
        var dstRooted = CheckDriveRooted(dst, "dst");
        if (dstRooted != null) return dstRooted.Value;

        if (Directory.Exists(src))
        {
            // Directory.Move cannot cross volumes, so a mismatch of roots is rejected up front.
            // The comparison ignores case because "c:\" and "C:\" are the same drive.
            var srcRoot = Path.GetPathRoot(src);
            var dstRoot = Path.GetPathRoot(dst);
            if (!string.Equals(srcRoot, dstRoot, StringComparison.OrdinalIgnoreCase))
                return HandlerOutcome.Fail("INVALID_ARGS",
                    "Cross-volume directory move not supported; use copy then delete", false);
            // Moving or copying a directory into its own subtree would recurse without end, so it
            // is rejected before any change is made.
            if (FileOps.IsSameOrNested(src, dst))
                return HandlerOutcome.Fail("INVALID_ARGS",
                    "Cannot copy/move a directory into itself or a subdirectory of itself", false);
            Directory.Move(src, dst);
        }
        else
        {
            File.Move(src, dst);
        }
        return HandlerOutcome.OkWithResult("{\"ok\":true}");
    }

    // ---- copy --------------------------------------------------------------

    private HandlerOutcome Copy(JsonElement args)
    {
        string src = JsonArgs.GetString(args, "src");
        if (string.IsNullOrEmpty(src))
            return HandlerOutcome.Fail("INVALID_ARGS",
                "copy requires a non-empty 'src'", false);
        string dst = JsonArgs.GetString(args, "dst");
        if (string.IsNullOrEmpty(dst))
            return HandlerOutcome.Fail("INVALID_ARGS",
                "copy requires a non-empty 'dst'", false);
        var srcRooted = CheckDriveRooted(src, "src");
        if (srcRooted != null) return srcRooted.Value;
        var dstRooted = CheckDriveRooted(dst, "dst");
        if (dstRooted != null) return dstRooted.Value;

        if (Directory.Exists(src))
        {
            if (FileOps.IsSameOrNested(src, dst))
                return HandlerOutcome.Fail("INVALID_ARGS",
                    "Cannot copy/move a directory into itself or a subdirectory of itself", false);
            CopyDirectoryRecursive(src, dst);
        }
        else
        {
            // A file copy never overwrites. An existing destination surfaces as an IOException,
            // which is reported as FILE_ERROR.
            File.Copy(src, dst, overwrite: false);
        }
        return HandlerOutcome.OkWithResult("{\"ok\":true}");
    }

    // .NET has no Directory.Copy; copy files and subdirectories recursively.
    private static void CopyDirectoryRecursive(string src, string dst)
    {
        // The destination is created first, so an empty source directory still produces an empty
        // copy. Existing destination files make the copy throw partway through.
        Directory.CreateDirectory(dst);
        foreach (var file in Directory.GetFiles(src))
        {
            string dest = Path.Combine(dst, Path.GetFileName(file));
            File.Copy(file, dest, overwrite: false);
        }
        foreach (var dir in Directory.GetDirectories(src))
        {
            string destSub = Path.Combine(dst, Path.GetFileName(dir));
            CopyDirectoryRecursive(dir, destSub);
        }
    }

    // ---- delete ------------------------------------------------------------

    private HandlerOutcome Delete(JsonElement args)
    {
        string path = JsonArgs.GetString(args, "path");
        if (string.IsNullOrEmpty(path))
            return HandlerOutcome.Fail("INVALID_ARGS",
                "delete requires a non-empty 'path'", false);
        var rooted = CheckDriveRooted(path);
        if (rooted != null) return rooted.Value;

        bool recursive = JsonArgs.GetBool(args, "recursive", false);
        if (Directory.Exists(path))
        {
            // Checking for entries here gives a clear DIR_NOT_EMPTY result instead of relying on
            // the HRESULT that Directory.Delete would raise.
            if (!recursive && Directory.GetFileSystemEntries(path).Length > 0)
                return HandlerOutcome.Fail("DIR_NOT_EMPTY",
                    $"Directory is not empty; pass recursive=true to delete recursively: {path}", false);
            Directory.Delete(path, recursive);
        }
        else if (File.Exists(path))
        {
            File.Delete(path);
        }
        else
        {
            return HandlerOutcome.Fail("PATH_NOT_FOUND", $"Path not found: {path}", false);
        }

        return HandlerOutcome.OkWithResult("{\"ok\":true}");
    }

    /// <summary>
    /// Null-valued properties such as owner and versionInfo are omitted from the JSON instead of
    /// being written as null.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };
}
