/*
 * Mutable launch options plus a Discord presence toggle; a new instance has empty strings and
 * every flag false except the four switches below that default to true.
 */
namespace Launcher.Infrastructure
{
    public sealed class LauncherSettings
    {
        public bool NoPause { get; set; }
        public bool Windowed { get; set; }
        public bool Borderless { get; set; }
        public bool DoLogs { get; set; }
        public string PlayerName { get; set; } = "";
        public string ProfilesPath { get; set; } = "";

        public bool SkipIntro { get; set; } = true;
        public bool NoSplash { get; set; } = true;

        public bool ForceWorkshopDownloads { get; set; } = true;
        public bool ForceRealLaunch { get; set; } = true;

        // Discord Rich Presence.
        public bool DiscordPresenceEnabled { get; set; }
    }
}
