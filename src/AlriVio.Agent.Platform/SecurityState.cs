/*
 * Immutable positional records describe a host's security posture, with SecurityState grouping the
 * firewall, antivirus, encryption, integrity, license and account-security parts into one
 * value-equal snapshot.
 */
using System;
using System.Collections.Generic;

namespace AlriVio.Agent.Platform;

/// <summary>
/// Host security posture snapshot carrying the reported state.
/// </summary>
public sealed record SecurityState(
    FirewallState Firewall,
    AntivirusState Antivirus,
    EncryptionState Encryption,
    PlatformIntegrityState Integrity,
    OsLicenseState License,
    AccountSecurityState AccountSecurity);

/// <summary>
/// StealthMode and RuleCount are nullable, so an unreported value stays distinct from false or
/// zero.
/// </summary>
public sealed record FirewallState(
    bool Enabled,
    string ProductName,
    bool? StealthMode,
    int? RuleCount,
    string DefaultPolicy);

/// <summary>
/// Installed, Enabled and UpToDate are separate flags, so an installed but disabled product can be
/// expressed.
/// </summary>
public sealed record AntivirusState(
    bool Installed,
    bool Enabled,
    bool UpToDate,
    string ProductName,
    string EngineVersion,
    int? SignatureAgeDays,
    DateTime? LastScanUtc);

/// <summary>
/// Enabled is stored separately and is not derived from EncryptedVolumes.
/// </summary>
public sealed record EncryptionState(
    bool Enabled,
    string Method,
    IReadOnlyList<string> EncryptedVolumes);

/// <summary>OS-level tamper-resistance posture (Gatekeeper/SIP/Secure Boot/RSR).</summary>
public sealed record PlatformIntegrityState(
    bool? GatekeeperEnabled,
    bool? SipEnabled,
    bool? SecureBootEnabled,
    bool? RapidSecurityResponseActive);

public sealed record OsLicenseState(
    bool Activated,
    string Edition,
    string Channel);
