/*
 * Checks an update manifest's Ed25519 signature against a pinned public key. Verify parses the
 * JSON, requires signature and signingKeyId, refuses staging-scoped key ids unless the caller opts
 * in, and looks the key up in PinnedKeys. VerifyWithPubkey then checks lengths, rebuilds the bytes
 * the signer covered through CanonicalizeWithoutSignature, and runs NSec's Ed25519 verify. Every
 * rejection comes back as a VerifyResult with a readable reason rather than an exception.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using AlriVio.Agent.Updater.Models;
using NSec.Cryptography;

namespace AlriVio.Agent.Updater.Crypto;

public static class Ed25519Verifier
{
    /// <summary>
    /// Ok is true only with a null Reason; each failure path sets Reason to text naming the check
    /// that failed.
    /// </summary>
    public sealed record VerifyResult(bool Ok, string? Reason)
    {
        public static VerifyResult Success() => new(true, null);
        public static VerifyResult Failure(string reason) => new(false, reason);
    }

    /// <summary>
    /// Overload that never trusts staging-scoped key ids.
    /// </summary>
    public static VerifyResult Verify(string manifestJson)
        => Verify(manifestJson, allowStagingKeys: false);

    public static VerifyResult Verify(string manifestJson, bool allowStagingKeys)
    {
        UpdateManifest? m;
        // A JSON body of the literal null deserializes to null without throwing, which the check
        // below catches.
        try { m = JsonSerializer.Deserialize<UpdateManifest>(manifestJson); }
        catch (JsonException ex) { return VerifyResult.Failure($"manifest is not valid JSON: {ex.Message}"); }

        if (m is null) return VerifyResult.Failure("manifest is null");
        if (string.IsNullOrEmpty(m.Signature)) return VerifyResult.Failure("manifest has no signature field");
        if (string.IsNullOrEmpty(m.SigningKeyId)) return VerifyResult.Failure("manifest has no signingKeyId field");

        // Runs before the key lookup, so a staging key id is refused without the opt-in even if a
        // key is pinned for it.
        if (PinnedKeys.IsStagingScoped(m.SigningKeyId) && !allowStagingKeys)
            return VerifyResult.Failure($"signingKeyId '{m.SigningKeyId}' is a staging key but this host has not opted into staging-key trust");

        // Null covers an unknown id, an empty pinned entry, or a pinned value that is not valid
        // base64.
        var pub = PinnedKeys.TryGet(m.SigningKeyId);
        if (pub is null)
            return VerifyResult.Failure($"unknown signingKeyId '{m.SigningKeyId}' — agent has no pinned pubkey for it");

        return VerifyWithPubkey(m, pub);
    }

    public static VerifyResult VerifyWithPubkey(UpdateManifest manifest, byte[] pubkeyBytes)
    {
        // Length is checked before NSec import so a wrong-size key gives a specific reason instead
        // of an exception message.
        if (pubkeyBytes.Length != 32)
            return VerifyResult.Failure($"pubkey is {pubkeyBytes.Length} bytes — Ed25519 requires 32");

        byte[] sigBytes;
        try { sigBytes = Convert.FromBase64String(manifest.Signature!); }
        catch (FormatException) { return VerifyResult.Failure("signature is not valid base64"); }

        if (sigBytes.Length != 64)
            return VerifyResult.Failure($"signature is {sigBytes.Length} bytes — Ed25519 requires 64");

        // Reconstruct the byte string the server signed: the manifest JSON with the
        // `signature` field REMOVED, serialized with sorted keys and no whitespace.
        var signedBytes = Encoding.UTF8.GetBytes(CanonicalizeWithoutSignature(manifest));

        // Exceptions from key import or verification become a Failure result.
        try
        {
            var algo = SignatureAlgorithm.Ed25519;
            var pub = PublicKey.Import(algo, pubkeyBytes, KeyBlobFormat.RawPublicKey);
            var ok = algo.Verify(pub, signedBytes, sigBytes);
            return ok
                ? VerifyResult.Success()
                : VerifyResult.Failure("signature does not match pubkey over canonical manifest bytes");
        }
        catch (Exception ex)
        {
            return VerifyResult.Failure($"Ed25519 verify threw: {ex.Message}");
        }
    }

    /// <summary>
    /// Produces the canonical serialization of the manifest for signature
    /// verification: every field *except* <c>signature</c>, sorted by key
    /// (ordinal), serialized with no whitespace. Server signs the same shape.
    /// </summary>
    public static string CanonicalizeWithoutSignature(UpdateManifest m)
    {
        // Ordinal sorting fixes key order, e.g. channel, deltas, installerSha256, installerSize,
        // installerUrl. Dates are rendered in UTC to whole seconds, so fractional seconds are not
        // covered by the signature.
        var dict = new SortedDictionary<string, object?>(StringComparer.Ordinal)
        {
            ["schemaVersion"] = m.SchemaVersion,
            ["variant"] = m.Variant,
            ["version"] = m.Version,
            ["channel"] = m.Channel,
            ["rolloutPct"] = m.RolloutPct,
            ["maxJitterSeconds"] = m.MaxJitterSeconds,
            ["publishedAt"] = m.PublishedAt.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
            ["validUntil"] = m.ValidUntil.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
            ["minDowngradeVersion"] = m.MinDowngradeVersion,
            ["installerUrl"] = m.InstallerUrl,
            ["installerSha256"] = m.InstallerSha256,
            ["installerSize"] = m.InstallerSize,
            ["minUpdaterVersion"] = m.MinUpdaterVersion,
            ["signingKeyId"] = m.SigningKeyId,
            // NOTE: 'signature' intentionally omitted.
        };

        // Deltas and probation are added only when present, so a manifest without them
        // canonicalizes with no such keys rather than null values; each delta is sorted the same
        // way.
        if (m.Deltas is not null)
        {
            dict["deltas"] = m.Deltas.Select(d => new SortedDictionary<string, object?>(StringComparer.Ordinal)
            {
                ["fromVersion"] = d.FromVersion,
                ["patchSha256"] = d.PatchSha256,
                ["patchSize"] = d.PatchSize,
                ["patchUrl"] = d.PatchUrl,
            }).ToList();
        }

        if (m.Probation is not null)
        {
            dict["probation"] = new SortedDictionary<string, object?>(StringComparer.Ordinal)
            {
                ["durationSeconds"] = m.Probation.DurationSeconds,
                ["maxCrashWindowSeconds"] = m.Probation.MaxCrashWindowSeconds,
                ["maxCrashes"] = m.Probation.MaxCrashes,
            };
        }

        var opts = new JsonSerializerOptions { WriteIndented = false };
        return JsonSerializer.Serialize(dict, opts);
    }
}
