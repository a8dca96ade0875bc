/*
 * Signals a platform feature that has no implementation, as a kind of NotImplementedException.
 */
namespace AlriVio.Agent.Platform;

/// <summary>Platformska funkcija jos nije implementirana.</summary>
public sealed class PlatformNotYetImplementedException : NotImplementedException
{
    /// <summary>
    /// Puts the feature name in quotes inside the exception message.
    /// </summary>
    public PlatformNotYetImplementedException(string feature)
        : base($"Platform feature '{feature}' is not implemented yet.")
    {
    }
}
