namespace AlriVio.Agent.Common.Guards;

/// <summary>
/// Classifies who touched a canary decoy. Pure logic — no I/O — so it is
/// headless-testable.
/// </summary>
public static class CanaryDiscriminator
{
    private static readonly HashSet<string> TrustedShells = new(StringComparer.OrdinalIgnoreCase)
    {
        "explorer.exe", "notepad.exe", "winword.exe",
        "excel.exe"
    };

    /// <param name="trustedRoots">
    /// Acceptable install roots for a shell admission.
    /// Defaults to <see cref="DefaultTrustedRoots"/> = %WINDIR%, %ProgramFiles%, %ProgramFiles(x86)%.
    /// A binary named like a shell (e.g. notepad.exe) outside these roots is classified as Threat.
    /// </param>
    public static CanaryVerdict Classify(
        string? processName,
        string? processPath,
        bool? isSigned,
        bool isInteractive,
        IReadOnlyList<string>? trustedRoots = null)
    {
        if (processName is null) return CanaryVerdict.Unknown;

        // A shell name counts as User only when it is signed, interactive and installed under a
        // trusted root; every other named process is a Threat.
        if (isSigned == true && isInteractive && TrustedShells.Contains(processName))
        {
            return IsUnderTrustedRoot(processPath, trustedRoots ?? DefaultTrustedRoots())
                ? CanaryVerdict.User
                : CanaryVerdict.Threat; // shell name at the wrong path = masquerade
        }

        return CanaryVerdict.Threat;
    }

    internal static bool IsUnderTrustedRoot(string? path, IReadOnlyList<string> roots)
    {
        // Unknown path => cannot corroborate a shell's location => default-deny to Threat.
        if (string.IsNullOrEmpty(path)) return false;
        string fullPath;
        try { fullPath = Path.GetFullPath(path); }
        catch (Exception) { return false; }
        foreach (var root in roots)
        {
            if (!string.IsNullOrEmpty(root) &&
                fullPath.StartsWith(WithTrailingSeparator(root), StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    private static string WithTrailingSeparator(string root)
    {
        string full;
        try { full = Path.GetFullPath(root); }
        catch (Exception) { full = root; }
        return Path.EndsInDirectorySeparator(full) ? full : full + Path.DirectorySeparatorChar;
    }

    /// <summary>
    /// Empty folder paths are dropped because an empty root would pass every path through the
    /// StartsWith check.
    /// </summary>
    private static IReadOnlyList<string> DefaultTrustedRoots() => new[]
    {
        Environment.GetFolderPath(Environment.SpecialFolder.Windows),
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
    }.Where(s => !string.IsNullOrEmpty(s)).ToList();
}
