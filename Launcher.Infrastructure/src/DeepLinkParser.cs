namespace Launcher.Infrastructure;

/// <summary>
/// Parses launcher deep-link URIs.
/// </summary>
public sealed class DeepLinkParser
{
    /// <summary>
    /// The id is inserted as given, without escaping, so reserved characters in it pass straight
    /// into the URI.
    /// </summary>
    public static string BuildServerUri(string serverId) => $"dayzplatform://server/{serverId}";

    /// <summary>
    /// Accept Discord activity join URIs and rewrite them to the launcher's
    /// internal server URI.
    /// </summary>
    public static bool TryNormalizeLaunchUri(string? uri, out string normalizedUri)
    {
        // Assigned before any return so the out value is an empty string on every failure path.
        normalizedUri = "";
        if (TryParseServerId(uri, out var directServerId))
        {
            normalizedUri = BuildServerUri(directServerId);
            return true;
        }

        if (!Uri.TryCreate(uri, UriKind.Absolute, out var discord) ||
            !discord.Scheme.StartsWith("discord-", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(discord.Host, "join", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var encoded = GetQueryParameter(discord.Query, "secret");
        if (!DiscordJoinSecret.TryDecode(encoded, out var serverId))
        {
            return false;
        }
        normalizedUri = BuildServerUri(serverId);
        return true;
    }

    public static bool TryParseServerId(string? uri, out string serverId)
    {
        serverId = "";
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var parsed))
        {
            return false;
        }

        if (!string.Equals(parsed.Scheme, "dayzplatform", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!string.Equals(parsed.Host, "server", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var candidate = parsed.AbsolutePath.Trim('/');
        if (string.IsNullOrWhiteSpace(candidate))
        {
            return false;
        }

        serverId = candidate;
        return true;
    }

    private static string? GetQueryParameter(string query, string key)
    {
        if (string.IsNullOrWhiteSpace(query)) return null;
        // Uri.Query keeps its leading '?', hence the TrimStart; "?secret=x&flag" splits into
        // "secret=x" and "flag".
        foreach (var part in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            // Only the first '=' splits name from value, so values may themselves contain '='.
            var separator = part.IndexOf('=');
            var name = Uri.UnescapeDataString(separator >= 0 ? part[..separator] : part);
            if (string.Equals(name, key, StringComparison.OrdinalIgnoreCase))
            {
                // The first matching name wins; a bare name with no '=' yields an empty string
                // rather than null.
                return Uri.UnescapeDataString(separator >= 0 ? part[(separator + 1)..] : "");
            }
        }
        return null;
    }
}
