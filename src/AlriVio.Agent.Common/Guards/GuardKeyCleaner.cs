using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;

namespace AlriVio.Agent.Common.Guards;

/// <summary>
/// Force-removes the <c>HKLM\SOFTWARE\AlriVio\Guard</c> key, escalating to a
/// take-ownership path when a plain delete fails.
///
/// Requirements: the caller can enable <c>SeTakeOwnershipPrivilege</c> and
/// <c>SeRestorePrivilege</c> (via <see cref="TokenPrivileges.EnableForCurrentProcess"/>),
/// i.e. runs elevated.
/// </summary>
public static class GuardKeyCleaner
{
    private static readonly Logger Log = Logger.Instance;

    /// <summary>Remove HKLM\SOFTWARE\AlriVio\Guard. Fast path first, then
    /// take-ownership escalation if the fast path fails. Returns true if the key
    /// is absent at the end.</summary>
    public static bool ForceRemove()
    {
        return ForceRemove("SOFTWARE\\AlriVio\\Guard");
    }

    internal static bool ForceRemove(string keyPath)
    {
        // Fast path
        try
        {
            // A missing key is not an error here, and the KeyExists check below decides the
            // outcome.
            Registry.LocalMachine.DeleteSubKeyTree(keyPath, throwOnMissingSubKey: false);
        }
        catch (UnauthorizedAccessException) { /* fall through to take-ownership */ }
        catch (System.Security.SecurityException) { /* fall through */ }
        catch (Exception ex)
        {
            Log.Error($"GuardKeyCleaner: fast-path delete of HKLM\\{keyPath} failed unexpectedly: {ex.Message}");
            // Still fall through — take-ownership may succeed where a plain delete did not.
        }

        if (!KeyExists(keyPath))
        {
            Log.Agent($"GuardKeyCleaner: removed HKLM\\{keyPath} (fast path)");
            return true;
        }

        Log.Agent($"GuardKeyCleaner: HKLM\\{keyPath} still present after fast path — escalating via take-ownership");

        try
        {
            // The attempt continues even if enabling fails, and the catch below records any
            // resulting denial.
            if (!TokenPrivileges.EnableForCurrentProcess(
                    "SeTakeOwnershipPrivilege",
                    "SeRestorePrivilege"))
            {
                Log.Error("GuardKeyCleaner: could not enable ownership privileges — delete may still fail");
            }

            // Take ownership as BUILTIN\Administrators, then grant Administrators
            // full control and delete again.
            var id = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            // Only TakeOwnership is requested, because the current ACL may deny every other right.
            using (var key = Registry.LocalMachine.OpenSubKey(
                keyPath,
                RegistryKeyPermissionCheck.ReadWriteSubTree,
                RegistryRights.TakeOwnership))
            {
                if (key is null)
                {
                    Log.Agent($"GuardKeyCleaner: HKLM\\{keyPath} gone before ownership take — treating as removed");
                    // A key deleted between the checks counts as success, since the goal is
                    // absence.
                    return true;
                }

                var seciOwner = new RegistrySecurity();
                seciOwner.SetOwner(id);
                key.SetAccessControl(seciOwner);
            }

            // The key is reopened because the new owner gains ChangePermissions only after the
            // owner change.
            using (var key = Registry.LocalMachine.OpenSubKey(
                keyPath,
                RegistryKeyPermissionCheck.ReadWriteSubTree,
                RegistryRights.ChangePermissions))
            {
                if (key is not null)
                {
                    var sec = new RegistrySecurity();
                    // The ACL is protected and inheritance dropped, so the result is only
                    // Administrators full control. ContainerInherit passes that control to subkeys
                    // for the tree delete.
                    sec.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
                    sec.AddAccessRule(new RegistryAccessRule(
                        id,
                        RegistryRights.FullControl,
                        InheritanceFlags.ContainerInherit,
                        PropagationFlags.None,
                        AccessControlType.Allow));
                    key.SetAccessControl(sec);
                }
            }

            Registry.LocalMachine.DeleteSubKeyTree(keyPath, throwOnMissingSubKey: false);
        }
        catch (Exception ex)
        {
            Log.Error($"GuardKeyCleaner: take-ownership delete of HKLM\\{keyPath} failed: {ex.Message}");
        }

        // Success is decided by the key being absent, not by whether an exception was thrown.
        if (!KeyExists(keyPath))
        {
            Log.Agent($"GuardKeyCleaner: removed HKLM\\{keyPath} (take-ownership path)");
            return true;
        }

        Log.Error($"GuardKeyCleaner: FAILED to remove HKLM\\{keyPath}");
        return false;
    }

    private static bool KeyExists(string keyPath)
    {
        using var key = Registry.LocalMachine.OpenSubKey(keyPath);
        return key is not null;
    }
}
