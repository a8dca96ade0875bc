using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Alrivio.Agent.V1;

namespace AlriVio.Agent.Common.Managers;

/// <summary>
/// Registry viewer/editor behind <see cref="CommandEnvelope.CommandOneofCase.RegistryOp"/>.
///
/// <para>Every op opens its hive through <see cref="RegistryKey.OpenBaseKey"/> with the requested
/// <see cref="RegistryView"/>.</para>
///
/// <para><b>Wire results are JSON via <c>result_json</c>.</b> Export builds a UTF-16LE <c>.reg</c> file with a BOM and
/// carries it back as base64; <c>size_bytes</c> reports the raw length. Above 1 MiB the data is left out and
/// <c>overSize</c> is set instead.</para>
///
/// <para><b>Enumerate</b> caps at 5000 entries total (values + subkeys) per request and truncates gracefully with
/// <c>"truncated": true</c> rather than failing. Values come first, then subkeys.</para>
///
/// <para><b>Search</b> walks the subtree up to <c>maxDepth</c> (default 8), caps at 500 results, 20 s wall time, and reports
/// <c>"truncated"</c> when any cap is hit. Matching is case-insensitive and covers value names, value data (encoded
/// as the same string Enumerate uses) and subkey names.</para>
/// </summary>
public sealed class RegistryOpHandler : ICommandHandler
{
    private readonly Logger _log;

    public IReadOnlyCollection<string> Capabilities { get; } = new[] { "registry.read", "registry.write", "registry.delete" };

    public CommandEnvelope.CommandOneofCase Case => CommandEnvelope.CommandOneofCase.RegistryOp;

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public RegistryOpHandler(Logger log) => _log = log;

    public Task<HandlerOutcome> HandleAsync(CommandEnvelope envelope, CancellationToken ct)
    {
        var req = envelope.RegistryOp;
        // A null op becomes an empty string, so it falls through to the "Unknown op" branch
        // instead of failing inside the switch.
        var op = req.Op ?? string.Empty;
        var view = RegistryOps.MapView(req.View);
        _log.Agent($"[Registry] op={op} view={req.View}");

        // Arguments are parsed before any registry access, so a malformed request never opens a
        // hive.
        if (!RegistryOps.TryParseArgs(req.ArgsJson, out var argsEl))
            return Task.FromResult(HandlerOutcome.Fail("INVALID_ARGS", "args_json is missing or not a JSON object"));

        var hiveStr = RegistryOps.GetString(argsEl, "hive");
        if (!RegistryOps.TryMapHive(hiveStr, out var hive))
            return Task.FromResult(HandlerOutcome.Fail("INVALID_HIVE", $"Unknown hive '{hiveStr}'"));

        // An empty path means the hive root for every op; create_key and delete_key reject it
        // themselves.
        var path = RegistryOps.GetString(argsEl, "path"); // "" = hive root

        try
        {
            // Each branch runs synchronously; the Task wrapper exists only to satisfy the handler
            // interface.
            var outcome = op switch
            {
                "enumerate"    => Enumerate(hive, view, path),
                "search"       => Search(hive, view, path, argsEl, ct),
                "export"       => Export(hive, view, path),
                "set_value"    => SetValue(hive, view, path, argsEl),
                "create_key"   => CreateKey(hive, view, path),
                "delete_value" => DeleteValue(hive, view, path, argsEl),
                "delete_key"   => DeleteKey(hive, view, path),
                _              => HandlerOutcome.Fail("INVALID_ARGS", $"Unknown op '{op}'")
            };
            return Task.FromResult(outcome);
        }
        catch (UnauthorizedAccessException un)
        {
            return Task.FromResult(HandlerOutcome.Fail("ACCESS_DENIED", un.Message));
        }
        catch (SecurityException se)
        {
            return Task.FromResult(HandlerOutcome.Fail("ACCESS_DENIED", se.Message));
        }
        catch (FormatException fe)
        {
            return Task.FromResult(HandlerOutcome.Fail("INVALID_ARGS", fe.Message));
        }
        catch (OverflowException oe)
        {
            return Task.FromResult(HandlerOutcome.Fail("INVALID_ARGS", oe.Message));
        }
        catch (OperationCanceledException)
        {
            return Task.FromResult(HandlerOutcome.Fail("CANCELLED", "Operation cancelled"));
        }
        catch (Exception ex)
        {
            _log.Warning($"[Registry] op={op} unexpected error: {ex.Message}");
            return Task.FromResult(HandlerOutcome.Fail("REGISTRY_ERROR", ex.Message));
        }
    }

    // ------------------------------------------------------------- enumerate

    private HandlerOutcome Enumerate(RegistryHive hive, RegistryView view, string path)
    {
        using var baseKey = RegistryKey.OpenBaseKey(hive, view);
        // When path is empty, key and baseKey are the same object and both usings dispose it; the
        // second dispose is a no-op.
        using var key = string.IsNullOrEmpty(path) ? baseKey : baseKey.OpenSubKey(path, writable: false);
        if (key is null) return HandlerOutcome.Fail("PATH_NOT_FOUND", $"Subkey not found: {path}");

        var subkeys = new List<string>();
        var values = new List<RegistryValueDto>();
        var truncated = false;
        var total = 0;

        // Unnamed value gets a dedicated DTO row so the UI can show "(Default)" - never dropped, even under truncation.
        var defaultVal = key.GetValue(string.Empty, defaultValue: null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        // A key with no default value still yields an empty REG_SZ row, so the first entry is
        // always the default row.
        if (defaultVal is null)
            values.Add(new RegistryValueDto(string.Empty, "REG_SZ", string.Empty, notSet: true)); // key has no default value set
        else
        {
            var defaultKind = key.GetValueKind(string.Empty);
            values.Add(new RegistryValueDto(string.Empty, RegistryOps.KindToTypeString(defaultKind),
                RegistryOps.EncodeData(defaultVal, defaultKind)));
        }
        // The default row counts toward the 5000 cap, so at most 4999 named values and subkeys
        // follow it.
        total++;

        foreach (var name in key.GetValueNames())
        {
            if (name.Length == 0) continue; // skip unnamed again - already handled above
            // The cap is checked before adding, so exactly 5000 entries are returned when
            // truncation happens.
            if (total >= 5000) { truncated = true; break; }
            var kind = key.GetValueKind(name);
            var raw = key.GetValue(name, defaultValue: null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            values.Add(new RegistryValueDto(name, RegistryOps.KindToTypeString(kind), RegistryOps.EncodeData(raw, kind)));
            total++;
        }

        // Subkeys are skipped entirely once values hit the cap, which keeps the "values first"
        // ordering meaningful.
        if (!truncated)
        {
            foreach (var sub in key.GetSubKeyNames())
            {
                if (total >= 5000) { truncated = true; break; }
                subkeys.Add(sub);
                total++;
            }
        }

        var result = new { subkeys, values, truncated };
        return HandlerOutcome.OkWithResult(JsonSerializer.Serialize(result, JsonOpts));
    }

    // ------------------------------------------------------------------ search

    private sealed record SearchMatch(string keyPath, string name, string type, string data);

    private HandlerOutcome Search(RegistryHive hive, RegistryView view, string path, JsonElement args, CancellationToken ct)
    {
        var query = RegistryOps.GetString(args, "query");
        if (string.IsNullOrEmpty(query))
            return HandlerOutcome.Fail("INVALID_ARGS", "search requires a non-empty 'query'");
        // maxDepth 0 searches only the start key's values; subkey names are neither matched nor
        // walked.
        var maxDepth = RegistryOps.GetInt(args, "maxDepth", 8);

        using var baseKey = RegistryKey.OpenBaseKey(hive, view);
        using var start = string.IsNullOrEmpty(path) ? baseKey : baseKey.OpenSubKey(path, writable: false);
        if (start is null) return HandlerOutcome.Fail("PATH_NOT_FOUND", $"Subkey not found: {path}");

        var results = new List<SearchMatch>();
        var truncated = false;
        var sw = Stopwatch.StartNew();

        // Stack of (openKey, fullKeyPath, depth). Children opened inside the loop are tracked in disposeList and
        // disposed by the finally below, even when the walk stops early (truncation/time cap/cancellation).
        var stack = new Stack<(RegistryKey key, string rel, int depth)>();
        stack.Push((start, path, 0));
        // The start key is deliberately not added here, so it is not disposed twice by the finally
        // and its using.
        var disposeList = new List<RegistryKey> { }; // the root is disposed by its using; loop-opened children are added & disposed
        try
        {
            while (stack.Count > 0)
            {
                // Cancellation and the two caps are checked once per key; a single key with many
                // values is bounded only by the 500-result check inside its loop.
                if (ct.IsCancellationRequested) throw new OperationCanceledException(ct);
                if (sw.ElapsedMilliseconds > 20000) { truncated = true; break; }
                if (results.Count >= 500) { truncated = true; break; }

                // Depth-first through a stack, so results are not in tree order and the
                // last-pushed child is visited first.
                var (curKey, curPath, depth) = stack.Pop();

                // --- values ---
                try
                {
                    foreach (var vName in curKey.GetValueNames())
                    {
                        if (results.Count >= 500) { truncated = true; break; }
                        var vKind = curKey.GetValueKind(vName);
                        // Data is encoded before matching, so binary and numeric values are
                        // searched in the same text form Enumerate shows.
                        var vData = RegistryOps.EncodeData(curKey.GetValue(vName, null, RegistryValueOptions.DoNotExpandEnvironmentNames), vKind);
                        if (Contains(vName, query) || Contains(vData, query))
                            results.Add(new SearchMatch(curPath, vName, RegistryOps.KindToTypeString(vKind), vData));
                    }
                }
                catch (SecurityException)      { /* inaccessible key - skip silently */ }
                catch (UnauthorizedAccessException) { /* inaccessible key - skip silently */ }
                // A result-cap break inside the value loop must also stop the outer walk, or the
                // next iteration would re-check needlessly and skip subkeys inconsistently.
                if (truncated) break;

                // --- subkeys: match by name, and recurse if depth allows ---
                if (depth >= maxDepth) continue;
                string[] subNames;
                try { subNames = curKey.GetSubKeyNames(); }
                catch (SecurityException) { continue; }
                catch (UnauthorizedAccessException) { continue; }

                foreach (var child in subNames)
                {
                    if (results.Count >= 500) { truncated = true; break; }
                    // Paths are relative to the hive, not to the search start, because curPath
                    // begins as the requested path.
                    var childPath = string.IsNullOrEmpty(curPath) ? child : curPath + @"\" + child;
                    // A subkey-name match has empty name, type and data; clients tell it apart
                    // from a value match by that.
                    if (Contains(child, query)) results.Add(new SearchMatch(childPath, string.Empty /*name unused for subkeys*/, string.Empty, string.Empty));

                    RegistryKey? childKey = null;
                    try { childKey = curKey.OpenSubKey(child, writable: false); }
                    catch (SecurityException)      { /* inaccessible - skip */ }
                    catch (UnauthorizedAccessException) { /* inaccessible - skip */ }
                    if (childKey is not null)
                    {
                        // Every opened child is tracked before pushing, so keys still on the stack
                        // when the walk stops are disposed too.
                        disposeList.Add(childKey);
                        stack.Push((childKey, childPath, depth + 1));
                    }
                }
            }
            var resultArr = new { results, truncated };
            return HandlerOutcome.OkWithResult(JsonSerializer.Serialize(resultArr, JsonOpts));
        }
        finally
        {
            foreach (var k in disposeList) k.Dispose();
        }
    }

    /// <summary>Case-insensitive substring test; empty haystack never matches (so empty key names are fine).</summary>
    private static bool Contains(string haystack, string needle)
        => !string.IsNullOrEmpty(haystack) && haystack.Contains(needle, StringComparison.OrdinalIgnoreCase);

    // ---------------------------------------------------------------- export

    /// <summary><c>.reg</c> export: a UTF-16LE file with BOM ("FF FE") and a CRLF-terminated body - Registry-editor
    /// standard. The whole file is base64'd into <c>result_json.data</c>; <c>size_bytes</c> is the decoded byte length.</summary>
    private HandlerOutcome Export(RegistryHive hive, RegistryView view, string path)
    {
        using var baseKey = RegistryKey.OpenBaseKey(hive, view);
        using var key = string.IsNullOrEmpty(path) ? baseKey : baseKey.OpenSubKey(path, writable: false);
        if (key is null) return HandlerOutcome.Fail("PATH_NOT_FOUND", $"Subkey not found: {path}");

        var hivePrefix = HivePrefix(hive);

        var sb = new StringBuilder();
        sb.Append("Windows Registry Editor Version 5.00").Append("\r\n");
        // The whole subtree is built in memory before the size check, so a large tree costs full
        // memory even when its data is then dropped.
        ExportKeyRecursive(key, hivePrefix, path, sb);

        // Encode to UTF-16LE with the BOM the Registry Editor will not import without.
        var body = Encoding.Unicode.GetBytes(sb.ToString());
        // Two extra bytes hold the UTF-16LE BOM; Encoding.Unicode.GetBytes does not emit one.
        var bytes = new byte[body.Length + 2];
        bytes[0] = 0xFF;
        bytes[1] = 0xFE;
        Array.Copy(body, 0, bytes, 2, body.Length);

        // The size includes the BOM. For example a 1,048,575-byte body becomes 1,048,577 bytes and
        // is marked oversize.
        var size = (long)bytes.Length;
        if (size > 1048576)
        {
            // With WhenWritingNull, the null data property is omitted from the JSON rather than
            // written as null.
            var oversize = new { data = (string)null!, size_bytes = size, overSize = true };
            return HandlerOutcome.OkWithResult(JsonSerializer.Serialize(oversize, JsonOpts));
        }

        var payload = new { data = Convert.ToBase64String(bytes), size_bytes = size };
        return HandlerOutcome.OkWithResult(JsonSerializer.Serialize(payload, JsonOpts));
    }

    /// <summary>Writes one key's header, its values, then recurses its subkeys (opening each via OpenSubKey - avoids
    /// holding every subkey open just to walk the tree). Unnamed default value is emitted as <c>@=...</c>.</summary>
    private static void ExportKeyRecursive(RegistryKey key, string hivePrefix, string relPath, StringBuilder sb)
    {
        var header = string.IsNullOrEmpty(relPath) ? hivePrefix : hivePrefix + @"\" + relPath;
        sb.Append("\r\n").Append('[').Append(header).Append("]\r\n");

        var defaultVal = key.GetValue(string.Empty, defaultValue: null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        // The default value is emitted only when set, unlike Enumerate, which always shows a
        // default row.
        if (defaultVal is not null)
        {
            var defaultKind = key.GetValueKind(string.Empty);
            sb.Append(RegistryOps.FormatRegValueLine(string.Empty, defaultKind, defaultVal)).Append("\r\n");
        }

        foreach (var name in key.GetValueNames())
        {
            // The unnamed value is already written above as "@="; this skips it a second time.
            if (name.Length == 0) continue;
            var kind = key.GetValueKind(name);
            var raw = key.GetValue(name, defaultValue: null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            sb.Append(RegistryOps.FormatRegValueLine(name, kind, raw)).Append("\r\n");
        }

        foreach (var sub in key.GetSubKeyNames())
        {
            RegistryKey? subKey = null;
            try { subKey = key.OpenSubKey(sub, writable: false); }
            catch (SecurityException)      { continue; /* inaccessible - skip */ }
            catch (UnauthorizedAccessException) { continue; /* inaccessible - skip */ }
            // OpenSubKey returns null if the subkey vanished between listing and opening; it is
            // skipped, not treated as an error.
            if (subKey is null) continue;
            using (subKey)
            {
                var childRel = string.IsNullOrEmpty(relPath) ? sub : relPath + @"\" + sub;
                ExportKeyRecursive(subKey, hivePrefix, childRel, sb);
            }
        }
    }

    /// <summary>
    /// Unlisted hives fall back to HKEY_LOCAL_MACHINE, so the export header would name that hive.
    /// </summary>
    public static string HivePrefix(RegistryHive hive) => hive switch
    {
        RegistryHive.LocalMachine => "HKEY_LOCAL_MACHINE",
        RegistryHive.CurrentUser  => "HKEY_CURRENT_USER",
        RegistryHive.ClassesRoot  => "HKEY_CLASSES_ROOT",
        RegistryHive.Users        => "HKEY_USERS",
        RegistryHive.CurrentConfig => "HKEY_CURRENT_CONFIG",
        _ => "HKEY_LOCAL_MACHINE"
    };

    // -------------------------------------------------------------- set_value

    private HandlerOutcome SetValue(RegistryHive hive, RegistryView view, string path, JsonElement args)
    {
        var typeStr = RegistryOps.GetString(args, "type");
        if (!RegistryOps.TryParseKind(typeStr, out var kind))
            return HandlerOutcome.Fail("INVALID_ARGS", $"Unknown value type '{typeStr}'");
        var name = RegistryOps.GetString(args, "name"); // "" = default value
        // Data is decoded before the key is opened or created, so bad data fails without creating
        // the key.
        var data = RegistryOps.DecodeData(RegistryOps.GetString(args, "data"), kind);

        using var baseKey = RegistryKey.OpenBaseKey(hive, view);
        using var key = string.IsNullOrEmpty(path)
            ? baseKey.OpenSubKey(string.Empty, writable: true)     // root key of the hive/view - still put the value there, Registry Editor does the same
            : baseKey.CreateSubKey(path, writable: true);          // opens the key if it already exists
        if (key is null) return HandlerOutcome.Fail("PATH_NOT_FOUND", $"Could not open/create key: {path}");

        key.SetValue(name, data, kind);
        return HandlerOutcome.OkWithResult("{\"ok\":true}");
    }

    // --------------------------------------------------------------- create_key

    private HandlerOutcome CreateKey(RegistryHive hive, RegistryView view, string path)
    {
        if (string.IsNullOrEmpty(path))
            return HandlerOutcome.Fail("INVALID_ARGS", "create_key requires a non-empty 'path'");
        using var baseKey = RegistryKey.OpenBaseKey(hive, view);
        using var key = baseKey.CreateSubKey(path, writable: true);
        if (key is null) return HandlerOutcome.Fail("PATH_NOT_FOUND", $"Could not create key: {path}");
        return HandlerOutcome.OkWithResult("{\"ok\":true}");
    }

    // ---------------------------------------------------------------- delete_value

    private HandlerOutcome DeleteValue(RegistryHive hive, RegistryView view, string path, JsonElement args)
    {
        var name = RegistryOps.GetString(args, "name");
        using var baseKey = RegistryKey.OpenBaseKey(hive, view);
        using var key = string.IsNullOrEmpty(path)
            ? baseKey.OpenSubKey(string.Empty, writable: true)
            : baseKey.OpenSubKey(path, writable: true);
        if (key is null) return HandlerOutcome.Fail("PATH_NOT_FOUND", $"Subkey not found: {path}");

        // The default value is exempt from the not-found check; deleting an unset default returns
        // ok.
        if (key.GetValue(name, defaultValue: null, RegistryValueOptions.DoNotExpandEnvironmentNames) is null && name.Length != 0)
            return HandlerOutcome.Fail("VALUE_NOT_FOUND", $"Value not found: {name}");

        key.DeleteValue(name, throwOnMissingValue: false);
        return HandlerOutcome.OkWithResult("{\"ok\":true}");
    }

    // ---------------------------------------------------------------- delete_key

    private HandlerOutcome DeleteKey(RegistryHive hive, RegistryView view, string path)
    {
        if (string.IsNullOrEmpty(path))
            return HandlerOutcome.Fail("INVALID_ARGS", "delete_key requires a non-empty 'path'");
        using var baseKey = RegistryKey.OpenBaseKey(hive, view);
        // DeleteSubKeyTree is called with throwOnMissingSubKey false, so this check is what turns
        // a missing path into PATH_NOT_FOUND.
        using (var parentCheck = baseKey.OpenSubKey(path, writable: false)) // confirms the subtree itself exists before a recursive delete
        {
            if (parentCheck is null) return HandlerOutcome.Fail("PATH_NOT_FOUND", $"Subkey not found: {path}");
        }
        baseKey.DeleteSubKeyTree(path, throwOnMissingSubKey: false);
        return HandlerOutcome.OkWithResult("{\"ok\":true}");
    }
}
