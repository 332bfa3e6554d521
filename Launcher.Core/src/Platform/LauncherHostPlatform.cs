using System.Runtime.InteropServices;

namespace Launcher.Core.Platform;

/// <summary>
/// The operating system and architecture this process runs on; ArtifactPlatform names the release
/// artifact for it, such as win-x64 or linux-arm64.
/// </summary>
public sealed record LauncherHostPlatform(bool IsWindows, bool IsLinux, string ArtifactPlatform)
{
    public static LauncherHostPlatform Current { get; } = Detect();

    private static LauncherHostPlatform Detect()
    {
        var os = OperatingSystem.IsWindows() ? "win" : OperatingSystem.IsMacOS() ? "osx" : "linux";
        var architecture = RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();
        return new LauncherHostPlatform(OperatingSystem.IsWindows(), OperatingSystem.IsLinux(), $"{os}-{architecture}");
    }
}
