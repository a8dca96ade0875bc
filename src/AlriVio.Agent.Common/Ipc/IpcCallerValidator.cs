using System.IO.Pipes;
using System.Security.Principal;

namespace AlriVio.Agent.Common.Ipc;

/// <summary>
/// Decides whether a connected pipe peer may talk to the service: LocalSystem, a member of
/// BUILTIN\Administrators, or an interactive logon (the tray) — the same set the pipe's DACL admits.
/// </summary>
public static class IpcCallerValidator
{
    public static bool TryAuthorize(NamedPipeServerStream stream, out string sidDescription)
    {
        // Off Windows the pipe is a Unix socket with no DACL and there are no SIDs; the peer is named
        // for the log and admitted, as the socket itself admits it.
        if (!OperatingSystem.IsWindows())
        {
            try { sidDescription = $"user {stream.GetImpersonationUserName()}"; }
            catch (Exception) { sidDescription = "unknown user"; }
            return true;
        }

        try
        {
            WindowsIdentity? identity = null;
            stream.RunAsClient(() => identity = WindowsIdentity.GetCurrent(TokenAccessLevels.Query));
            using (identity)
            {
                sidDescription = identity?.User?.Value ?? "no SID";
                if (identity is null) return false;
                return identity.IsSystem
                    || new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator)
                    || identity.Groups?.Contains(new SecurityIdentifier(WellKnownSidType.InteractiveSid, null)) == true;
            }
        }
        catch (Exception ex)
        {
            sidDescription = $"identity unreadable: {ex.Message}";
            return false;
        }
    }
}
