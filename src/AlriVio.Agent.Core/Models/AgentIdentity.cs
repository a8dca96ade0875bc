/*
 * Holds the agent's identity, access token and NATS connection details as one JSON record, each
 * property bound to a camelCase key. Every field is a string defaulting to empty, so an unset
 * value serializes as "" rather than null.
 */
using System.Text.Json.Serialization;

namespace AlriVio.Agent.Core.Models
{
    /// <summary>
    /// Persistent identity &amp; session state.
    /// </summary>
    public sealed class AgentIdentity
    {
        [JsonPropertyName("agentId")]            public string AgentId { get; set; } = "";
        [JsonPropertyName("credentialId")]       public string CredentialId { get; set; } = "";
        [JsonPropertyName("accessToken")]        public string AccessToken { get; set; } = "";
        /// <summary>
        /// Expiry instants stay raw strings; nothing here parses or compares them, so readers must
        /// handle the format.
        /// </summary>
        [JsonPropertyName("accessTokenExpiresAt")] public string AccessTokenExpiresAt { get; set; } = "";
        [JsonPropertyName("controlPlaneUrl")]    public string ControlPlaneUrl { get; set; } = "";
        [JsonPropertyName("enrolledAt")]         public string EnrolledAt { get; set; } = "";

        // NATS Mailbox slot.
        [JsonPropertyName("natsUrl")]            public string NatsUrl { get; set; } = "";
        [JsonPropertyName("natsJwt")]            public string NatsJwt { get; set; } = "";
        [JsonPropertyName("natsSeed")]           public string NatsSeed { get; set; } = "";
        [JsonPropertyName("natsExpiresAt")]      public string NatsExpiresAt { get; set; } = "";
    }
}
