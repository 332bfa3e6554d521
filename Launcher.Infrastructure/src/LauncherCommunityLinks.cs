using System.Diagnostics;

namespace Launcher.Infrastructure;

/// <summary>
/// Central URLs for social and community surfaces (correct canonical links).
/// </summary>
public static class LauncherCommunityLinks
{
    /// <summary>Public web home.</summary>
    public const string WebsiteUrl = "https://gamehub.example";

    /// <summary>Site help.</summary>
    public const string HelpUrl = "https://gamehub.example/help";

    /// <summary>
    /// Discord: use this permanent invite rather than another slug that might resolve to
    /// another community.
    /// </summary>
    public const string DiscordInviteUrl = "https://discord.gg/INVITE_CODE";

    /// <summary>
    /// Opens a public web page in the default browser. Call only from UI that
    /// already reviewed the URL (never pass untrusted input).
    /// </summary>
    public static void OpenUrl(string url)
    {
        // Only absolute http or https URLs reach the shell; anything else, including relative
        // paths and file or custom schemes, is silently ignored.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            return;
        }

        // UseShellExecute hands the URL to the default browser rather than trying to run it as an
        // executable.
        Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
    }
}
