using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;

namespace AlriVio.Agent.Updater.Service;

/// <summary>
/// Swaps a directory junction between two target directories.
///
/// Approach: use mklink /J via cmd.exe. Replacing a junction is a
/// delete-then-create, so for a brief moment the junction doesn't exist.
/// Directory.Move is not used on a junction because it treats the junction
/// as a directory.
/// </summary>
[SupportedOSPlatform("windows")]
public static class AtomicSwapper
{
    /// <summary>
    /// Create a brand-new junction at junctionPath pointing to targetPath.
    /// Fails if junctionPath already exists — use ReplaceJunction instead.
    /// </summary>
    public static void CreateJunction(string junctionPath, string targetPath)
    {
        if (string.IsNullOrWhiteSpace(junctionPath)) throw new ArgumentException("junctionPath required", nameof(junctionPath));
        if (string.IsNullOrWhiteSpace(targetPath))   throw new ArgumentException("targetPath required", nameof(targetPath));
        if (!Directory.Exists(targetPath))           throw new DirectoryNotFoundException("Junction target does not exist: " + targetPath);
        // A junction must not already exist here; ReplaceJunction removes the old one before
        // calling in.
        if (Directory.Exists(junctionPath) || File.Exists(junctionPath))
            throw new IOException("Junction path already exists: " + junctionPath);
        // Quotes and percent signs would be interpreted by cmd.exe
        if (junctionPath.IndexOfAny(new[] { '"', '%' }) >= 0) throw new ArgumentException("junctionPath contains characters not allowed on the command line", nameof(junctionPath));
        // Both paths are embedded inside double quotes on a cmd.exe command line, so a quote or
        // percent sign would change how the command is parsed.
        if (targetPath.IndexOfAny(new[] { '"', '%' }) >= 0)   throw new ArgumentException("targetPath contains characters not allowed on the command line", nameof(targetPath));

        // /J = junction; quotes need raw passthrough so we use cmd.exe /c
        var psi = new ProcessStartInfo("cmd.exe", $"/c mklink /J \"{junctionPath}\" \"{targetPath}\"")
        {
            UseShellExecute = false,
            CreateNoWindow  = true,
            RedirectStandardOutput = true,
            RedirectStandardError  = true,
        };
        // Process.Start may return null, so the null case becomes an exception rather than a later
        // null dereference.
        using (var p = Process.Start(psi) ?? throw new InvalidOperationException("Failed to start cmd.exe for mklink"))
        {
            if (!p.WaitForExit(5000))
            {
                try { p.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
                throw new IOException("mklink did not finish in time for junction: " + junctionPath);
            }
            // ExitCode is read right after a bounded wait; the redirected error and output are
            // read only on failure, to build the message.
            if (p.ExitCode != 0)
            {
                var err  = p.StandardError.ReadToEnd();
                var outp = p.StandardOutput.ReadToEnd();
                throw new IOException($"mklink failed (exit {p.ExitCode}): {err.Trim()} / {outp.Trim()}");
            }
        }
    }

    /// <summary>
    /// Remove an existing junction (safe — target directory is NOT deleted,
    /// only the reparse-point pointer is removed). Then CreateJunction the
    /// newTargetPath at the same path.
    /// </summary>
    public static void ReplaceJunction(string junctionPath, string newTargetPath)
    {
        if (!Directory.Exists(newTargetPath)) throw new DirectoryNotFoundException("New target does not exist: " + newTargetPath);
        // If nothing exists at the junction path, this step is skipped and the junction is simply
        // created.
        if (Directory.Exists(junctionPath))
        {
            // Directory.Delete on a junction does NOT recursively delete the
            // target (unlike on a regular directory). It just removes the
            // junction itself. False = don't recurse.
            Directory.Delete(junctionPath, recursive: false);
        }
        // Between the delete above and this create, no junction exists at the path; a reader of
        // the install folder in that gap finds nothing there.
        CreateJunction(junctionPath, newTargetPath);
    }

    /// <summary>
    /// Returns the resolved target of an existing junction, or null if
    /// junctionPath doesn't exist or isn't a junction.
    /// </summary>
    public static string? GetJunctionTarget(string junctionPath)
    {
        if (!Directory.Exists(junctionPath)) return null;
        var info = new DirectoryInfo(junctionPath);
        // A plain directory without a reparse point yields null, so a real folder at the path is
        // never reported as a link.
        if (!info.Attributes.HasFlag(FileAttributes.ReparsePoint)) return null;
        return info.LinkTarget;
    }

    public static bool IsJunction(string path)
    {
        // A path that does not exist, or is a file, counts as not a junction.
        if (!Directory.Exists(path)) return false;
        var info = new DirectoryInfo(path);
        return info.Attributes.HasFlag(FileAttributes.ReparsePoint);
    }
}
