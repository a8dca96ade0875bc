/*
 * Severity badge levels for patches, with Unknown as the zero default.
 */
namespace AlriVio.Agent.Platform;

/// <summary>CVSS-style severity badge.</summary>
public enum PatchSeverity
{
    Unknown = 0,
    Low = 1,
    Moderate = 2,
    Important = 3,
    Critical = 4,
    Security = 5,
}
