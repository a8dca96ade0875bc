/*
 * Prepares and checks directory (LDAP) inputs: query text is escaped and wrapped into per-type
 * search filters, userAccountControl and pwdLastSet values become account flags, DN strings get a
 * shape check, and built-in accounts are recognised by RID or name. The methods are static and
 * keep no mutable state; BuildSearchFilter relies on EscapeLdap for every query it embeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace AlriVio.Agent.Common.Managers;

/// <summary>
/// Cross-platform AD helpers: filter building, UAC flag decoding, DN
/// validation and protected-account detection.
/// </summary>
public static class AdOps
{
    /// <summary>
    /// Lookups ignore case, so "KRBTGT" or "guest" also match.
    /// </summary>
    private static readonly HashSet<string> ProtectedSamNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Administrator",
        "Guest",
        "krbtgt",
    };

    /// <summary>
    /// Escapes LDAP filter metacharacters per RFC 4515.
    /// </summary>
    public static string EscapeLdap(string s)
    {
        // Null or empty input comes back unchanged, so null stays null.
        if (string.IsNullOrEmpty(s)) return s;
        var sb = new System.Text.StringBuilder(s.Length + 8);
        foreach (var c in s)
        {
            // Each listed character becomes a backslash plus two hex digits, e.g. "a*b" becomes
            // "a\2ab", so query text cannot add wildcards or close filter groups.
            switch (c)
            {
                case '*':
                    sb.Append("\\2a");
                    break;
                case '(':
                    sb.Append("\\28");
                    break;
                case ')':
                    sb.Append("\\29");
                    break;
                case '\\':
                    sb.Append("\\5c");
                    break;
                case '\0':
                    sb.Append("\\00");
                    break;
                default:
                    sb.Append(c);
                    break;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Builds an LDAP filter for the given object type and query.
    /// Valid types: "user", "computer", "group", "ou".
    /// Returns a filter matching all objects of that type when query is null/empty.
    /// </summary>
    public static string BuildSearchFilter(string type, string query)
    {
        // A whitespace-only query counts as empty, and null is escaped as "", so neither reaches
        // the substring clauses.
        var empty = string.IsNullOrWhiteSpace(query);
        var escaped = EscapeLdap(query ?? "");

        // The type match is case-sensitive ("User" throws). A non-empty query is a substring match
        // across several attributes, e.g. "jo" for "user" yields (cn=*jo*), (sAMAccountName=*jo*)
        // and the rest inside an OR.
        return type switch
        {
            "user" => empty
                ? "(&(objectCategory=person)(objectClass=user))"
                : $"(&(objectCategory=person)(objectClass=user)(|(cn=*{escaped}*)(sAMAccountName=*{escaped}*)(displayName=*{escaped}*)(mail=*{escaped}*)))",
            "computer" => empty
                ? "(objectCategory=computer)"
                : $"(&(objectCategory=computer)(|(cn=*{escaped}*)(sAMAccountName=*{escaped}*)))",
            "group" => empty
                ? "(objectCategory=group)"
                : $"(&(objectCategory=group)(|(cn=*{escaped}*)(sAMAccountName=*{escaped}*)))",
            "ou" => empty
                ? "(objectCategory=organizationalUnit)"
                : $"(&(objectCategory=organizationalUnit)(|(ou=*{escaped}*)(name=*{escaped}*)))",
            _ => throw new ArgumentException($"Unknown AD object type '{type}'. Valid: user, computer, group, ou.")
        };
    }

    public record AccountFlags(bool Enabled, bool PasswordNeverExpires, bool MustChangePassword);

    public static AccountFlags DecodeUac(int uac, long pwdLastSet)
    {
        // uac 514 (0x202) has bit 0x2 set and gives Enabled false; 512 gives true.
        var enabled = (uac & 0x2) == 0;
        var pwdNeverExpires = (uac & 0x10000) != 0;
        // Only an exact zero pwdLastSet marks the password as needing a change.
        var mustChangePwd = pwdLastSet == 0;
        return new AccountFlags(enabled, pwdNeverExpires, mustChangePwd);
    }

    public static bool IsValidDn(string? dn)
    {
        if (string.IsNullOrWhiteSpace(dn)) return false;
        if (dn != dn.Trim()) return false;
        if (dn.Contains('/')) return false;
        if (!dn.Contains('=')) return false;
        // The pattern is not anchored, so it passes once any CN, OU, DC, O or UID attribute
        // appears anywhere.
        return Regex.IsMatch(dn, @"(,?\s*(CN|OU|DC|O|UID)=)", RegexOptions.IgnoreCase);
    }

    public static bool IsProtectedAccount(string? sam, int rid)
    {
        // RIDs 500 through 502 are protected whatever the name; otherwise the trimmed name is
        // checked.
        if (rid >= 500 && rid <= 502) return true;
        if (!string.IsNullOrWhiteSpace(sam) && ProtectedSamNames.Contains(sam.Trim())) return true;
        return false;
    }
}

/// <summary>
/// Flat description of a directory object.
/// </summary>
internal sealed record AdObjectDto(
    string Dn,
    string Sam,
    string Name,
    string DisplayName,
    string Type,
    bool? Enabled,
    bool? Locked,
    string LastLogon,
    string Email,
    string Ou,
    string Description);
