/*
 * Turns a base64url join secret back into a server id, returning false instead of throwing on
 * empty, malformed or non-UTF-8 input.
 */
using System.Text;

namespace Launcher.Infrastructure;

/// <summary>
/// A Discord join secret is the server id as unpadded base64url of its UTF-8 bytes.
/// </summary>
public static class DiscordJoinSecret
{
    public static bool TryDecode(string? secret, out string serverId)
    {
        serverId = "";
        if (string.IsNullOrEmpty(secret))
            return false;

        var base64 = secret.Replace('-', '+').Replace('_', '/');
        // This pads to a multiple of four: a 10-character string gets two '=' and an 8-character
        // one gets none.
        base64 = base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=');
        string decoded;
        try
        {
            decoded = new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(Convert.FromBase64String(base64));
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException)
        {
            // serverId stays an empty string on every false return.
            return false;
        }

        if (decoded.Length == 0 || decoded.Any(character => char.IsWhiteSpace(character) || character == '/'))
            return false;

        serverId = decoded;
        return true;
    }
}
