/*
 * Holds an enforcement flag and whitelist IP strings, empty by default.
 */
using System.Collections.Generic;

namespace AlriVio.Agent.Common.NetworkExfil;

public sealed class NetworkExfilConfig
{
    public bool Enforce { get; set; }
    public List<string> WhitelistIps { get; set; } = new();
}
