namespace AlriVio.Agent.Common.Uninstall;

/// <summary>The typed confirmation that unlocks the tray's uninstall button.</summary>
public static class UninstallConfirm
{
    /// <summary>True when the text, trimmed, is exactly UNINSTALL.</summary>
    public static bool Matches(string? text) => string.Equals(text?.Trim(), "UNINSTALL", StringComparison.Ordinal);
}
