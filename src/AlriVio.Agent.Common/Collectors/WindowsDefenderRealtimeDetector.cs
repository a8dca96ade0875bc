/*
 * Determines which mechanism, if any, sets Defender real-time protection policy and returns it as
 * a PolicyDetectionResult. Detect runs four probes in priority order: domain GPO history, then MDM
 * policy values, then the local Registry.pol file, then values under the Defender real-time policy
 * key. It returns the first non-null result, or source None with null details. Probes read only
 * through the injected registry, domain and file-system abstractions, and the result reuses the
 * auto-update source enum and details type, filling different detail fields for each source.
 */
using AlriVio.Agent.Common.Platform;

namespace AlriVio.Agent.Common.Collectors;

public sealed class WindowsDefenderRealtimeDetector
{
    private const string HistoryRoot = @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Group Policy\History";
    private const string MdmDefenderPath = @"HKLM\SOFTWARE\Microsoft\PolicyManager\current\device\Defender";
    private const string LocalPolPath = @"C:\Windows\System32\GroupPolicy\Machine\Registry.pol";
    private const string DefenderRealtimePolPrefix = @"Software\Policies\Microsoft\Windows Defender\Real-Time Protection";
    private const string DefenderRealtimeRegistryPath = @"HKLM\SOFTWARE\Policies\Microsoft\Windows Defender\Real-Time Protection";

    /// <summary>
    /// If any of these names is present under the MDM Defender key, the machine counts as
    /// MDM-managed, and the values found are copied as they are.
    /// </summary>
    private static readonly string[] MdmDefenderMarkers = new[]
    {
        "AllowRealtimeMonitoring",
        "AllowBehaviorMonitoring",
        "AllowOnAccessProtection",
        "AllowIOAVProtection",
    };

    private readonly IRegistryAccessor _registry;
    private readonly IDomainMembershipQuery _domain;
    private readonly IFileSystem _fileSystem;

    public WindowsDefenderRealtimeDetector(IRegistryAccessor registry, IDomainMembershipQuery domain, IFileSystem fileSystem)
    {
        _registry = registry;
        _domain = domain;
        _fileSystem = fileSystem;
    }

    /// <summary>
    /// A later probe runs only when every earlier one returned null. For example, a Registry.pol
    /// entry under the real-time prefix is never reported on a machine where a qualifying domain
    /// GPO was found.
    /// </summary>
    public PolicyDetectionResult Detect()
    {
        return TryDetectDomainGpo()
            ?? TryDetectMdm()
            ?? TryDetectLocalGpo()
            ?? TryDetectManualRegistry()
            ?? new PolicyDetectionResult(WindowsAutoUpdatePolicySource.None, null);
    }

    private PolicyDetectionResult? TryDetectDomainGpo()
    {
        if (!_domain.IsDomainJoined) return null;
        if (!_registry.SubKeyExists(HistoryRoot)) return null;

        // Subkey names are used as GPO identifiers, and enumeration order decides which of several
        // qualifying GPOs is reported.
        foreach (var guid in _registry.EnumerateSubKeyNames(HistoryRoot))
        {
            var guidPath = HistoryRoot + "\\" + guid;
            var dsPath = _registry.GetValue(guidPath, "DSPath") as string;
            // An entry whose DSPath is missing, not a string or empty is skipped.
            if (string.IsNullOrEmpty(dsPath)) continue;

            if (!dsPath.StartsWith("LDAP://", StringComparison.OrdinalIgnoreCase)) continue;

            // A GPO qualifies only if its Machine branch contains the Defender real-time
            // protection subkey.
            var auPath = guidPath + @"\Machine\Software\Policies\Microsoft\Windows Defender\Real-Time Protection";
            if (!_registry.SubKeyExists(auPath)) continue;

            var displayName = _registry.GetValue(guidPath, "DisplayName") as string;
            // Domain comes from the membership query, not from the GPO history entry.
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

    private PolicyDetectionResult? TryDetectMdm()
    {
        if (!_registry.SubKeyExists(MdmDefenderPath))
            return null;

        var all = _registry.GetAllValues(MdmDefenderPath);

        // The keys are case-insensitive so consumers can look markers up whatever their casing. A
        // key whose values include none of the markers yields null.
        var captured = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var marker in MdmDefenderMarkers)
        {
            if (all.TryGetValue(marker, out var v))
                captured[marker] = v;
        }

        if (captured.Count == 0)
            return null;

        return new PolicyDetectionResult(
            WindowsAutoUpdatePolicySource.Mdm,
            new WindowsAutoUpdatePolicyDetails { MdmValues = captured });
    }

    private PolicyDetectionResult? TryDetectLocalGpo()
    {
        // A null file system or a missing Registry.pol skips local policy detection.
        if (_fileSystem is null || !_fileSystem.FileExists(LocalPolPath))
            return null;

        IReadOnlyList<PolEntry> entries;
        // A file that fails with InvalidDataException is treated as no local policy. Any other
        // exception escapes Detect, and through GetRealtimeState it ends as a logged null.
        try
        {
            entries = RegistryPolParser.Parse(_fileSystem.ReadAllBytes(LocalPolPath));
        }
        catch (InvalidDataException)
        {
            return null;
        }

        // Matching uses a case-insensitive key path prefix, so entries in subkeys below Real-Time
        // Protection are included too.
        var relevantEntries = entries
            .Where(e => e.Keypath.StartsWith(DefenderRealtimePolPrefix, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (relevantEntries.Length == 0)
            return null;

        var summary = relevantEntries.Select(e =>
        {
            // A DWORD entry with four or more data bytes shows its first four bytes as an unsigned
            // number; for example, data 01 00 00 00 gives "Name=1" on little-endian Windows. Other
            // types, or data shorter than four bytes, show "?".
            var dwordStr = e.Type == RegistryPolParser.RegDword && e.Data.Length >= 4
                ? BitConverter.ToUInt32(e.Data, 0).ToString()
                : "?";
            return $"{e.ValueName}={dwordStr}";
        }).ToArray();

        return new PolicyDetectionResult(
            WindowsAutoUpdatePolicySource.LocalGpo,
            new WindowsAutoUpdatePolicyDetails { PolEntries = summary });
    }

    private PolicyDetectionResult? TryDetectManualRegistry()
    {
        if (!_registry.SubKeyExists(DefenderRealtimeRegistryPath))
            return null;

        var all = _registry.GetAllValues(DefenderRealtimeRegistryPath);
        // A policy key that exists but is empty counts as unmanaged, which lets Detect return
        // None.
        if (all.Count == 0)
            return null;

        return new PolicyDetectionResult(
            WindowsAutoUpdatePolicySource.ManualRegistry,
            new WindowsAutoUpdatePolicyDetails
            {
                RegistryValues = new Dictionary<string, object?>(all, StringComparer.OrdinalIgnoreCase),
            });
    }
}
