using System.Net;

namespace AlriVio.Agent.Common.Managers;

/// <summary>
/// Raised by <see cref="TokenManager.RefreshAccessTokenAsync"/> when the heartbeat
/// server rejects a refresh request. Carries the HTTP status code so the caller can
/// distinguish a genuine credential revocation (401/403, against the long-lived
/// <c>t_st</c> or <c>agent_token</c>) from a transient failure (network timeout,
/// 5xx, DNS, etc.) and only invalidate the cached token in the former case.
/// </summary>
public sealed class AccessTokenRefreshException : Exception
{
    /// <summary>HTTP status code from the rejected refresh response.</summary>
    public HttpStatusCode? StatusCode { get; }

    /// <summary>
    /// statusCode is null when no HTTP response arrived, such as on a timeout or DNS failure, which
    /// the caller treats as transient.
    /// </summary>
    public AccessTokenRefreshException(string message, HttpStatusCode? statusCode = null)
        : base(message)
    {
        StatusCode = statusCode;
    }
}
