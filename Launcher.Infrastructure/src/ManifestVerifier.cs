/*
 * Checks a launch manifest by rebuilding the exact bytes a signer signs and verifying them with
 * BouncyCastle's Ed25519 signer, using the public key found under the manifest's KeyId. The checks
 * run in order: signature present, algorithm name, known key, decodable base64, then the signature
 * itself. Only after a valid signature is the expiry compared with the current UTC time.
 * SignedPayload is public so a signer can produce the same bytes; changing its field order or
 * formatting would make manifests signed the old way fail to verify.
 */
using System.Globalization;
using System.Text;
using Launcher.Core.Abstractions;
using Launcher.Core.Models;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Launcher.Infrastructure;

/// <summary>
/// Checks the Ed25519 signature of a launch manifest against the trusted public keys.
/// </summary>
public sealed class ManifestVerifier : IManifestVerifier
{
    private readonly IReadOnlyDictionary<string, byte[]> _publicKeys;

    public ManifestVerifier(IReadOnlyDictionary<string, byte[]>? publicKeys = null)
    {
        // When no dictionary is passed, the built-in trusted keys are used. Lookups use that
        // dictionary's own comparer.
        _publicKeys = publicKeys ?? LauncherTrustedKeys.ManifestPublicKeys;
    }

    /// <summary>
    /// The signed bytes: UTF-8 of the join fields in a fixed order, one per line, with the mods'
    /// ids joined by commas and the expiry in UTC round-trip format.
    /// </summary>
    public static byte[] SignedPayload(LaunchManifest manifest)
    {
        var fields = manifest.Fields;
        // For example, server s1, game dayz, host h, port 2302, no password and mods 1 and 2 give
        // the lines s1, dayz, h, 2302, an empty line, 1,2 and the timestamp. A null password signs
        // the same as an empty one.
        var text = string.Join('\n',
            manifest.ServerId,
            manifest.GameId,
            fields.Host,
            fields.Port.ToString(CultureInfo.InvariantCulture),
            fields.Password ?? "",
            string.Join(',', fields.Mods.Select(mod => mod.ExternalId)),
            manifest.ExpiresAt.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
        // Because the expiry was converted to UTC, 12:00+02:00 and 10:00Z produce identical bytes.
        return Encoding.UTF8.GetBytes(text);
    }

    public ManifestVerificationResult Verify(LaunchManifest manifest)
    {
        if (string.IsNullOrWhiteSpace(manifest.Signature))
            return new ManifestVerificationResult(false, "Missing signature");
        // A null algorithm fails here. Case is ignored, so 'Ed25519' is accepted.
        if (!string.Equals(manifest.Algorithm, "ed25519", StringComparison.OrdinalIgnoreCase))
            return new ManifestVerificationResult(false, "Unsupported signature algorithm");
        if (manifest.KeyId is null || !_publicKeys.TryGetValue(manifest.KeyId, out var publicKey))
            return new ManifestVerificationResult(false, "Public key not configured");

        byte[] signature;
        try
        {
            // This expects the standard base64 alphabet, so a base64url signature containing '-'
            // or '_' is reported as invalid.
            signature = Convert.FromBase64String(manifest.Signature);
        }
        catch (FormatException)
        {
            return new ManifestVerificationResult(false, "Invalid signature");
        }

        var payload = SignedPayload(manifest);
        var verifier = new Ed25519Signer();
        verifier.Init(false, new Ed25519PublicKeyParameters(publicKey));
        verifier.BlockUpdate(payload, 0, payload.Length);
        if (!verifier.VerifySignature(signature))
            return new ManifestVerificationResult(false, "Invalid signature");

        // An ExpiresAt equal to the current time already counts as expired.
        return manifest.ExpiresAt <= DateTimeOffset.UtcNow
            ? new ManifestVerificationResult(false, "Manifest expired")
            : new ManifestVerificationResult(true, null);
    }
}
