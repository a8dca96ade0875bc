/*
 * Runs Active Directory operations named by the op string of an AdOp command envelope. Each
 * operation reads or changes directory objects over LDAP through System.DirectoryServices and
 * returns a HandlerOutcome whose result is a camelCase JSON string. HandleAsync parses args_json
 * once, dispatches to one private op method, and maps exceptions that escape it to coded failures.
 * The op methods catch their own not-found, policy and already-exists errors first so they can
 * report a more specific code. Most ops check their DN arguments with AdOps.IsValidDn before
 * binding a DirectoryEntry, so malformed input yields INVALID_ARGS rather than a COM error, and
 * the work runs synchronously inside a completed Task.
 */
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using Alrivio.Agent.V1;

namespace AlriVio.Agent.Common.Managers;

public sealed class ActiveDirectoryOpHandler : ICommandHandler
{
    private readonly Logger _log;

    public ActiveDirectoryOpHandler(Logger log) => _log = log;

    public IReadOnlyCollection<string> Capabilities { get; } = new[] { "ad.read", "ad.write", "ad.reset_password" };

    /// <summary>
    /// Ties this handler to the AdOp case of the envelope's oneof, which is why HandleAsync can
    /// read envelope.AdOp without checking the case itself.
    /// </summary>
    public Alrivio.Agent.V1.CommandEnvelope.CommandOneofCase Case => Alrivio.Agent.V1.CommandEnvelope.CommandOneofCase.AdOp;

    /// <summary>
    /// Shared serializer settings: member names become camelCase, so a DTO's Dn serializes as dn,
    /// and null members are omitted. This is how optional fields such as Enabled, Locked or
    /// MemberOf disappear from the JSON instead of appearing as null.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
    };

    /// <summary>
    /// Every failure built in this class, here and in the op methods, is marked non-retryable; an
    /// op either returns its own outcome or throws into the catch chain below.
    /// </summary>
    public Task<HandlerOutcome> HandleAsync(Alrivio.Agent.V1.CommandEnvelope envelope, CancellationToken ct)
    {
        var cmd = envelope.AdOp;
        // A missing op becomes the empty string, which falls through to the Unknown op branch of
        // the switch.
        var op = cmd.Op ?? string.Empty;
        _log.Agent($"[AD] op={op}");

        // Arguments are parsed before dispatch, so even domain_info, which reads no arguments,
        // goes through TryParse first.
        if (!JsonArgs.TryParse(cmd.ArgsJson, out var args))
            return Task.FromResult(HandlerOutcome.Fail("INVALID_ARGS", "args_json is missing or not a JSON object", retryable: false));

        try
        {
            // Op names are matched exactly and case-sensitively, so "Search" or " search" reach
            // the default branch and come back as INVALID_ARGS.
            var o = op switch
            {
                "domain_info" => DomainInfo(),
                "search" => Search(args),
                "get_object" => GetObject(args),
                "group_members" => GroupMembers(args),
                "enable" => SetEnabled(args, true),
                "disable" => SetEnabled(args, false),
                "unlock" => Unlock(args),
                "add_group" => ModifyGroup(args, add: true),
                "remove_group" => ModifyGroup(args, add: false),
                "move_ou" => MoveOu(args),
                "reset_password" => ResetPassword(args),
                "create_user" => CreateUser(args),
                "delete_user" => DeleteUser(args),
                _ => HandlerOutcome.Fail("INVALID_ARGS", $"Unknown op '{op}'", retryable: false),
            };
            return Task.FromResult(o);
        }
        catch (ActiveDirectoryObjectNotFoundException)
        {
            // Reaches here from GetDefaultDomainRoot, which throws this type when RootDSE yields
            // no defaultNamingContext, so a search without baseDn on such a machine reports
            // NOT_DOMAIN_JOINED. domain_info and create_user catch this type themselves.
            return Task.FromResult(HandlerOutcome.Fail("NOT_DOMAIN_JOINED", "This computer is not joined to a domain", retryable: false));
        }
        catch (ActiveDirectoryOperationException ex) when (
            ex.Message.Contains("not joined", StringComparison.OrdinalIgnoreCase) ||
            ex.Message.Contains("domain", StringComparison.OrdinalIgnoreCase))
        {
            // The message-text filter decides the mapping; an ActiveDirectoryOperationException
            // whose message mentions neither phrase falls to the general handler at the end and is
            // logged there.
            return Task.FromResult(HandlerOutcome.Fail("NOT_DOMAIN_JOINED", ex.Message, retryable: false));
        }
        catch (DirectoryServicesCOMException ex) when (IsAccessDenied(ex))
        {
            // Filters are tried in order, so an access-denied COM error is claimed here before the
            // general DirectoryServicesCOMException handler. Op methods that filter only on
            // not-found let access-denied errors fall through to this point.
            return Task.FromResult(HandlerOutcome.Fail("ACCESS_DENIED", ex.Message, retryable: false));
        }
        catch (DirectoryServicesCOMException ex)
        {
            // Other directory errors pass through ScrubAdError, which keeps at most the first 256
            // characters of the message.
            return Task.FromResult(HandlerOutcome.Fail("AD_ERROR", ScrubAdError(ex.Message), retryable: false));
        }
        catch (ArgumentException ex)
        {
            // An ArgumentException from an op, including ones reset_password lets through its
            // final filter, is reported as INVALID_ARGS with its message unchanged.
            return Task.FromResult(HandlerOutcome.Fail("INVALID_ARGS", ex.Message, retryable: false));
        }
        catch (Exception ex)
        {
            // Anything else is logged with its type name and message before being returned in
            // truncated form, so unexpected failures leave a trace in the agent log.
            _log.Warning($"[AD] op={op} unexpected error: {ex.GetType().Name}: {ex.Message}");
            return Task.FromResult(HandlerOutcome.Fail("AD_ERROR", ScrubAdError(ex.Message), retryable: false));
        }
    }

    // ----------------------------------------------------------------- ops

    /// <summary>domain_info: returns the AD-joined domain identity, or "not domain-joined".<br/>
    /// Uses <see cref="Domain.GetComputerDomain"/> and catches
    /// <see cref="ActiveDirectoryObjectNotFoundException"/> which is the documented way to detect
    /// a standalone machine.</summary>
    private HandlerOutcome DomainInfo()
    {
        try
        {
            // Throws ActiveDirectoryObjectNotFoundException on a machine that is not
            // domain-joined. That exception is caught below and becomes a successful result with
            // domainJoined false rather than a failure.
            Domain domain = Domain.GetComputerDomain();
            // The domain controller probe does not throw: a WMI failure just reports false.
            bool isDc = IsLocalMachineDomainController();
            return HandlerOutcome.OkWithResult(
                JsonSerializer.Serialize(new
                {
                    domainJoined = true,
                    domain = domain.Name,
                    netbios = domain.Name,         // best-effort; not available without DC query
                    forest = domain.Forest?.Name,
                    isDomainController = isDc,
                },
                JsonOpts));
        }
        catch (ActiveDirectoryObjectNotFoundException)
        {
            return HandlerOutcome.OkWithResult(
                JsonSerializer.Serialize(new { domainJoined = false }, JsonOpts));
        }
        catch (Exception ex) when (
            ex.Message.Contains("not joined", StringComparison.OrdinalIgnoreCase) ||
            ex.Message.Contains("domain name", StringComparison.OrdinalIgnoreCase))
        {
            // Some non-joined states surface as other exception types. Matching on message text
            // keeps them a domainJoined false answer, while exceptions with other messages
            // propagate to HandleAsync.
            return HandlerOutcome.OkWithResult(
                JsonSerializer.Serialize(new { domainJoined = false }, JsonOpts));
        }
    }

    /// <summary>Best-effort check: is the local machine a domain controller?<br/>
    /// Reads the DomainRole field of Win32_ComputerSystem via WMI: 4 = backup DC, 5 = primary DC.</summary>
    private static bool IsLocalMachineDomainController()
    {
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher(
                "SELECT DomainRole FROM Win32_ComputerSystem");
            // Win32_ComputerSystem has one row for the machine, so the loop returns on the first
            // object, and an empty result falls through to false. A missing DomainRole reads as 0,
            // which is not one of the two controller roles.
            foreach (System.Management.ManagementObject obj in searcher.Get())
            {
                int role = Convert.ToInt32(obj["DomainRole"] ?? 0);
                return role == 4 || role == 5;
            }
        }
        catch
        {
            // WMI is best-effort for this informational probe.
        }

        return false;
    }

    /// <summary>search: DirectorySearcher on LDAP across {user, group, computer, ou, all}.<br/>
    /// Builds the filter via <see cref="AdOps.BuildSearchFilter"/>. Default base DN is the
    /// domain's default naming context.<br/>
    /// Sorts nothing — results are capped at <c>maxResults</c>.</summary>
    private HandlerOutcome Search(JsonElement args)
    {
        string type = JsonArgs.GetString(args, "type");
        string query = JsonArgs.GetString(args, "query");
        string? baseDn = JsonArgs.GetString(args, "baseDn");
        int maxResults = JsonArgs.GetInt(args, "maxResults", 500);

        // Out-of-range limits are reset to the default rather than clamped: 0, -5 or 10000 all
        // become 500, while 5000 is kept.
        if (maxResults <= 0 || maxResults > 5000) maxResults = 500;
        if (string.IsNullOrWhiteSpace(type))
            return HandlerOutcome.Fail("INVALID_ARGS", "search requires a non-empty 'type'", retryable: false);

        string filter;
        // An ArgumentException from BuildSearchFilter is caught here, so its message comes back as
        // INVALID_ARGS without reaching HandleAsync.
        try { filter = AdOps.BuildSearchFilter(type, query); }
        catch (ArgumentException ex) { return HandlerOutcome.Fail("INVALID_ARGS", ex.Message, retryable: false); }

        // A malformed DN baseDn is a caller error: fail BEFORE building the DirectoryEntry, which
        // throws a COMException that would otherwise surface as a broad AD_ERROR instead.
        if (!string.IsNullOrEmpty(baseDn) && !AdOps.IsValidDn(baseDn))
            return HandlerOutcome.Fail("INVALID_ARGS", "search 'baseDn' is not a valid DN", retryable: false);

        using DirectoryEntry root = string.IsNullOrEmpty(baseDn)
            ? GetDefaultDomainRoot()
            : new DirectoryEntry($"LDAP://{baseDn}");

        // PageSize turns on paged retrieval, so result sets larger than one server page can still
        // be read. SizeLimit asks for one more entry than will be returned: with maxResults 500
        // the server may send 501, and seeing that 501st entry is what sets truncated.
        using var searcher = new DirectorySearcher(root)
        {
            Filter = filter,
            PageSize = 1000,
            SizeLimit = maxResults + 1,
        };
        // Only these attributes are fetched for each result, so a new output field in
        // MapSearchResult needs its attribute added here too.
        searcher.PropertiesToLoad.AddRange(new[]
        {
            "distinguishedName", "sAMAccountName", "cn", "name", "displayName", "mail",
            "userAccountControl", "lockoutTime", "lastLogonTimestamp", "description", "objectClass",
        });

        var results = new List<AdObjectDto>();
        bool truncated = false;
        using SearchResultCollection resultSet = searcher.FindAll();
        foreach (SearchResult sr in resultSet)
        {
            // The check runs before Add, so the list never holds more than maxResults entries, and
            // the extra row only sets the flag.
            if (results.Count >= maxResults) { truncated = true; break; }
            results.Add(MapSearchResult(sr, type));
        }

        return HandlerOutcome.OkWithResult(
            JsonSerializer.Serialize(new { results, truncated }, JsonOpts));
    }

    /// <summary>get_object: detailed attributes for a single DN.</summary>
    private HandlerOutcome GetObject(JsonElement args)
    {
        string dn = JsonArgs.GetString(args, "dn");
        if (!AdOps.IsValidDn(dn))
            return HandlerOutcome.Fail("INVALID_ARGS", "get_object requires a valid 'dn'", retryable: false);

        try
        {
            using DirectoryEntry entry = new($"LDAP://{dn}");
            // RefreshCache with an explicit list binds the entry and loads these attributes in one
            // round trip. Binding happens here, so a missing DN raises the not-found COM error
            // from this call.
            entry.RefreshCache(new[]
            {
                "distinguishedName", "sAMAccountName", "cn", "name", "displayName", "mail",
                "userAccountControl", "pwdLastSet", "lockoutTime", "lastLogonTimestamp",
                "description", "objectClass", "whenCreated", "badPwdCount", "memberOf",
            });

            // userAccountControl and pwdLastSet feed DecodeUac, while the locked state comes only
            // from lockoutTime being positive. After an unlock writes 0, Locked reads false.
            int uac = GetInt32Prop(entry, "userAccountControl");
            long pwdLastSet = GetInt64Prop(entry, "pwdLastSet");
            long lockoutTime = GetInt64Prop(entry, "lockoutTime");
            AdOps.AccountFlags flags = AdOps.DecodeUac(uac, pwdLastSet);

            string? lastLogon = GetLastLogonString(entry);
            string? whenCreated = entry.Properties["whenCreated"].Value?.ToString();
            int badCount = GetInt32Prop(entry, "badPwdCount");
            string[] memberOf = GetStringArray(entry, "memberOf");

            // InferType reads the objectClass values loaded by the RefreshCache call above.
            string type = InferType(entry);

            // MemberOf is set to null when empty, so JsonOpts omits it instead of writing an empty
            // array.
            return HandlerOutcome.OkWithResult(
                JsonSerializer.Serialize(new AdObjectDetailDto(
                    Dn: GetStringProp(entry, "distinguishedName"),
                    Sam: GetStringProp(entry, "sAMAccountName"),
                    Name: GetStringProp(entry, "name") ?? GetStringProp(entry, "cn"),
                    DisplayName: GetStringProp(entry, "displayName"),
                    Type: type,
                    Enabled: flags.Enabled,
                    Locked: lockoutTime > 0,
                    PasswordNeverExpires: flags.PasswordNeverExpires,
                    MustChangePassword: flags.MustChangePassword,
                    LastLogon: lastLogon,
                    Email: GetStringProp(entry, "mail"),
                    Ou: GetParentOu(GetStringProp(entry, "distinguishedName")),
                    Description: GetStringProp(entry, "description"),
                    WhenCreated: whenCreated,
                    BadPwdCount: badCount,
                    MemberOf: memberOf.Length > 0 ? memberOf : null),
                JsonOpts));
        }
        catch (DirectoryServicesCOMException ex) when (IsNotFound(ex))
        {
            return HandlerOutcome.Fail("OBJECT_NOT_FOUND", $"Object not found: {dn}", retryable: false);
        }
    }

    /// <summary>group_members: read the range-aware <c>member</c> attribute to capture groups with
    /// more than 1500 members. Returns resolved names (we don't do per-member GetObject — too
    /// expensive on a large group; the consumer can resolve on demand).</summary>
    private HandlerOutcome GroupMembers(JsonElement args)
    {
        string dn = JsonArgs.GetString(args, "dn");
        if (!AdOps.IsValidDn(dn))
            return HandlerOutcome.Fail("INVALID_ARGS", "group_members requires a valid 'dn'", retryable: false);

        // Cap bounds how many members are returned whatever the group size, and Page is the width
        // of each ranged request.
        const int Cap = 5000;
        const int Page = 1000;

        try
        {
            using DirectoryEntry entry = new($"LDAP://{dn}");

            // Try the unranged attribute first (fastest path for small groups).
            var memberValues = entry.Properties["member"];
            var members = new List<AdGroupMemberDto>();
            bool truncated = false;

            // An empty unranged read means either a group with no members or one large enough that
            // the server withholds the plain attribute, and a read of Page or more values may be
            // capped by the server. The ranged loop handles all of these; for an empty group it
            // stops on the first empty chunk.
            if (memberValues.Count == 0 || memberValues.Count >= Page)
            {
                // Range-aware retrieval for the >1500 case (AD caps a multi-valued attribute at
                // 1500 per query; ranged retrieval bypasses that).
                int start = 0;
                while (true)
                {
                    // Ranges are inclusive. Start 0 gives member;range=0-999, the next pass gives
                    // member;range=1000-1999, and so on.
                    string attr = $"member;range={start}-{start + Page - 1}";
                    // Any exception inside a pass ends retrieval, not only a range past the end.
                    // The members gathered so far are then returned with truncated left false.
                    try
                    {
                        // Each ranged name is loaded as its own attribute and then read back under
                        // that same name.
                        entry.RefreshCache(new[] { attr });
                        var chunk = entry.Properties[attr];
                        if (chunk.Count == 0) break;

                        foreach (var raw in chunk)
                        {
                            // Checked before each Add, so the list stops at exactly 5000 entries;
                            // the flag then also ends the outer while loop.
                            if (members.Count >= Cap) { truncated = true; break; }
                            members.Add(ResolveMemberDn(raw?.ToString() ?? ""));
                        }

                        if (truncated) break;
                        // A short chunk marks the end of the attribute. A full chunk of 1000 asks
                        // for the next range, which may come back empty or throw and end the loop
                        // through the catch.
                        if (chunk.Count < Page) break;
                        start += Page;
                    }
                    catch
                    {
                        // Range past the end or not readable → done
                        break;
                    }
                }
            }
            else
            {
                // Groups with 1 to 999 values on the plain read are returned straight from it
                // without ranged requests.
                foreach (var raw in memberValues)
                {
                    if (members.Count >= Cap) { truncated = true; break; }
                    members.Add(ResolveMemberDn(raw?.ToString() ?? ""));
                }
            }

            return HandlerOutcome.OkWithResult(
                JsonSerializer.Serialize(new { members, truncated }, JsonOpts));
        }
        catch (DirectoryServicesCOMException ex) when (IsNotFound(ex))
        {
            return HandlerOutcome.Fail("OBJECT_NOT_FOUND", $"Group not found: {dn}", retryable: false);
        }
    }

    /// <summary>enable / disable toggle bit 1 of userAccountControl.</summary>
    private HandlerOutcome SetEnabled(JsonElement args, bool enable)
    {
        string dn = JsonArgs.GetString(args, "dn");
        if (!AdOps.IsValidDn(dn))
            return HandlerOutcome.Fail("INVALID_ARGS", $"{(enable ? "enable" : "disable")} requires a valid 'dn'", retryable: false);

        try
        {
            using DirectoryEntry entry = new($"LDAP://{dn}");
            // This is a read-modify-write, so the other userAccountControl bits are kept. A normal
            // account at 512 becomes 514 when disabled and returns to 512 when enabled, and a
            // missing attribute reads as 0.
            int current = GetInt32Prop(entry, "userAccountControl");

            if (enable)
                current &= ~2;   // clear disabled bit
            else
                current |= 2;    // set disabled bit

            // Nothing reaches the directory until CommitChanges; a not-found error can surface
            // either from the property read above or from this commit.
            entry.Properties["userAccountControl"].Value = current;
            entry.CommitChanges();
            _log.Agent($"[AD] {(enable ? "enable" : "disable")} for {dn}");
            return HandlerOutcome.OkWithResult("{\"ok\":true}");
        }
        catch (DirectoryServicesCOMException ex) when (IsNotFound(ex))
        {
            return HandlerOutcome.Fail("OBJECT_NOT_FOUND", $"Object not found: {dn}", retryable: false);
        }
    }

    /// <summary>unlock: clear <c>lockoutTime</c>.</summary>
    private HandlerOutcome Unlock(JsonElement args)
    {
        string dn = JsonArgs.GetString(args, "dn");
        if (!AdOps.IsValidDn(dn))
            return HandlerOutcome.Fail("INVALID_ARGS", "unlock requires a valid 'dn'", retryable: false);

        try
        {
            using DirectoryEntry entry = new($"LDAP://{dn}");
            // Writing 0 to lockoutTime performs the unlock. GetObject and search report Locked
            // only while this value is positive, so they show the account unlocked afterwards.
            entry.Properties["lockoutTime"].Value = 0;
            entry.CommitChanges();
            _log.Agent($"[AD] unlock for {dn}");
            return HandlerOutcome.OkWithResult("{\"ok\":true}");
        }
        catch (DirectoryServicesCOMException ex) when (IsNotFound(ex))
        {
            return HandlerOutcome.Fail("OBJECT_NOT_FOUND", $"Object not found: {dn}", retryable: false);
        }
    }

    /// <summary>add_group / remove_group: modify the target group's member attribute.<br/>
    /// The attribute to write is <c>member</c> on the GROUP object (not the user).</summary>
    private HandlerOutcome ModifyGroup(JsonElement args, bool add)
    {
        string userDn = JsonArgs.GetString(args, "userDn");
        string groupDn = JsonArgs.GetString(args, "groupDn");

        if (!AdOps.IsValidDn(userDn))
            return HandlerOutcome.Fail("INVALID_ARGS", $"{(add ? "add_group" : "remove_group")} requires a valid 'userDn'", retryable: false);
        if (!AdOps.IsValidDn(groupDn))
            return HandlerOutcome.Fail("INVALID_ARGS", $"{(add ? "add_group" : "remove_group")} requires a valid 'groupDn'", retryable: false);

        try
        {
            using DirectoryEntry group = new($"LDAP://{groupDn}");
            // The change is staged on the group's cached member values by Add or Remove, and it is
            // written to the directory only by CommitChanges.
            var members = group.Properties["member"];

            if (add)
                members.Add(userDn);
            else
                members.Remove(userDn);

            group.CommitChanges();
            _log.Agent($"[AD] {(add ? "add_group" : "remove_group")} userDn={userDn} groupDn={groupDn}");
            return HandlerOutcome.OkWithResult("{\"ok\":true}");
        }
        catch (DirectoryServicesCOMException ex) when (IsNotFound(ex))
        {
            // The not-found message names only the group DN, even when the missing object is the
            // user.
            return HandlerOutcome.Fail("OBJECT_NOT_FOUND", $"Group or user not found (group={groupDn})", retryable: false);
        }
    }

    /// <summary>move_ou: native DirectoryEntry.MoveTo.</summary>
    private HandlerOutcome MoveOu(JsonElement args)
    {
        string dn = JsonArgs.GetString(args, "dn");
        string targetOuDn = JsonArgs.GetString(args, "targetOuDn");

        if (!AdOps.IsValidDn(dn))
            return HandlerOutcome.Fail("INVALID_ARGS", "move_ou requires a valid 'dn'", retryable: false);
        if (!AdOps.IsValidDn(targetOuDn))
            return HandlerOutcome.Fail("INVALID_ARGS", "move_ou requires a valid 'targetOuDn'", retryable: false);

        try
        {
            using DirectoryEntry obj = new($"LDAP://{dn}");
            using DirectoryEntry target = new($"LDAP://{targetOuDn}");
            // MoveTo keeps the object's relative name and changes only its parent. Both entries
            // bind when the move runs, so either DN being absent lands in the not-found catch.
            obj.MoveTo(target);
            _log.Agent($"[AD] move_ou dn={dn} targetOuDn={targetOuDn}");
            return HandlerOutcome.OkWithResult("{\"ok\":true}");
        }
        catch (DirectoryServicesCOMException ex) when (IsNotFound(ex))
        {
            return HandlerOutcome.Fail("OBJECT_NOT_FOUND", $"Object or target OU not found (dn={dn}, target={targetOuDn})", retryable: false);
        }
    }

    /// <summary>reset_password: <c>SetPassword</c> + pwdLastSet=-1 (or 0 with mustChange).</summary>
    private HandlerOutcome ResetPassword(JsonElement args)
    {
        string dn = JsonArgs.GetString(args, "dn");
        string newPassword = JsonArgs.GetString(args, "newPassword");
        // Defaults to false, which stamps pwdLastSet with -1 instead of forcing a change at next
        // logon.
        bool mustChangeAtLogon = JsonArgs.GetBool(args, "mustChangeAtLogon", false);

        if (!AdOps.IsValidDn(dn))
            return HandlerOutcome.Fail("INVALID_ARGS", "reset_password requires a valid 'dn'", retryable: false);
        // Only an empty password is refused here; password strength is left to the domain policy,
        // which is checked when SetPassword runs.
        if (string.IsNullOrEmpty(newPassword))
            return HandlerOutcome.Fail("INVALID_ARGS", "reset_password requires a non-empty 'newPassword'", retryable: false);

        // The new password is a secret: never logged or echoed. On failure we return a FIXED
        // generic message with only a mapped code — raw exception text is deliberately NOT
        // included, because some paths (e.g. interop unwrapping) can surface values that embed
        // the secret argument.
        // SetPassword goes through late-bound IADsUser::SetPassword via DirectoryEntry.Invoke.
        try
        {
            using DirectoryEntry user = new($"LDAP://{dn}");

            // Policy failures surface as COM errors; see IsPasswordPolicy.
            user.Invoke("SetPassword", new object[] { newPassword });

            // pwdLastSet: -1 = stamp the current time; 0 = expire immediately (user must change at next logon)
            user.Properties["pwdLastSet"].Value = mustChangeAtLogon ? 0 : -1;

            // SetPassword has already been applied through Invoke at this point, so this commit
            // writes only the pwdLastSet value.
            user.CommitChanges();
            _log.Agent($"[AD] reset_password for {dn}");
            return HandlerOutcome.OkWithResult("{\"ok\":true}");
        }
        catch (DirectoryServicesCOMException ex) when (IsPasswordPolicy(ex))
        {
            // The filtered DirectoryServicesCOMException handlers are tried in the order policy,
            // access-denied, not-found, and then the unfiltered one. Each returns fixed text, so
            // the password never appears in a message.
            return HandlerOutcome.Fail("PASSWORD_POLICY", "The password does not meet the domain password policy requirements.", retryable: false);
        }
        catch (DirectoryServicesCOMException ex) when (IsAccessDenied(ex))
        {
            return HandlerOutcome.Fail("ACCESS_DENIED", "Access denied while resetting password. Ensure the agent service account has the required rights.", retryable: false);
        }
        catch (DirectoryServicesCOMException ex) when (IsNotFound(ex))
        {
            return HandlerOutcome.Fail("OBJECT_NOT_FOUND", $"User not found: {dn}", retryable: false);
        }
        catch (DirectoryServicesCOMException)
        {
            return HandlerOutcome.Fail("AD_ERROR", "An Active Directory error occurred while resetting the password.", retryable: false);
        }
        catch (System.Reflection.TargetInvocationException tex)
            when (tex.InnerException is COMException cex)
        {
            // Late-bound SetPassword wraps the underlying COM error in TargetInvocationException.
            if (IsPasswordPolicy(cex))
                return HandlerOutcome.Fail("PASSWORD_POLICY", "The password does not meet the domain password policy requirements.", retryable: false);
            if (IsAccessDenied(cex))
                return HandlerOutcome.Fail("ACCESS_DENIED", "Access denied while resetting the password.", retryable: false);
            if (IsNotFound(cex))
                return HandlerOutcome.Fail("OBJECT_NOT_FOUND", $"User not found: {dn}", retryable: false);
            // Never log or surface inner COM text directly — it may echo secrets or opaque interop
            // wrapper content. Use the standard exception type name only.
            _log.Warning($"[AD] reset_password COM error: {cex.GetType().Name}");
            return HandlerOutcome.Fail("AD_ERROR", "An Active Directory error occurred while resetting the password.", retryable: false);
        }
        catch (Exception ex) when (ex is not ArgumentException)
        {
            // ArgumentException is excluded, so it propagates to HandleAsync and returns as
            // INVALID_ARGS. Only the exception type name is logged here.
            _log.Warning($"[AD] reset_password for {dn} failed: {ex.GetType().Name}");
            return HandlerOutcome.Fail("AD_ERROR", "An unexpected error occurred while resetting the password.", retryable: false);
        }
    }

    /// <summary>create_user: create a user under the given OU, set its password and account flags.
    /// A half-created object is removed again if the password is rejected.</summary>
    private HandlerOutcome CreateUser(JsonElement args)
    {
        string sam = JsonArgs.GetString(args, "sam");
        string name = JsonArgs.GetString(args, "name");
        string password = JsonArgs.GetString(args, "password");
        string ouDn = JsonArgs.GetString(args, "ouDn");
        // Accounts are created enabled unless the caller passes enabled false.
        bool enabled = JsonArgs.GetBool(args, "enabled", true);
        string displayName = JsonArgs.GetString(args, "displayName");
        string email = JsonArgs.GetString(args, "email");
        bool mustChangePassword = JsonArgs.GetBool(args, "mustChangePassword", false);

        if (string.IsNullOrWhiteSpace(sam))
            return HandlerOutcome.Fail("INVALID_ARGS", "create_user requires a non-empty 'sam'", retryable: false);
        if (string.IsNullOrWhiteSpace(name))
            return HandlerOutcome.Fail("INVALID_ARGS", "create_user requires a non-empty 'name'", retryable: false);
        if (string.IsNullOrEmpty(password))
            return HandlerOutcome.Fail("INVALID_ARGS", "create_user requires a non-empty 'password'", retryable: false);
        if (!AdOps.IsValidDn(ouDn))
            return HandlerOutcome.Fail("INVALID_ARGS", "create_user requires a valid 'ouDn'", retryable: false);
        // The name becomes the CN of the new object's relative name, so characters that separate
        // or quote DN parts are refused. For example, "Smith, John" is rejected for its comma.
        if (name.IndexOfAny(new[] { ',', '+', '"', '\\', '<', '>', ';', '/', '\r', '\n' }) >= 0)
            return HandlerOutcome.Fail("INVALID_ARGS", "create_user 'name' contains characters not allowed in a CN", retryable: false);

        string domainName;
        // The domain's DNS name is needed for the userPrincipalName below, and a machine that is
        // not domain-joined is reported here before anything is created.
        try { domainName = Domain.GetComputerDomain().Name; }
        catch (ActiveDirectoryObjectNotFoundException)
        {
            return HandlerOutcome.Fail("NOT_DOMAIN_JOINED", "This computer is not joined to a domain", retryable: false);
        }

        DirectoryEntry ou;
        try
        {
            ou = new DirectoryEntry($"LDAP://{ouDn}");
            _ = ou.NativeGuid;   // forces a bind so a missing OU is detected here
        }
        catch (DirectoryServicesCOMException ex) when (IsNotFound(ex))
        {
            return HandlerOutcome.Fail("OU_NOT_FOUND", $"Target OU not found: {ouDn}", retryable: false);
        }

        try
        {
            // From here the OU entry is disposed on every exit from this block, including the
            // early returns.
            using (ou)
            {
                DirectoryEntry user;
                // Adding a child stages a new user object whose relative name is CN=name. A name
                // clash may be reported here or at the first commit below, so both places map to
                // SAM_TAKEN.
                try { user = ou.Children.Add($"CN={name}", "user"); }
                catch (DirectoryServicesCOMException ex) when (IsAlreadyExists(ex))
                {
                    return HandlerOutcome.Fail("SAM_TAKEN", "An account with that name already exists.", retryable: false);
                }

                using (user)
                {
                    user.Properties["sAMAccountName"].Value = sam;
                    user.Properties["userPrincipalName"].Value = $"{sam}@{domainName}";
                    if (!string.IsNullOrEmpty(displayName))
                        user.Properties["displayName"].Value = displayName;
                    if (!string.IsNullOrEmpty(email))
                        user.Properties["mail"].Value = email;

                    // The object must be committed before SetPassword, because the password can
                    // only be set on an object that exists in the directory. From this point on, a
                    // failure can leave a real account behind. That is why the password rejection
                    // paths below delete it again.
                    try { user.CommitChanges(); }
                    catch (DirectoryServicesCOMException ex) when (IsAlreadyExists(ex))
                    {
                        return HandlerOutcome.Fail("SAM_TAKEN", "An account with that sAMAccountName already exists.", retryable: false);
                    }

                    // Only a password-policy rejection triggers TryDeleteTreeBestEffort. Other
                    // SetPassword errors go to the outer catches or on to HandleAsync.
                    try { user.Invoke("SetPassword", new object[] { password }); }
                    catch (DirectoryServicesCOMException ex) when (IsPasswordPolicy(ex))
                    {
                        TryDeleteTreeBestEffort(user);
                        return HandlerOutcome.Fail("PASSWORD_POLICY", "The password does not meet the domain password policy requirements.", retryable: false);
                    }
                    catch (System.Reflection.TargetInvocationException tex)
                        when (tex.InnerException is COMException cex && IsPasswordPolicy(cex))
                    {
                        TryDeleteTreeBestEffort(user);
                        return HandlerOutcome.Fail("PASSWORD_POLICY", "The password does not meet the domain password policy requirements.", retryable: false);
                    }

                    // Flags are written only after the password is accepted. With enabled false
                    // the value becomes 514, and mustChangePassword adds pwdLastSet 0.
                    int uac = 512;           // normal account
                    if (!enabled) uac |= 2;  // disabled bit
                    user.Properties["userAccountControl"].Value = uac;
                    if (mustChangePassword)
                        user.Properties["pwdLastSet"].Value = 0;
                    // This second commit applies the flags and pwdLastSet; the first commit only
                    // created the object.
                    user.CommitChanges();

                    // The DN read back from the directory is preferred. GetStringProp yields an
                    // empty string when the attribute has no value, and the DN is then rebuilt
                    // from name and ouDn.
                    string createdDn = GetStringProp(user, "distinguishedName");
                    if (string.IsNullOrEmpty(createdDn))
                        createdDn = $"CN={name},{ouDn}";

                    _log.Agent($"[AD] create_user {createdDn}");
                    return HandlerOutcome.OkWithResult(
                        JsonSerializer.Serialize(new AdCreateUserResultDto(createdDn, sam), JsonOpts));
                }
            }
        }
        catch (DirectoryServicesCOMException ex) when (IsAlreadyExists(ex))
        {
            // These outer handlers cover errors raised outside the narrower try blocks above, for
            // example from the second CommitChanges.
            return HandlerOutcome.Fail("SAM_TAKEN", "An account with that name already exists.", retryable: false);
        }
        catch (DirectoryServicesCOMException ex) when (IsNotFound(ex))
        {
            return HandlerOutcome.Fail("OU_NOT_FOUND", $"Target OU not found: {ouDn}", retryable: false);
        }
        catch (System.Reflection.TargetInvocationException tex)
            when (tex.InnerException is COMException cex && IsPasswordPolicy(cex))
        {
            return HandlerOutcome.Fail("PASSWORD_POLICY", "The password does not meet the domain password policy requirements.", retryable: false);
        }
    }

    /// <summary>delete_user: delete a user object, refusing non-users and built-in / protected accounts.</summary>
    private HandlerOutcome DeleteUser(JsonElement args)
    {
        string dn = JsonArgs.GetString(args, "dn");
        if (!AdOps.IsValidDn(dn))
            return HandlerOutcome.Fail("INVALID_ARGS", "delete_user requires a valid 'dn'", retryable: false);

        try
        {
            using DirectoryEntry entry = new($"LDAP://{dn}");
            // Loads only what the checks need: objectClass for InferType, and objectSid together
            // with sAMAccountName for the protected-account test.
            entry.RefreshCache(new[] { "objectClass", "objectSid", "sAMAccountName" });

            // InferType tests the computer, group and OU classes before user, so a computer
            // object, which also carries the user class, is refused as NOT_A_USER.
            if (!InferType(entry).Equals("user", StringComparison.OrdinalIgnoreCase))
                return HandlerOutcome.Fail("NOT_A_USER", "The target object is not a user account.", retryable: false);

            string sam = GetStringProp(entry, "sAMAccountName");
            // An unreadable or missing SID gives -1, which is passed to IsProtectedAccount as it
            // is.
            int rid = GetRidFromSid(entry);
            if (AdOps.IsProtectedAccount(sam, rid))
                return HandlerOutcome.Fail("PROTECTED_ACCOUNT", "Refusing to delete a built-in / protected account.", retryable: false);

            // DeleteTree removes the object together with any child objects beneath it.
            entry.DeleteTree();
            entry.CommitChanges();
            _log.Agent($"[AD] delete_user for {dn}");
            return HandlerOutcome.OkWithResult("{\"ok\":true}");
        }
        catch (DirectoryServicesCOMException ex) when (IsNotFound(ex))
        {
            // This op reports NOT_FOUND, while the other ops use OBJECT_NOT_FOUND for a missing
            // object.
            return HandlerOutcome.Fail("NOT_FOUND", $"User not found: {dn}", retryable: false);
        }
    }

    // ----------------------------------------------------------------- helpers

    /// <summary>Relative identifier (last SID component) of the entry's objectSid, or -1 if unavailable.</summary>
    private static int GetRidFromSid(DirectoryEntry entry)
    {
        try
        {
            var v = entry.Properties["objectSid"];
            // A binary SID carries an 8-byte header before its sub-authorities, so shorter values
            // are treated as unknown.
            if (v.Count == 0 || v.Value is not byte[] sidBytes || sidBytes.Length < 8) return -1;

            string sid = new SecurityIdentifier(sidBytes, 0).Value;
            // The RID is the last dash-separated part of the string form: for S-1-5-21-1-2-3-1104
            // it is 1104. A string whose last part does not parse as an int falls through to -1.
            int dash = sid.LastIndexOf('-');
            if (dash >= 0 && int.TryParse(sid[(dash + 1)..], out int rid))
                return rid;
        }
        catch
        {
            // Unreadable SID: treated as unknown.
        }

        return -1;
    }

    /// <summary>
    /// Deletes a just-created object after a failed step. Errors are swallowed so that the caller's
    /// original failure is what gets returned.
    /// </summary>
    private static void TryDeleteTreeBestEffort(DirectoryEntry entry)
    {
        try
        {
            entry.DeleteTree();
            entry.CommitChanges();
        }
        catch
        {
            // Best-effort cleanup.
        }
    }

    /// <summary>
    /// Returns a new entry bound to the domain's default naming context, and the caller owns and
    /// disposes it. If RootDSE yields no value, the thrown ActiveDirectoryObjectNotFoundException
    /// reaches HandleAsync as NOT_DOMAIN_JOINED.
    /// </summary>
    private static DirectoryEntry GetDefaultDomainRoot()
    {
        // Uses RootDSE to find the default naming context (e.g. DC=corp,DC=example,DC=com).
        using var rootDse = new DirectoryEntry("LDAP://RootDSE");
        string naming = rootDse.Properties["defaultNamingContext"]?.Value?.ToString()
            ?? throw new ActiveDirectoryObjectNotFoundException("Unable to determine defaultNamingContext from RootDSE");
        return new DirectoryEntry($"LDAP://{naming}");
    }

    /// <summary>
    /// Turns one search row into the summary DTO, choosing null where an attribute is absent so
    /// that JsonOpts leaves the field out.
    /// </summary>
    private static AdObjectDto MapSearchResult(SearchResult sr, string hintType)
    {
        // S returns the first value as a string, or an empty string when the attribute is absent.
        // L accepts a long, an int or numeric text, and yields 0 otherwise.
        string S(string name) => sr.Properties[name] is { Count: > 0 } p ? p[0]?.ToString() ?? "" : "";
        long L(string name) => sr.Properties[name] is { Count: > 0 } p
            ? p[0] is long l ? l : p[0] is int i ? (long)i : long.TryParse(p[0]?.ToString(), out long parsed) ? parsed : 0
            : 0L;

        // An absent userAccountControl reads as 0, which the DTO below uses to leave Enabled null
        // for objects without the attribute.
        int uac = (int)L("userAccountControl");
        long pwdLast = L("pwdLastSet");
        long lockout = L("lockoutTime");
        AdOps.AccountFlags flags = AdOps.DecodeUac(uac, pwdLast);

        // Use objectClass from the result to determine type (more accurate than hint).
        string type = hintType;
        var objClasses = sr.Properties["objectClass"];
        if (objClasses.Count > 0)
        {
            // Class names are lowercased into a set, so the tests below do not depend on case or
            // on the order of the values.
            var classes = Enumerable.Range(0, objClasses.Count).Select(i => objClasses[i]?.ToString()?.ToLowerInvariant() ?? "").ToHashSet();
            // Computer objects also list user and person, so they are excluded from the user test.
            // The remaining classes are tested in this order, and hintType is kept when none match.
            if (classes.Contains("user") && classes.Contains("person") && !classes.Contains("computer")) type = "user";
            else if (classes.Contains("computer")) type = "computer";
            else if (classes.Contains("group")) type = "group";
            else if (classes.Contains("organizationalunit")) type = "ou";
        }

        long lastLogonFt = L("lastLogonTimestamp");
        string? lastLogon = null;
        // lastLogonTimestamp is a FILETIME count of 100-nanosecond ticks since 1601, and zero
        // means never recorded. Values too large for DateTime throw and leave the field null.
        if (lastLogonFt > 0)
        {
            try { lastLogon = DateTime.FromFileTimeUtc(lastLogonFt).ToString("o"); }
            catch { /* implausible FILETIME: leave null */ }
        }

        string dn = S("distinguishedName");

        // Name falls back to cn when name is empty. In search results Locked is either true or
        // omitted, never false.
        return new AdObjectDto(
            Dn: dn,
            Sam: S("sAMAccountName"),
            Name: S("name").Length > 0 ? S("name") : S("cn"),
            DisplayName: S("displayName"),
            Type: type,
            Enabled: uac != 0 ? flags.Enabled : null,
            Locked: lockout > 0 ? true : null,
            LastLogon: lastLogon,
            Email: S("mail").Length > 0 ? S("mail") : null,
            Ou: GetParentOu(dn),
            Description: S("description").Length > 0 ? S("description") : null);
    }

    /// <summary>Convert a raw directory DN string into an <see cref="AdGroupMemberDto"/>.</summary>
    private static AdGroupMemberDto ResolveMemberDn(string dn)
    {
        string displayName = string.Empty;
        // The display name is the CN text up to the first comma: CN=Alice,OU=Staff,DC=corp gives
        // Alice. A DN that does not start with CN= gets a null name, and Sam and Type stay null
        // because no lookup is done.
        if (dn.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
        {
            int comma = dn.IndexOf(',');
            displayName = comma > 0 ? dn[3..comma] : dn[3..];
        }

        return new AdGroupMemberDto(
            Dn: dn,
            Sam: null,
            Name: displayName.Length > 0 ? displayName : null,
            Type: null);
    }

    /// <summary>
    /// The parent is everything after the first comma: CN=Alice,OU=Staff,DC=corp gives
    /// OU=Staff,DC=corp. An empty DN, or one without a comma, gives null.
    /// </summary>
    private static string? GetParentOu(string dn)
    {
        if (string.IsNullOrEmpty(dn)) return null;
        int comma = dn.IndexOf(',');
        return comma > 0 ? dn[(comma + 1)..] : null;
    }

    /// <summary>
    /// Returns the first value as a string, and an empty string rather than null when the attribute
    /// has no values or a null value.
    /// </summary>
    private static string? GetStringProp(DirectoryEntry entry, string name)
    {
        var v = entry.Properties[name];
        return v.Count > 0 ? (v.Value?.ToString() ?? "") : "";
    }

    /// <summary>
    /// Accepts a boxed int or numeric text. Absent or unparsable values give 0, so callers cannot
    /// tell a missing attribute from a zero one.
    /// </summary>
    private static int GetInt32Prop(DirectoryEntry entry, string name)
    {
        var v = entry.Properties[name];
        if (v.Count == 0) return 0;
        object? raw = v.Value;
        return raw is int i ? i : (int.TryParse(raw?.ToString(), out int parsed) ? parsed : 0);
    }

    /// <summary>
    /// Same conversion as GetInt32Prop widened to long, and it also accepts a boxed int.
    /// </summary>
    private static long GetInt64Prop(DirectoryEntry entry, string name)
    {
        var v = entry.Properties[name];
        if (v.Count == 0) return 0L;
        object? raw = v.Value;
        return raw is long l ? l : (raw is int i ? (long)i : (long.TryParse(raw?.ToString(), out long parsed) ? parsed : 0L));
    }

    /// <summary>
    /// Copies every value of a multi-valued attribute, mapping null values to empty strings; an
    /// absent attribute gives an empty array.
    /// </summary>
    private static string[] GetStringArray(DirectoryEntry entry, string name)
    {
        var v = entry.Properties[name];
        if (v.Count == 0) return Array.Empty<string>();
        var arr = new string[v.Count];
        for (int i = 0; i < v.Count; i++) arr[i] = v[i]?.ToString() ?? "";
        return arr;
    }

    /// <summary>
    /// Formats lastLogonTimestamp as a round-trip ISO 8601 UTC string, or returns null when it is
    /// unset or outside DateTime's range.
    /// </summary>
    private static string? GetLastLogonString(DirectoryEntry entry)
    {
        long ft = GetInt64Prop(entry, "lastLogonTimestamp");
        if (ft <= 0) return null;
        try { return DateTime.FromFileTimeUtc(ft).ToString("o"); }
        catch { return null; }
    }

    /// <summary>
    /// Two passes make the answer independent of the order of the objectClass values. Computer,
    /// group and OU win over user, because computer objects also list user, and anything else is
    /// unknown.
    /// </summary>
    private static string InferType(DirectoryEntry entry)
    {
        var objClasses = entry.Properties["objectClass"];
        for (int i = 0; i < objClasses.Count; i++)
        {
            switch (objClasses[i]?.ToString()?.ToLowerInvariant())
            {
                case "computer": return "computer";
                case "group": return "group";
                case "organizationalunit": return "ou";
            }
        }

        for (int i = 0; i < objClasses.Count; i++)
            if (objClasses[i]?.ToString()?.ToLowerInvariant() == "user")
                return "user";

        return "unknown";
    }

    /// <summary>Detect an AD COM access-denied by either the standard HRESULT or the
    /// AD-specific ExtendedError field.</summary>
    private static bool IsAccessDenied(COMException ex)
    {
        // Standard COM E_ACCESSDENIED (0x80070005)
        if (ex.ErrorCode == -2147024891) return true;
        // DirectoryServicesCOMException.ExtendedError = Win32 error code from Active Directory.
        if (ex is DirectoryServicesCOMException dsce && dsce.ExtendedError == 0x00000005)
            return true;
        return false;
    }

    /// <summary>Detect object-not-found by COM/AD error code rather than message text.
    /// Covers HRESULT 0x80072030 and ExtendedError 2.</summary>
    private static bool IsNotFound(COMException ex)
    {
        // The HRESULT is checked first. The ExtendedError test applies only to
        // DirectoryServicesCOMException, since a plain COMException unwrapped from a late-bound
        // call has no such field.
        if (ex.ErrorCode == unchecked((int)0x80072030)) return true; // no such object
        return ex is DirectoryServicesCOMException dsce && dsce.ExtendedError == 2;
    }

    /// <summary>Detect AD password-policy rejection by error code only: HRESULT 0x800708C5, or
    /// ExtendedError 1325 / 1315. Raw exception text matching is deliberately not used.</summary>
    private static bool IsPasswordPolicy(COMException ex)
    {
        // Accepts both the plain COMException unwrapped from SetPassword and the
        // DirectoryServicesCOMException raised by a commit.
        if (ex.ErrorCode == unchecked((int)0x800708C5)) return true;
        return ex is DirectoryServicesCOMException dsce &&
               (dsce.ExtendedError == 1325 || dsce.ExtendedError == 1315);
    }

    /// <summary>Detect "already exists": HRESULT 0x80071392 or 0x80072071, or ExtendedError 8305.</summary>
    private static bool IsAlreadyExists(COMException ex)
    {
        if (ex.ErrorCode == unchecked((int)0x80071392)) return true;  // object already exists
        if (ex.ErrorCode == unchecked((int)0x80072071)) return true;  // directory name already exists
        return ex is DirectoryServicesCOMException dsce &&
               dsce.ExtendedError == 8305;
    }

    /// <summary>Truncate likely DN-containing AD error messages to limit information leakage.</summary>
    private static string ScrubAdError(string msg)
    {
        // If the message is short enough, return it; otherwise truncate to avoid leaking DN paths.
        if (msg.Length <= 256) return msg;
        // A 300-character message comes back as its first 256 characters, and shorter messages are
        // unchanged.
        return msg[..256];
    }
}
