/*
 * Builds, once at type initialization, a read-only map from key id to 32-byte raw public key for
 * checking manifests. One id/key pair comes from assembly metadata attributes and the other from
 * built-in constants. The constants are added second, so on an id clash they overwrite the
 * metadata entry.
 */
using System.Reflection;

namespace Launcher.Infrastructure;

public static class LauncherTrustedKeys
{
    private const string ProductionKeyId = "taldano-production-1";
    private const string ProductionKeyRawBase64 = "UX406qE3XxUtoUginbCAqW6LJYxFU8uG+9y8XZqT4fg=";

    public static IReadOnlyDictionary<string, byte[]> ManifestPublicKeys { get; } = LoadManifestPublicKeys();

    private static IReadOnlyDictionary<string, byte[]> LoadManifestPublicKeys()
    {
        var keys = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        AddKey(keys, Metadata("LauncherManifestPublicKeyId"), Metadata("LauncherManifestPublicKeyRawBase64"));
        AddKey(keys, ProductionKeyId, ProductionKeyRawBase64);
        return keys;
    }

    /// <summary>
    /// Silently skips an entry whose id or key is blank, whose base64 does not decode, or whose
    /// decoded length is not exactly 32 bytes. Both inputs are trimmed first, and ids are compared
    /// ordinally.
    /// </summary>
    private static void AddKey(Dictionary<string, byte[]> keys, string? id, string? rawBase64)
    {
        if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(rawBase64))
            return;
        try
        {
            var raw = Convert.FromBase64String(rawBase64.Trim());
            if (raw.Length == 32)
                keys[id.Trim()] = raw;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns the value of the first AssemblyMetadataAttribute on this assembly whose key matches
    /// exactly, or null if there is none.
    /// </summary>
    private static string? Metadata(string key)
    {
        return typeof(LauncherTrustedKeys).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key == key)
            ?.Value;
    }
}
