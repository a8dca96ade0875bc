namespace AlriVio.Agent.Common.Managers;

/// <summary>
/// Outcome of a single enroll attempt.
/// </summary>
public enum EnrollAttemptOutcome
{
    /// <summary>Success path; schedule code deletion.</summary>
    Consumed,

    /// <summary>5xx + network/timeout error codes; leave code on disk for an in-session retry.</summary>
    TransientFailure,

    /// <summary>agent_uuid_already_enrolled; consume the code + surface AGENT_UUID_BOUND.</summary>
    AlreadyEnrolled,

    /// <summary>Partner-actionable rejection; consume the code + surface RUNTIME_FAILED.</summary>
    InvalidRequest,
}
