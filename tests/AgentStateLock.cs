using System.Runtime.CompilerServices;

namespace AlriVio.Agent.Tests;

/// <summary>
/// `dotnet test AlriVio.Agent.sln` runs the test assemblies side by side. Those that use the agent's
/// own files under CommonApplicationData/AlriVio (identity, backup state and config, log, updates) or
/// its pipes in the temp folder (AlriVioAgent, the updater's health pipe) compile this file and hold
/// the lock for their whole run, one at a time (Common, Service, BackupEngine).
/// </summary>
internal static class AgentStateLock
{
    private static FileStream? _held;

    [ModuleInitializer]
    internal static void Take()
    {
        var path = Path.Combine(Path.GetTempPath(), "alrivio-agent-state-tests.lock");
        while (true)
        {
            try { _held = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); return; }
            catch (IOException) { Thread.Sleep(200); }
        }
    }
}
