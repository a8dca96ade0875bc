using System.DirectoryServices;
using System.Security.Principal;
using System.Text.Json;

namespace AlriVio.Agent.Common.Managers;

/// <summary>
/// Local Windows user helpers: name validation and account-flag decoding.
/// </summary>
public static class LocalUsersOps
{
    // ADS_USER_FLAG for userAccountControl (Active Directory Schema)
    public const int ADS_UF_ACCOUNTDISABLE     = 0x0002;
    public const int ADS_UF_LOCKOUT            = 0x0010;
    public const int ADS_UF_DONT_EXPIRE_PASSWD = 0x10000;

    // Local username rules enforced here:
    // - Cannot include: " / \ [ ] : ; | = , + * ? < > or a space
    // - Cannot contain control chars (0x00-0x1F, 0x7F)
    // - Cannot have leading or trailing whitespace
    // - Max 256 characters
    public static bool IsValidLocalName(string name)
    {
        if (string.IsNullOrEmpty(name)) return false;
        if (name.Length > 256) return false;
        // Rejects any leading or trailing whitespace, e.g. " bob" or "bob\t".
        if (name != name.Trim()) return false;
        foreach (var c in name)
        {
            // Control characters 0x00-0x1F and DEL are refused; characters above 0x7F are allowed.
            if (c <= 0x1F || c == 0x7F) return false;
            // The set includes a space, so embedded spaces are rejected as well as the listed
            // punctuation.
            if ("/\\,\" []:|=+*?<>;".IndexOf(c) >= 0) return false;
        }
        return true;
    }

    public static LocalUserFlags DecodeUserFlags(int flags)
    {
        // Each flag is tested independently, e.g. 0x10012 decodes as disabled, locked and password
        // never expires.
        var disabled = (flags & ADS_UF_ACCOUNTDISABLE) != 0;
        var locked = (flags & ADS_UF_LOCKOUT) != 0;
        var pwNeverExpires = (flags & ADS_UF_DONT_EXPIRE_PASSWD) != 0;
        return new(
            disabled: disabled,
            locked: locked,
            passwordNeverExpires: pwNeverExpires
        );
    }

    public record LocalUserFlags(bool disabled, bool locked, bool passwordNeverExpires);
}

internal sealed record LocalUserDto(
    string name,
    string fullName,
    string sid,
    bool disabled,
    bool locked,
    bool? passwordExpires,
    string description
);
