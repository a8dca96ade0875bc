using System.Text.Json.Serialization;

namespace AlriVio.Agent.Core.Models;

/// <summary>Body of POST remote/enrollments/consume-code.</summary>
public sealed class EnrollmentRequest
{
    /// <summary>
    /// DeviceProfile defaults to a new instance, so the body always carries a deviceProfile object.
    /// </summary>
    [JsonPropertyName("code")]          public string Code { get; set; } = "";
    [JsonPropertyName("deviceProfile")] public DeviceProfile DeviceProfile { get; set; } = new();
    [JsonPropertyName("agentVersion")]  public string AgentVersion { get; set; } = "";
}

/// <summary>
/// Answer to an enrollment code. Credentials are filled when the agent is enrolled at once;
/// EnrollmentId when the enrollment waits for review.
/// </summary>
public sealed class EnrollmentResponse
{
    /// <summary>
    /// Status decides which of the nullable fields below are filled. The rest stay null.
    /// </summary>
    [JsonPropertyName("status")]                       public string Status { get; set; } = "";
    [JsonPropertyName("enrollmentId")]                 public string? EnrollmentId { get; set; }
    [JsonPropertyName("agentId")]                      public string? AgentId { get; set; }
    [JsonPropertyName("credentialId")]                 public string? CredentialId { get; set; }
    [JsonPropertyName("accessToken")]                  public string? AccessToken { get; set; }
    [JsonPropertyName("accessTokenExpiresAt")]         public string? AccessTokenExpiresAt { get; set; }
    /// <summary>
    /// The bootstrap token has its own expiry, separate from the access token's.
    /// </summary>
    [JsonPropertyName("agentBootstrapToken")]          public string? AgentBootstrapToken { get; set; }
    [JsonPropertyName("agentBootstrapTokenExpiresAt")] public string? AgentBootstrapTokenExpiresAt { get; set; }
    [JsonPropertyName("message")]                      public string? Message { get; set; }
    /// <summary>
    /// The NATS fields come as a set with their own expiry, like the natsXxx fields of
    /// AgentIdentity.
    /// </summary>
    [JsonPropertyName("natsUrl")]                      public string? NatsUrl { get; set; }
    [JsonPropertyName("natsJwt")]                      public string? NatsJwt { get; set; }
    [JsonPropertyName("natsSeed")]                     public string? NatsSeed { get; set; }
    [JsonPropertyName("natsExpiresAt")]                public string? NatsExpiresAt { get; set; }
}

/// <summary>Answer to GET remote/enrollments/code/{id}/status; credentials once approved.</summary>
public sealed class EnrollmentStatusResponse
{
    /// <summary>
    /// The JSON names match EnrollmentResponse. The credential fields stay null until the status
    /// reports approval.
    /// </summary>
    [JsonPropertyName("status")]                       public string Status { get; set; } = "";
    [JsonPropertyName("agentId")]                      public string? AgentId { get; set; }
    [JsonPropertyName("credentialId")]                 public string? CredentialId { get; set; }
    [JsonPropertyName("accessToken")]                  public string? AccessToken { get; set; }
    [JsonPropertyName("accessTokenExpiresAt")]         public string? AccessTokenExpiresAt { get; set; }
    [JsonPropertyName("agentBootstrapToken")]          public string? AgentBootstrapToken { get; set; }
    [JsonPropertyName("agentBootstrapTokenExpiresAt")] public string? AgentBootstrapTokenExpiresAt { get; set; }
    [JsonPropertyName("natsUrl")]                      public string? NatsUrl { get; set; }
    [JsonPropertyName("natsJwt")]                      public string? NatsJwt { get; set; }
    [JsonPropertyName("natsSeed")]                     public string? NatsSeed { get; set; }
    [JsonPropertyName("natsExpiresAt")]                public string? NatsExpiresAt { get; set; }
}
