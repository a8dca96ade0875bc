/*
 * Works out which mechanism sets Windows automatic update policy on this machine, and returns that
 * source with supporting details. Detect runs four probes in a fixed priority: domain Group
 * Policy, then MDM, then the local Registry.pol file, then values under the AU policy key. The
 * first probe that returns a result wins, and if every probe returns null the result has source
 * None and no details. The probes only read through the injected registry, domain-membership and
 * file-system abstractions and share no mutable state, so Detect can be called repeatedly.
 */
using AlriVio.Agent.Common.Platform;
using Microsoft.Win32;

namespace AlriVio.Agent.Common.Collectors;

public sealed class WindowsAutoUpdatePolicyDetector
{
    /// <summary>
    /// Each subkey under this root is treated as a GPO identifier, and its DSPath and DisplayName
    /// values describe that GPO.
    /// </summary>
    private const string HistoryRoot = @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Group Policy\History";
    private const string MdmUpdatePath = @"HKLM\SOFTWARE\Microsoft\PolicyManager\current\device\Update";
    private const string LocalPolPath = @"C:\Windows\System32\GroupPolicy\Machine\Registry.pol";
    private const string AuPolPathPrefix = @"Software\Policies\Microsoft\Windows\WindowsUpdate\AU";
    private const string AuRegistryPath = @"HKLM\SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU";

    /// <summary>
    /// Only these value names count as evidence of MDM update management; any other values under
    /// the MDM Update key are ignored.
    /// </summary>
    private static readonly string[] MdmAuMarkers = new[]
    {
        "AllowAutoUpdate",
        "SetAutoUpdateNotificationLevel",
        "AutoUpdatePolicy",
    };

    private readonly IRegistryAccessor _registry;
    private readonly IDomainMembershipQuery _domain;
    private readonly IFileSystem _fileSystem;

    public WindowsAutoUpdatePolicyDetector(IRegistryAccessor registry, IDomainMembershipQuery domain, IFileSystem fileSystem)
    {
        _registry = registry;
        _domain = domain;
        _fileSystem = fileSystem;
    }

    /// <summary>
    /// The order matters because an earlier source hides every later one. For example, a
    /// domain-joined machine with a matching GPO history entry and also MDM markers reports
    /// DomainGpo, with only GPO details.
    /// </summary>
    public PolicyDetectionResult Detect()
    {
        return TryDetectDomainGpo()
            ?? TryDetectMdm()
            ?? TryDetectLocalGpo()
            ?? TryDetectManualRegistry()
            ?? new PolicyDetectionResult(WindowsAutoUpdatePolicySource.None, null);
    }

    private PolicyDetectionResult? TryDetectManualRegistry()
    {
        if (!_registry.SubKeyExists(AuRegistryPath))
            return null;

        // A key that exists but holds no values counts as unmanaged, so Detect falls through to
        // None.
        var all = _registry.GetAllValues(AuRegistryPath);
        if (all.Count == 0)
            return null;

        // The values are copied into a new dictionary with case-insensitive keys, so callers can
        // look names up whatever their casing.
        return new PolicyDetectionResult(
            WindowsAutoUpdatePolicySource.ManualRegistry,
            new WindowsAutoUpdatePolicyDetails
            {
                RegistryValues = new Dictionary<string, object?>(all, StringComparer.OrdinalIgnoreCase),
            });
    }

    private PolicyDetectionResult? TryDetectLocalGpo()
    {
        // A null file system is not rejected by the constructor; here it skips this probe instead
        // of throwing.
        if (_fileSystem is null || !_fileSystem.FileExists(LocalPolPath))
            return null;

        IReadOnlyList<PolEntry> entries;
        // Only an InvalidDataException from parsing is treated as no local policy; any other
        // exception, including one from reading the file, propagates out of Detect.
        try
        {
            entries = RegistryPolParser.Parse(_fileSystem.ReadAllBytes(LocalPolPath));
        }
        catch (InvalidDataException)
        {
            return null;
        }

        // The prefix match is case-insensitive and also picks up entries in deeper subkeys under
        // AU.
        var auEntries = entries
            .Where(e => e.Keypath.StartsWith(AuPolPathPrefix, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (auEntries.Length == 0)
            return null;

        var summary = auEntries.Select(e =>
        {
            // A DWORD entry with at least four data bytes is shown as the unsigned integer in its
            // first four bytes, and any other entry shows "?". For example, a DWORD entry named X
            // with data 01 00 00 00 becomes "X=1" on little-endian Windows, while a string entry
            // named Y becomes "Y=?".
            var dwordStr = e.Type == RegistryPolParser.RegDword && e.Data.Length >= 4
                ? BitConverter.ToUInt32(e.Data, 0).ToString()
                : "?";
            return $"{e.ValueName}={dwordStr}";
        }).ToArray();

        return new PolicyDetectionResult(
            WindowsAutoUpdatePolicySource.LocalGpo,
            new WindowsAutoUpdatePolicyDetails { PolEntries = summary });
    }

    private PolicyDetectionResult? TryDetectMdm()
    {
        if (!_registry.SubKeyExists(MdmUpdatePath))
            return null;

        var all = _registry.GetAllValues(MdmUpdatePath);

        // Captured entries keep each marker's own spelling as the key; whether a differently cased
        // value name matches depends on the comparer of the dictionary that GetAllValues returns.
        var captured = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var marker in MdmAuMarkers)
        {
            if (all.TryGetValue(marker, out var v))
                captured[marker] = v;
        }

        // An Update key that holds none of the markers falls through to the local GPO probe.
        if (captured.Count == 0)
            return null;

        return new PolicyDetectionResult(
            WindowsAutoUpdatePolicySource.Mdm,
            new WindowsAutoUpdatePolicyDetails { MdmValues = captured });
    }

    private PolicyDetectionResult? TryDetectDomainGpo()
    {
        // A machine that is not domain-joined skips this probe even if GPO history entries exist.
        if (!_domain.IsDomainJoined) return null;
        if (!_registry.SubKeyExists(HistoryRoot)) return null;

        // The first GPO in enumeration order that is LDAP-sourced and has an AU subkey under its
        // Machine branch wins; later matches are never reported.
        foreach (var guid in _registry.EnumerateSubKeyNames(HistoryRoot))
        {
            var guidPath = HistoryRoot + "\\" + guid;
            var dsPath = _registry.GetValue(guidPath, "DSPath") as string;
            if (string.IsNullOrEmpty(dsPath)) continue;

            if (!dsPath.StartsWith("LDAP://", StringComparison.OrdinalIgnoreCase)) continue;

            var auPath = guidPath + @"\Machine\Software\Policies\Microsoft\Windows\WindowsUpdate\AU";
            if (!_registry.SubKeyExists(auPath)) continue;

            // If DisplayName is absent or not a string, GpoName is left null.
            var displayName = _registry.GetValue(guidPath, "DisplayName") as string;
            return new PolicyDetectionResult(
                WindowsAutoUpdatePolicySource.DomainGpo,
                new WindowsAutoUpdatePolicyDetails
                {
                    GpoName = displayName,
                    GpoGuid = guid,
                    DsPath = dsPath,
                    Domain = _domain.DnsDomain,
                });
        }

        return null;
    }
}
