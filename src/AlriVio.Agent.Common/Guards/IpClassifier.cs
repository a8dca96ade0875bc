/*
 * Static IP checks: IsAlwaysTrusted recognises loopback, IPv4 link-local, multicast and limited
 * broadcast, and IPv6 link-local and multicast. CidrContains compares whole prefix bytes and then
 * masks the remaining bits, and MatchesAny returns true on the first range that matches.
 */
using System.Net;

namespace AlriVio.Agent.Common.Guards;

/// <summary>
/// IP classification helpers.
/// </summary>
public static class IpClassifier
{
    /// <summary>
    /// IPs that must never be blocked: loopback, link-local, multicast and
    /// broadcast, for IPv4 and IPv6.
    /// </summary>
    public static bool IsAlwaysTrusted(IPAddress ip)
    {
        if (IPAddress.IsLoopback(ip)) return true;                  // 127/8, ::1
        if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
        {
            // IPv4 addresses always give four bytes here.
            var b = ip.GetAddressBytes();
            if (b[0] == 169 && b[1] == 254) return true;            // 169.254/16 link-local
            if (b[0] >= 224 && b[0] <= 239) return true;            // 224/4 multicast
            if (b[0] == 255 && b[1] == 255 && b[2] == 255 && b[3] == 255) return true; // 255.255.255.255
            return false;
        }
        return ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6
               && (ip.IsIPv6LinkLocal || ip.IsIPv6Multicast);        // ::1 covered by loopback above
    }

    /// <summary>True when <paramref name="ip"/> falls inside the CIDR range. Any
    /// parse failure means "not contained".</summary>
    public static bool CidrContains(string cidr, IPAddress ip)
    {
        try
        {
            var slash = cidr.IndexOf('/');
            // Without a slash the prefix becomes the full length (32 or 128), so only that exact
            // address matches.
            if (!IPAddress.TryParse(slash < 0 ? cidr : cidr[..slash], out var netIp)) return false;
            // An IPv4 range never matches an IPv6 address, including IPv4-mapped forms.
            if (netIp.AddressFamily != ip.AddressFamily) return false;

            var netBytes = netIp.GetAddressBytes();
            var bytes = ip.GetAddressBytes();
            var prefix = slash < 0 ? netBytes.Length * 8 : int.Parse(cidr[(slash + 1)..]);
            if (prefix < 0 || prefix > netBytes.Length * 8) return false;

            var fullBytes = prefix / 8;
            var remBits = prefix % 8;
            for (var i = 0; i < fullBytes; i++)
                if (netBytes[i] != bytes[i]) return false;
            if (remBits == 0) return true;

            var mask = (byte)(0xFF << (8 - remBits));
            return (netBytes[fullBytes] & mask) == (bytes[fullBytes] & mask);
        }
        catch
        {
            // A malformed prefix number, for example, ends up here as not contained.
            return false;
        }
    }

    /// <summary>
    /// Returns false for an empty list.
    /// </summary>
    public static bool MatchesAny(IEnumerable<string> cidrs, IPAddress ip)
    {
        foreach (var cidr in cidrs)
        {
            if (CidrContains(cidr, ip)) return true;
        }
        return false;
    }
}
