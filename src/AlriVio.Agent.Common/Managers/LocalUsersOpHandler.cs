using System.Collections.Generic;
using System.DirectoryServices;
using System.Management;
using System.Text.Json;
using System.Text.Json.Serialization;
using Google.Protobuf;
using Alrivio.Agent.V1;

namespace AlriVio.Agent.Common.Managers;

/// <summary>
/// Holds no state besides the logger. Each op runs synchronously, and its result is wrapped in an
/// already completed Task.
/// </summary>
public sealed class LocalUsersOpHandler : ICommandHandler
{
    /// <summary>
    /// Capability strings the handler advertises; HandleAsync does not consult this list before
    /// running an op.
    /// </summary>
    public IReadOnlyCollection<string> Capabilities { get; } = new[]
    {
        "localusers.read",
        "localusers.write",
        "localusers.reset_password",
        "localusers.delete"
    };

    private readonly Logger _log;

    public LocalUsersOpHandler(Logger log) => _log = log;

    /// <summary>
    /// The oneof case whose payload HandleAsync reads through envelope.LocalusersOp.
    /// </summary>
    public CommandEnvelope.CommandOneofCase Case => CommandEnvelope.CommandOneofCase.LocalusersOp;

    /// <summary>
    /// Every result, failures included, comes back as a completed task. The token ct is never
    /// checked, because each operation runs to the end synchronously.
    /// </summary>
    public Task<HandlerOutcome> HandleAsync(CommandEnvelope envelope, CancellationToken ct)
    {
        var cmd = envelope.LocalusersOp;
        // A null op becomes empty and reaches the default branch, which returns INVALID_ARGS with
        // "Unknown op ''".
        var op = cmd.Op ?? string.Empty;
        _log.Agent($"[LocalUsers] op={op}");

        // Arguments are parsed before dispatch. Every op, even list_users and list_groups which
        // ignore them, therefore fails with INVALID_ARGS when args_json is missing or not an
        // object.
        if (!JsonArgs.TryParse(cmd.ArgsJson, out var args))
        {
            return Task.FromResult(HandlerOutcome.Fail(
                "INVALID_ARGS", "args_json is missing or not a JSON object", false));
        }

        try
        {
            // Write ops catch their own COM errors, so the handlers below mainly cover the read
            // ops and anything else that escapes. For ManagementException and unknown exceptions,
            // only the type name is reported, never the message.
            var outcome = op switch
            {
                "list_users" => ListUsers(args),
                "list_groups" => ListGroups(args),
                "get_user" => GetUser(args),
                "enable" => SetEnabled(args, enable: true),
                "disable" => SetEnabled(args, enable: false),
                "unlock" => Unlock(args),
                "add_group" => ModifyGroup(args, add: true),
                "remove_group" => ModifyGroup(args, add: false),
                "reset_password" => ResetPassword(args),
                "create_user" => CreateUser(args),
                "delete_user" => DeleteUser(args),
                "create_group" => CreateGroup(args),
                "delete_group" => DeleteGroup(args),
                _ => HandlerOutcome.Fail("INVALID_ARGS", $"Unknown op '{op}'", false)
            };
            return Task.FromResult(outcome);
        }
        catch (System.Reflection.TargetInvocationException tie) when (tie.InnerException is System.Runtime.InteropServices.COMException comEx)
        {
            return Task.FromResult(ClassifyCom(comEx));
        }
        catch (System.Runtime.InteropServices.COMException comEx)
        {
            return Task.FromResult(ClassifyCom(comEx));
        }
        catch (ManagementException mx)
        {
            return Task.FromResult(HandlerOutcome.Fail("LOCALUSERS_ERROR", mx.GetType().Name, false));
        }
        catch (Exception ex)
        {
            // Only the exception type is logged. A message that might echo arguments never reaches
            // the log.
            _log.Warning($"[LocalUsers] op={op} unexpected error: {ex.GetType().Name}");
            return Task.FromResult(HandlerOutcome.Fail("LOCALUSERS_ERROR", ex.GetType().Name, false));
        }
    }

    /// <summary>
    /// args is taken only to match the dispatch signature. Each WMI object is disposed as soon as
    /// it has been mapped.
    /// </summary>
    private HandlerOutcome ListUsers(JsonElement args)
    {
        var list = new List<LocalUserDto>();
        using var searcher = new ManagementObjectSearcher(
            "SELECT Name,FullName,SID,Disabled,Lockout,PasswordExpires,Description FROM Win32_UserAccount WHERE LocalAccount=True");
        foreach (ManagementObject obj in searcher.Get())
        {
            using (obj) { list.Add(MapUserDto(obj)); }
        }

        // The result has the shape {"users":[...]}. A user whose passwordExpires is null has that
        // field omitted.
        return HandlerOutcome.OkWithResult(JsonSerializer.Serialize(new { users = list }, JsonOpts));
    }

    /// <summary>
    /// Group objects are buffered first, so the membership query can run before the DTOs are built.
    /// The buffered objects are disposed only at the end.
    /// </summary>
    private HandlerOutcome ListGroups(JsonElement args)
    {
        var list = new List<LocalGroupDto>();
        using var gs = new ManagementObjectSearcher(
            "SELECT Name,SID,Description FROM Win32_Group WHERE LocalAccount=True");

        var rawGroups = new List<ManagementObject>();
        foreach (ManagementObject obj in gs.Get()) { rawGroups.Add(obj); }

        // Keys compare case-insensitively, so a lookup by Win32_Group.Name finds the group name
        // taken from an association path regardless of letter case.
        var membersMap = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var ms = new ManagementObjectSearcher(
                "SELECT GroupComponent,PartComponent FROM Win32_GroupUser");
            foreach (ManagementObject obj in ms.Get())
            {
                using (obj)
                {
                    // Each row holds object paths for a group and one member, e.g. a path ending
                    // in Win32_Group.Domain="PC",Name="Users" yields Users.
                    var groupComp = obj["GroupComponent"]?.ToString() ?? "";
                    var partComp = obj["PartComponent"]?.ToString() ?? "";
                    var groupName = ExtractWmiName(groupComp);
                    var memberName = ExtractWmiName(partComp);
                    // A row is skipped if either path has no readable Name="..." value.
                    if (string.IsNullOrEmpty(groupName) || string.IsNullOrEmpty(memberName)) { continue; }
                    if (!membersMap.TryGetValue(groupName, out var groupMembers))
                    {
                        membersMap[groupName] = groupMembers = new List<string>();
                    }
                    // A group keeps at most its first 500 members; later members are dropped
                    // without notice.
                    if (groupMembers.Count < 500) { groupMembers.Add(memberName); }
                }
            }
        }
        catch { /* Win32_GroupUser may be unavailable on some systems */ }

        // Groups missing from the map get null members. JsonOpts then omits the members field,
        // which is also what happens when the membership query failed.
        foreach (ManagementObject obj in rawGroups)
        {
            var name = obj["Name"]?.ToString() ?? "";
            var sid = obj["SID"]?.ToString() ?? "";
            var desc = obj["Description"]?.ToString() ?? "";
            membersMap.TryGetValue(name, out var members);
            list.Add(new LocalGroupDto(name, sid, desc, members?.ToArray()));
        }

        foreach (var obj in rawGroups) { obj.Dispose(); }
        return HandlerOutcome.OkWithResult(JsonSerializer.Serialize(new { groups = list }, JsonOpts));
    }

    /// <summary>
    /// Looks up one local user by exact name and then adds its group memberships. If the membership
    /// lookup fails, the user is still returned, just without memberOf.
    /// </summary>
    private HandlerOutcome GetUser(JsonElement args)
    {
        var name = JsonArgs.GetString(args, "name");
        if (!LocalUsersOps.IsValidLocalName(name))
        {
            return HandlerOutcome.Fail("INVALID_ARGS", "get_user requires a valid 'name'", false);
        }

        // Single quotes are doubled for the WQL string literal, e.g. a'b becomes a''b. The same
        // escaped form is reused in the association query below.
        var safeName = name!.Replace("'", "''");
        ManagementObject? found = null;
        using (var searcher = new ManagementObjectSearcher(
                   "SELECT Name,FullName,SID,Disabled,Lockout,PasswordExpires,Description FROM Win32_UserAccount WHERE LocalAccount=True AND Name='" + safeName + "'"))
        {
            // Only the first match is kept. That object outlives the searcher and is disposed
            // after it has been mapped below.
            foreach (ManagementObject obj in searcher.Get())
            {
                found = obj;
                break;
            }
        }

        if (found is null)
        {
            return HandlerOutcome.Fail("USER_NOT_FOUND", $"Local user not found: {name}", false);
        }

        // Retrieve group memberships
        var memberOf = new List<string>();
        // Any failure here leaves memberOf empty rather than failing the request.
        try
        {
            // The association path uses the local machine name and the same escaped name as the
            // lookup above.
            using var gs = new ManagementObjectSearcher(
                "ASSOCIATORS OF {Win32_UserAccount.Domain='" + Environment.MachineName.Replace("'", "''") + "', Name='" + safeName + "'} " +
                "WHERE ResultClass=Win32_Group");
            foreach (ManagementObject obj in gs.Get())
            {
                using (obj)
                {
                    var groupName = obj["Name"]?.ToString() ?? "";
                    if (!string.IsNullOrEmpty(groupName)) { memberOf.Add(groupName); }
                }
            }
        }
        catch { /* Group enumeration is non-critical */ }

        var userDto = MapUserDto(found);
        found.Dispose();

        // An empty membership list is sent as null, so JsonOpts drops memberOf from the output.
        var detail = new LocalUserDetailDto(
            userDto.name, userDto.fullName, userDto.sid,
            userDto.disabled, userDto.locked, userDto.passwordExpires,
            userDto.description, memberOf.Count > 0 ? memberOf.ToArray() : null);

        return HandlerOutcome.OkWithResult(JsonSerializer.Serialize(detail, JsonOpts));
    }

    /// <summary>
    /// Turns the account-disable bit in UserFlags on or off through the WinNT provider and leaves
    /// every other flag bit as it was.
    /// </summary>
    private HandlerOutcome SetEnabled(JsonElement args, bool enable)
    {
        var name = JsonArgs.GetString(args, "name");
        if (!LocalUsersOps.IsValidLocalName(name))
        {
            return HandlerOutcome.Fail("INVALID_ARGS", $"{(enable ? "enable" : "disable")} requires a valid 'name'", false);
        }

        try
        {
            using var entry = new DirectoryEntry($"WinNT://./{name},user");
            // A missing UserFlags value counts as 0. Enabling then writes 0, and disabling writes
            // only the disable bit.
            var flags = (int)(entry.Properties["UserFlags"].Value ?? 0);
            if (enable)
            {
                flags &= ~LocalUsersOps.ADS_UF_ACCOUNTDISABLE;
            }
            else
            {
                flags |= LocalUsersOps.ADS_UF_ACCOUNTDISABLE;
            }
            entry.Properties["UserFlags"].Value = flags;
            // DirectoryEntry property changes are cached until CommitChanges writes them; without
            // this call the new flags are not stored.
            entry.CommitChanges();
            _log.Agent($"[LocalUsers] {(enable ? "enable" : "disable")} for {name}");
            return HandlerOutcome.OkWithResult("{\"ok\":true}");
        }
        catch (System.Reflection.TargetInvocationException tie) when (tie.InnerException is System.Runtime.InteropServices.COMException comEx)
        {
            // Same classification as ClassifyCom, except that a not-found error names the user in
            // its message.
            return ClassifyComWithUserCheck(comEx, name);
        }
        catch (System.Runtime.InteropServices.COMException comEx)
        {
            return ClassifyComWithUserCheck(comEx, name);
        }
    }

    /// <summary>
    /// Writes false to IsAccountLocked and commits it; no op sets the lock.
    /// </summary>
    private HandlerOutcome Unlock(JsonElement args)
    {
        var name = JsonArgs.GetString(args, "name");
        if (!LocalUsersOps.IsValidLocalName(name))
        {
            return HandlerOutcome.Fail("INVALID_ARGS", "unlock requires a valid 'name'", false);
        }

        try
        {
            using var entry = new DirectoryEntry($"WinNT://./{name},user");
            entry.Properties["IsAccountLocked"].Value = false;
            entry.CommitChanges();
            _log.Agent($"[LocalUsers] unlock for {name}");
            return HandlerOutcome.OkWithResult("{\"ok\":true}");
        }
        catch (System.Reflection.TargetInvocationException tie) when (tie.InnerException is System.Runtime.InteropServices.COMException comEx)
        {
            return ClassifyComWithUserCheck(comEx, name);
        }
        catch (System.Runtime.InteropServices.COMException comEx)
        {
            return ClassifyComWithUserCheck(comEx, name);
        }
    }

    /// <summary>
    /// Both names are validated first because they are put unescaped into the WinNT paths below.
    /// </summary>
    private HandlerOutcome ModifyGroup(JsonElement args, bool add)
    {
        var user = JsonArgs.GetString(args, "user");
        var group = JsonArgs.GetString(args, "group");
        if (!LocalUsersOps.IsValidLocalName(user))
        {
            return HandlerOutcome.Fail("INVALID_ARGS", $"{(add ? "add_group" : "remove_group")} requires a valid 'user'", false);
        }
        if (!LocalUsersOps.IsValidLocalName(group))
        {
            return HandlerOutcome.Fail("INVALID_ARGS", $"{(add ? "add_group" : "remove_group")} requires a valid 'group'", false);
        }

        try
        {
            using var groupEntry = new DirectoryEntry($"WinNT://./{group},group");
            if (add)
            {
                // The member is passed as a WinNT user path to the group's Add or Remove method
                // through late-bound Invoke. That is why failures can arrive wrapped in
                // TargetInvocationException.
                groupEntry.Invoke("Add", new object[] { $"WinNT://./{user},user" });
            }
            else
            {
                groupEntry.Invoke("Remove", new object[] { $"WinNT://./{user},user" });
            }

            groupEntry.CommitChanges();
            _log.Agent($"[LocalUsers] {(add ? "add_group" : "remove_group")} user={user} group={group}");
            return HandlerOutcome.OkWithResult("{\"ok\":true}");
        }
        catch (System.Reflection.TargetInvocationException tie) when (tie.InnerException is System.Runtime.InteropServices.COMException comEx)
        {
            // ClassifyCom is used here, so a not-found error does not say whether the user or the
            // group was missing.
            return ClassifyCom(comEx);
        }
        catch (System.Runtime.InteropServices.COMException comEx)
        {
            return ClassifyCom(comEx);
        }
    }

    /// <summary>
    /// Sets a new password without needing the old one. Failure messages are fixed text and never
    /// include the password or the COM message.
    /// </summary>
    private HandlerOutcome ResetPassword(JsonElement args)
    {
        var name = JsonArgs.GetString(args, "name");
        var newPassword = JsonArgs.GetString(args, "newPassword");

        if (!LocalUsersOps.IsValidLocalName(name))
        {
            return HandlerOutcome.Fail("INVALID_ARGS", "reset_password requires a valid 'name'", false);
        }
        // Only a missing or empty password is rejected here. A rejection by the system becomes
        // LOCALUSERS_ERROR unless its HRESULT is one of the access-denied or not-found codes.
        if (string.IsNullOrEmpty(newPassword))
        {
            return HandlerOutcome.Fail("INVALID_ARGS", "reset_password requires a non-empty 'newPassword'", false);
        }

        try
        {
            using var entry = new DirectoryEntry($"WinNT://./{name},user");
            entry.Invoke("SetPassword", new object[] { newPassword! });
            entry.CommitChanges();
            _log.Agent($"[LocalUsers] reset_password for {name}");
            return HandlerOutcome.OkWithResult("{\"ok\":true}");
        }
        catch (System.Reflection.TargetInvocationException tie) when (tie.InnerException is System.Runtime.InteropServices.COMException comEx)
        {
            if (IsAccessDenied(comEx))
            {
                return HandlerOutcome.Fail("ACCESS_DENIED", "Access denied while resetting the password.", false);
            }
            if (IsNotFound(comEx))
            {
                return HandlerOutcome.Fail("USER_NOT_FOUND", $"Local user not found: {name}", false);
            }
            _log.Warning($"[LocalUsers] reset_password COM error: {comEx.GetType().Name}");
            return HandlerOutcome.Fail("LOCALUSERS_ERROR", "An error occurred while resetting the password.", false);
        }
        catch (System.Runtime.InteropServices.COMException comEx)
        {
            if (IsAccessDenied(comEx))
            {
                return HandlerOutcome.Fail("ACCESS_DENIED", "Access denied while resetting the password.", false);
            }
            if (IsNotFound(comEx))
            {
                return HandlerOutcome.Fail("USER_NOT_FOUND", $"Local user not found: {name}", false);
            }
            _log.Warning($"[LocalUsers] reset_password COM error: {comEx.GetType().Name}");
            return HandlerOutcome.Fail("LOCALUSERS_ERROR", "An error occurred while resetting the password.", false);
        }
        catch (Exception ex) when (ex is not ArgumentException)
        {
            _log.Warning($"[LocalUsers] reset_password for {name} failed: {ex.GetType().Name}");
            return HandlerOutcome.Fail("LOCALUSERS_ERROR", "An unexpected error occurred while resetting the password.", false);
        }
    }

    /// <summary>
    /// Creates and commits the account, then adds it to each requested group in the order given.
    /// </summary>
    private HandlerOutcome CreateUser(JsonElement args)
    {
        var name = JsonArgs.GetString(args, "name");
        var fullName = JsonArgs.GetString(args, "fullName");
        var password = JsonArgs.GetString(args, "password");

        if (!LocalUsersOps.IsValidLocalName(name))
        {
            return HandlerOutcome.Fail("INVALID_ARGS", "create_user requires a valid 'name'", false);
        }

        var groupsToAdd = new List<string>();
        // If groups is missing or is not an array, no memberships are added, and entries that are
        // not strings are ignored. A null string becomes empty and fails the validation below.
        if (args.TryGetProperty("groups", out var groupsEl) && groupsEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var g in groupsEl.EnumerateArray())
            {
                if (g.ValueKind == JsonValueKind.String)
                {
                    groupsToAdd.Add(g.GetString() ?? "");
                }
            }
        }

        // All group names are checked before anything is created, so an invalid name never leaves
        // behind a new account.
        foreach (var g in groupsToAdd)
        {
            if (!LocalUsersOps.IsValidLocalName(g))
            {
                return HandlerOutcome.Fail("INVALID_ARGS", "create_user 'groups' contains an invalid name", false);
            }
        }

        try
        {
            using var dir = new DirectoryEntry("WinNT://.");
            using var newUser = dir.Children.Add(name!, "user");
            // FullName and password are both optional. Without a password the account is committed
            // with none set.
            if (!string.IsNullOrEmpty(fullName))
            {
                newUser.Properties["FullName"].Value = fullName;
            }
            if (!string.IsNullOrEmpty(password))
            {
                newUser.Invoke("SetPassword", new object[] { password! });
            }
            // The account is committed before the group loop, so it already exists when each group
            // resolves its WinNT user path.
            newUser.CommitChanges();

            // If a group add fails partway, the COM error is returned, but the account and any
            // groups already joined stay as they are.
            foreach (var groupName in groupsToAdd)
            {
                using var grp = new DirectoryEntry($"WinNT://./{groupName},group");
                grp.Invoke("Add", new object[] { $"WinNT://./{name},user" });
                grp.CommitChanges();
            }

            _log.Agent($"[LocalUsers] create_user {name}");
            return HandlerOutcome.OkWithResult("{\"ok\":true}");
        }
        catch (System.Reflection.TargetInvocationException tie) when (tie.InnerException is System.Runtime.InteropServices.COMException comEx)
        {
            return ClassifyCom(comEx);
        }
        catch (System.Runtime.InteropServices.COMException comEx)
        {
            return ClassifyCom(comEx);
        }
    }

    private HandlerOutcome DeleteUser(JsonElement args)
    {
        var name = JsonArgs.GetString(args, "name");
        if (!LocalUsersOps.IsValidLocalName(name))
        {
            return HandlerOutcome.Fail("INVALID_ARGS", "delete_user requires a valid 'name'", false);
        }

        // Protected SID check (RID -500 Administrator, -501 Guest)
        if (IsProtectedSid(GetLocalUserSid(name!)))
        {
            return HandlerOutcome.Fail("ACCESS_DENIED", "Refusing to delete a built-in account.", false);
        }

        // When WMI finds no such user, the SID is null and not protected. The request then goes
        // on, and Find reports the missing user.
        try
        {
            using var dir = new DirectoryEntry("WinNT://.");
            // Find throws when the entry is absent. If the HRESULT is a not-found code,
            // ClassifyComWithUserCheck maps it to USER_NOT_FOUND.
            using var userEntry = dir.Children.Find(name!, "user");
            dir.Children.Remove(userEntry);
            _log.Agent($"[LocalUsers] delete_user {name}");
            return HandlerOutcome.OkWithResult("{\"ok\":true}");
        }
        catch (System.Reflection.TargetInvocationException tie) when (tie.InnerException is System.Runtime.InteropServices.COMException comEx)
        {
            return ClassifyComWithUserCheck(comEx, name);
        }
        catch (System.Runtime.InteropServices.COMException comEx)
        {
            return ClassifyComWithUserCheck(comEx, name);
        }
    }

    private HandlerOutcome CreateGroup(JsonElement args)
    {
        // The argument key is "group", not "name", unlike the user ops.
        var name = JsonArgs.GetString(args, "group");
        if (!LocalUsersOps.IsValidLocalName(name))
        {
            return HandlerOutcome.Fail("INVALID_ARGS", "create_group requires a valid 'group'", false);
        }

        try
        {
            using var dir = new DirectoryEntry("WinNT://.");
            using var groupEntry = dir.Children.Add(name!, "group");
            groupEntry.CommitChanges();
            _log.Agent($"[LocalUsers] create_group {name}");
            return HandlerOutcome.OkWithResult("{\"ok\":true}");
        }
        catch (System.Reflection.TargetInvocationException tie) when (tie.InnerException is System.Runtime.InteropServices.COMException comEx)
        {
            return ClassifyCom(comEx);
        }
        catch (System.Runtime.InteropServices.COMException comEx)
        {
            return ClassifyCom(comEx);
        }
    }

    private HandlerOutcome DeleteGroup(JsonElement args)
    {
        // Reads the "group" key, like create_group. There is no protected-account check here,
        // unlike delete_user.
        var name = JsonArgs.GetString(args, "group");
        if (!LocalUsersOps.IsValidLocalName(name))
        {
            return HandlerOutcome.Fail("INVALID_ARGS", "delete_group requires a valid 'group'", false);
        }

        try
        {
            using var dir = new DirectoryEntry("WinNT://.");
            using var groupEntry = dir.Children.Find(name!, "group");
            dir.Children.Remove(groupEntry);
            _log.Agent($"[LocalUsers] delete_group {name}");
            return HandlerOutcome.OkWithResult("{\"ok\":true}");
        }
        catch (System.Reflection.TargetInvocationException tie) when (tie.InnerException is System.Runtime.InteropServices.COMException comEx)
        {
            return ClassifyCom(comEx);
        }
        catch (System.Runtime.InteropServices.COMException comEx)
        {
            return ClassifyCom(comEx);
        }
    }

    // ── helpers ──

    private static string? GetLocalUserSid(string name)
    {
        // Uses the same quote doubling as GetUser. Returns the SID of the first matching local
        // user, or null when none matches.
        var safe = name.Replace("'", "''");
        using var searcher = new ManagementObjectSearcher(
            "SELECT SID FROM Win32_UserAccount WHERE LocalAccount=True AND Name='" + safe + "'");
        foreach (ManagementObject obj in searcher.Get())
        {
            using (obj) { return obj["SID"]?.ToString(); }
        }
        return null;
    }

    /// <summary>
    /// An ordinal suffix test that includes the hyphen: a SID ending in -500 or -501 matches, while
    /// one ending in -1500 does not.
    /// </summary>
    private static bool IsProtectedSid(string? sid)
        => sid is not null && (sid.EndsWith("-500", StringComparison.Ordinal) || sid.EndsWith("-501", StringComparison.Ordinal));

    /// <summary>
    /// Missing string properties map to an empty string. Disabled and Lockout are true only when
    /// WMI returns a boolean true. PasswordExpires stays null unless WMI returns a boolean.
    /// </summary>
    private static LocalUserDto MapUserDto(ManagementObject obj)
    {
        return new LocalUserDto(
            obj["Name"]?.ToString() ?? "",
            obj["FullName"]?.ToString() ?? "",
            obj["SID"]?.ToString() ?? "",
            obj["Disabled"] is true,
            obj["Lockout"] is true,
            obj["PasswordExpires"] is bool pe ? pe : null,
            obj["Description"]?.ToString() ?? ""
        );
    }

    /// <summary>
    /// Returns the text between Name=" and the next quote, e.g. a path ending in
    /// Win32_UserAccount.Domain="PC",Name="bob" yields bob. It returns empty when the marker is
    /// absent or the name is empty.
    /// </summary>
    private static string ExtractWmiName(string wmiPath)
    {
        var ni = wmiPath.IndexOf("Name=\"", StringComparison.Ordinal);
        if (ni < 0) { return string.Empty; }
        var start = ni + "Name=\"".Length;
        var end = wmiPath.IndexOf('"', start);
        return end > start ? wmiPath[start..end] : string.Empty;
    }

    /// <summary>
    /// Compares the exact HRESULT, so callers must first unwrap any TargetInvocationException.
    /// </summary>
    private static bool IsAccessDenied(System.Runtime.InteropServices.COMException ex)
        => ex.HResult == unchecked((int)0x8007_0005);

    /// <summary>
    /// Either of these two HRESULTs counts as not found.
    /// </summary>
    private static bool IsNotFound(System.Runtime.InteropServices.COMException ex)
        => ex.HResult == unchecked((int)0x8007_056B) || ex.HResult == unchecked((int)0x8007_0560);

    /// <summary>
    /// Used where the missing object could be a user or a group, so the not-found text names
    /// neither.
    /// </summary>
    private static HandlerOutcome ClassifyCom(System.Runtime.InteropServices.COMException ex)
    {
        if (IsAccessDenied(ex)) { return HandlerOutcome.Fail("ACCESS_DENIED", "Access denied.", false); }
        if (IsNotFound(ex)) { return HandlerOutcome.Fail("USER_NOT_FOUND", "User or group not found.", false); }
        return HandlerOutcome.Fail("LOCALUSERS_ERROR", ex.GetType().Name, false);
    }

    /// <summary>
    /// Echoes the given name in the not-found message; the other codes match ClassifyCom.
    /// </summary>
    private static HandlerOutcome ClassifyComWithUserCheck(System.Runtime.InteropServices.COMException ex, string safeName)
    {
        if (IsAccessDenied(ex)) { return HandlerOutcome.Fail("ACCESS_DENIED", "Access denied.", false); }
        if (IsNotFound(ex)) { return HandlerOutcome.Fail("USER_NOT_FOUND", $"Local user not found: {safeName}", false); }
        return HandlerOutcome.Fail("LOCALUSERS_ERROR", ex.GetType().Name, false);
    }

    /// <summary>
    /// Shared by every serialized result. Property names are camelCase and null properties are
    /// dropped, which is how null memberOf and members disappear from the JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };
}
