namespace AlriVio.Agent.Common;

/// <summary>
/// Strict canonicalization of the on-disk control plane URL. The base is rooted at
/// a fixed <c>/api/v2</c> suffix, so a base without it is normalized to <c>…/api/v2</c>.
/// </summary>
internal static class ControlPlaneUrl
{
    private const string ApiSuffix = "/api/v2";

    /// <summary>
    /// True only for a value that is unambiguously an http(s) base URL:
    /// non-empty, absolute, with an explicit <c>scheme://</c>. This rejects
    /// scheme-less host text before it is normalized.
    /// </summary>
    internal static bool IsValid(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        var trimmed = value.Trim();
        // A host with no scheme, such as "example.com/api", can be read by Uri.TryCreate as a
        // relative or odd-scheme URI, so the "://" check rejects it first.
        if (!trimmed.Contains("://")) return false;
        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri)) return false;
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return false;
        return !string.IsNullOrEmpty(uri.Host);
    }

    /// <summary>
    /// Strip trailing <c>/</c> and ensure the base ends with <c>/api/v2</c>.
    /// </summary>
    internal static string Normalize(string value)
    {
        var normalized = value.Trim().TrimEnd('/');
        // Ordinal and case-sensitive, so "/API/V2" does not match and the suffix is appended.
        if (!normalized.EndsWith(ApiSuffix, StringComparison.Ordinal))
            normalized += ApiSuffix;
        return normalized;
    }

    /// <summary>
    /// Validate-then-normalize: returns true (and the normalized URL) only for a
    /// well-formed http(s) URL; false for anything else, including empty and
    /// scheme-less values.
    /// </summary>
    internal static bool TryNormalize(string? value, out string? normalized)
    {
        normalized = null;
        if (!IsValid(value)) return false;
        // value is known to be non-null here because IsValid already returned true.
        normalized = Normalize(value!);
        return true;
    }
}
