using System.Diagnostics;

namespace AlriVio.Agent.Common.Managers;

/// <summary>Locates and launches the recovery-media PowerShell scripts shipped with the agent.</summary>
public static class RecoveryMediaScripts
{
    /// <summary>The scripts folder under the agent's install root.</summary>
    public static string ScriptDir(string agentRoot) => Path.Combine(agentRoot, "scripts", "recovery-media");

    /// <summary>Sets <c>-NoProfile -ExecutionPolicy Bypass -File script -Name value ...</c>, one
    /// argument per element so values with spaces or quotes reach the script intact.</summary>
    public static void ConfigurePsInvocation(ProcessStartInfo psi, string scriptPath, Dictionary<string, string> args)
    {
        psi.ArgumentList.Clear();
        foreach (var a in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-File", scriptPath })
            psi.ArgumentList.Add(a);
        foreach (var (name, value) in args)
        {
            psi.ArgumentList.Add("-" + name);
            psi.ArgumentList.Add(value ?? "");
        }
    }
}
