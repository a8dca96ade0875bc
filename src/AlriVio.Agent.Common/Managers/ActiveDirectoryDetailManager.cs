/*
 * Immutable records that carry Active Directory object details, group membership entries and the
 * result of creating a user, with value equality from the record type.
 */
using System;
using System.DirectoryServices;
using System.Runtime.Versioning;
namespace AlriVio.Agent.Common.Managers;

#pragma warning disable CA1416

/// <summary>
/// The nullable flags and BadPwdCount let a field stay unknown instead of reading as false or zero.
/// </summary>
internal sealed record AdObjectDetailDto(
    string Dn,
    string Sam,
    string Name,
    string DisplayName,
    string Type,
    bool? Enabled,
    bool? Locked,
    bool? PasswordNeverExpires,
    bool? MustChangePassword,
    string LastLogon,
    string Email,
    string Ou,
    string Description,
    string WhenCreated,
    int? BadPwdCount,
    string[] MemberOf
);

internal sealed record AdGroupMemberDto(
    string Dn,
    string Sam,
    string Name,
    string Type
);

internal sealed record AdCreateUserResultDto(
    string Dn,
    string Sam
);
