namespace AlriVio.Agent.Common.Platform;

/// <summary>
/// Read-only AD/Entra domain-membership lookup.
/// </summary>
public interface IDomainMembershipQuery
{
    /// <summary>True when the local machine is joined to an AD or Entra domain.</summary>
    bool IsDomainJoined { get; }

    /// <summary>
    /// FQDN dns-domain when joined (e.g. <c>corp.example</c>), empty otherwise.
    /// </summary>
    string? DnsDomain { get; }
}
