using System.Security.AccessControl;
using System.Security.Principal;

namespace AlriVio.Agent.Common;

/// <summary>Windows ACL and token helpers shared by the service, the tray and the guard.</summary>
public static class SecurityHelper
{
    private static readonly Logger Log = Logger.Instance;

    /// <summary>
    /// Replaces the directory's ACL with SYSTEM and Administrators full control (inherited by
    /// everything below it); inherited rules are dropped, so other users lose access. A failure is
    /// logged and the directory keeps its old ACL.
    /// </summary>
    public static void LockDirectoryToSystemAndAdmins(string path)
    {
        try
        {
            var security = new DirectorySecurity();
            security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
            {
                security.AddAccessRule(new FileSystemAccessRule(
                    new SecurityIdentifier(sid, null),
                    FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow));
            }
            new DirectoryInfo(path).SetAccessControl(security);
        }
        catch (Exception ex)
        {
            Log.Error($"SecurityHelper: cannot lock {path} to SYSTEM/Administrators: {ex.Message}");
        }
    }

    /// <summary>
    /// The local name of BUILTIN\Administrators (translated on a non-English Windows), found by its
    /// well-known SID. Throws where the SID cannot be translated, e.g. off Windows.
    /// </summary>
    public static string AdministratorsGroupName() =>
        new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null).Translate(typeof(NTAccount)).Value.Split('\\')[^1];

    /// <summary>True when the process token is in BUILTIN\Administrators; false when it is not or cannot be read.</summary>
    public static bool IsRunningAsAdmin()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch (Exception) { return false; }
    }
}
