/*
 * Decides once, in the constructor, whether the machine is joined to a domain by calling
 * NetGetJoinInformation, and if so records the DNS domain from IPGlobalProperties; any failure
 * leaves it reported as not joined.
 */
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace AlriVio.Agent.Common.Platform;

public sealed class LsaDomainMembershipQuery : IDomainMembershipQuery
{
    [DllImport("Netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetGetJoinInformation(string? server, out nint name, out int bufferType);

    [DllImport("Netapi32.dll")]
    private static extern int NetApiBufferFree(nint Buffer);

    public bool IsDomainJoined { get; }
    public string? DnsDomain { get; }

    public LsaDomainMembershipQuery()
    {
        var buffer = nint.Zero;
        try
        {
            // All three must hold: status 0, the domain-name join type, and a returned buffer.
            if (NetGetJoinInformation(null, out buffer, out var bufferType) == 0
                && bufferType == 3 /* NetSetupDomainName */
                && buffer != nint.Zero)
            {
                IsDomainJoined = true;
                DnsDomain = IPGlobalProperties.GetIPGlobalProperties().DomainName;
            }
        }
        catch
        {
            // ignore; treat as not joined
        }
        finally
        {
            // The buffer is freed whenever one was returned, joined or not.
            if (buffer != nint.Zero)
            {
                NetApiBufferFree(buffer);
            }
        }
    }
}
