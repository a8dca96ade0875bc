using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace AlriVio.Agent.Common.Security;

/// <summary>
/// Enforces SPKI SHA-256 certificate pinning within custom <see cref="HttpClientHandler"/> /
/// <c>SslStream</c> RemoteCertificateValidationCallback callbacks.
/// </summary>
/// <remarks>
/// <para>
/// Goal: prevent MITM via rogue CA for the configured service hosts.
/// When a custom validation callback runs, the default OS chain validation is
/// preserved: it MUST return <c>true</c> on a clean chain first or the callback short-circuits
/// to <c>false</c>. Only after a clean chain do we check the leaf and each chain element's
/// Subject Public Key Info digest against the configured pin set.
/// </para>
/// <para>
/// Pinning on the full chain (not just the leaf) is a deliberate choice - server
/// certificates rotate annually but intermediate CAs typically last years. Pinning the
/// intermediate (or root) is enough to defend against rogue CA signatures while
/// tolerating cert renewal on a single server.
/// </para>
/// <para>
/// Emergency bypass: when env var <c>ALRIVIO_TLS_DISABLE_PINNING=1</c> is set at <c>Machine</c>
/// scope, pinning short-circuits to <c>true</c> (default OS chain validation still runs).
/// The bypass is logged at WARN with a per-host throttle (at most one entry per host per hour),
/// and the empty-pin-set no-op notice is likewise emitted at most once per process.
/// </para>
/// </remarks>
public static class CertificatePinner
{
    /// <summary>
    /// SPKI SHA-256 pins matched against every element of the presented chain.
    /// </summary>
    /// <remarks>
    /// Lowercase hex without separators.
    /// </remarks>
    internal static IReadOnlyList<string> PinnedSpkiSha256Hashes { get; set; } = new[]
    {
        "0b9fa5a59eed715c26c1020c711b4f6ec42d58b0015e14337a39dad301c5afc3",
        "762195c225586ee6c0237456e2107dc54f1efc21f61a792ebd515913cce68332",
        "885bf0572252c6741dc9a52f5044487fef2a93b811cdedfad7624cc283b7cdd5",
    };

    /// <summary>
    /// Hosts the pin set applies to. Exact-match for the apex host plus dot-prefix subdomains.
    /// </summary>
    internal static IReadOnlyCollection<string> PinnedHosts { get; set; }
        = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "app.alrivio.example",
            "alrivio.example",
        };

    /// <summary>
    /// Read only from Machine scope, so process or user variables cannot turn on the bypass.
    /// </summary>
    private const string BypassEnvVar = "ALRIVIO_TLS_DISABLE_PINNING";
    /// <summary>
    /// Guarded by _warnLock because callbacks may run at the same time on several TLS handshakes.
    /// </summary>
    private static readonly Dictionary<string, DateTimeOffset> _lastWarnAt =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly object _warnLock = new();
    /// <summary>
    /// Used as a 0/1 flag through Interlocked, so the empty-pin notice is logged once per process.
    /// </summary>
    private static int _emptyPinNoticeLogged;

    /// <summary>
    /// Evaluates a TLS chain. Returns <c>true</c> when OS validation passes and either the host
    /// is not in the pinned set (pinning is per-host opt-in) OR no pin set is configured (empty
    /// pin set = no-op, allowing operators to roll out gradually) OR the bypass env var is set.
    /// </summary>
    public static bool ValidateChain(
        X509Certificate2 leaf,
        X509Chain? chain,
        SslPolicyErrors errors,
        string remoteHost)
    {
        // OS chain errors reject the connection before the bypass is checked, so the bypass never
        // overrides chain validation.
        if (errors != SslPolicyErrors.None)
        {
            Logger.Instance.Error($"[TLS] Chain validation failed for host={remoteHost}: {errors}");
            return false;
        }

        if (IsBypassEnabled())
        {
            LogBypassWarnThrottled(remoteHost);
            return true;
        }

        var pins = PinnedSpkiSha256Hashes;
        if (pins.Count == 0)
        {
            // Exchange returns the old value, so only the first caller to swap 0 for 1 writes the
            // log entry.
            if (Interlocked.Exchange(ref _emptyPinNoticeLogged, 1) == 0)
            {
                Logger.Instance.Agent($"[TLS] TLS pinning not configured (host={remoteHost})");
            }
            return true;
        }

        // Hosts outside PinnedHosts pass on OS validation alone.
        if (!IsPinnedHost(remoteHost)) return true;

        // A pinned host with no chain to inspect is rejected rather than allowed.
        if (chain is null || chain.ChainElements.Count == 0)
        {
            Logger.Instance.Error($"[TLS] Chain unavailable for host={remoteHost}; cannot evaluate pin set");
            return false;
        }

        var observed = new List<string>(chain.ChainElements.Count);
        // Any single element that matches a pin accepts the connection, whether it is the leaf, an
        // intermediate or the root.
        foreach (var element in chain.ChainElements)
        {
            var hash = ComputeSpkiSha256Hex(element.Certificate);
            observed.Add(hash);
            for (var i = 0; i < pins.Count; i++)
            {
                // The comparison ignores case, so uppercase pins also match the lowercase computed
                // hash.
                if (string.Equals(pins[i], hash, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }

        Logger.Instance.Error(
            $"[TLS] Pin mismatch for host={remoteHost}; observed chain SPKI hashes=[{string.Join(",", observed)}]");
        return false;
    }

    internal static bool IsPinnedHost(string host)
    {
        if (string.IsNullOrEmpty(host)) return false;
        foreach (var pinned in PinnedHosts)
        {
            if (string.Equals(host, pinned, StringComparison.OrdinalIgnoreCase)) return true;
            // The leading dot prevents suffix look-alikes: "evilalrivio.example" does not match
            // "alrivio.example", but "a.alrivio.example" does.
            if (host.EndsWith("." + pinned, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    internal static string ComputeSpkiSha256Hex(X509Certificate2 cert)
    {
        // The hash covers the whole DER-encoded SubjectPublicKeyInfo, so a renewed certificate
        // that keeps its key keeps the same pin.
        var spki = cert.PublicKey.ExportSubjectPublicKeyInfo();
        var hash = SHA256.HashData(spki);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private static bool IsBypassEnabled()
    {
        var raw = Environment.GetEnvironmentVariable(BypassEnvVar, EnvironmentVariableTarget.Machine);
        // The bypass is enabled by "1" or by "true" in any case; any other value, or an unset
        // variable, leaves pinning on.
        return string.Equals(raw, "1", StringComparison.Ordinal)
            || string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase);
    }

    private static void LogBypassWarnThrottled(string remoteHost)
    {
        var now = DateTimeOffset.UtcNow;
        bool shouldLog;
        lock (_warnLock)
        {
            // The throttle is kept per host; a host's first occurrence, or a gap of an hour or
            // more, logs again and resets the timestamp.
            if (_lastWarnAt.TryGetValue(remoteHost, out var last) && now - last < TimeSpan.FromHours(1))
            {
                shouldLog = false;
            }
            else
            {
                _lastWarnAt[remoteHost] = now;
                shouldLog = true;
            }
        }

        // Logging happens outside the lock so that a slow logger does not block other handshakes.
        if (shouldLog)
        {
            Logger.Instance.Warning(
                $"[TLS] Pinning bypass active via {BypassEnvVar}=1 (host={remoteHost}); OS chain validation still applies");
        }
    }

    internal static void ResetBypassThrottleForTests()
    {
        lock (_warnLock) { _lastWarnAt.Clear(); }
        Interlocked.Exchange(ref _emptyPinNoticeLogged, 0);
    }
}
