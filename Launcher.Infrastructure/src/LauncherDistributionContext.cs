/*
 * Reports whether the launcher runs as a packaged Microsoft Store app or as a direct install, by
 * asking Windows for the process's package full name. Detection runs once, lazily, on the first
 * read of Current, and every later read gets the cached answer.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Launcher.Infrastructure;

public static class LauncherDistributionContext
{
    private const int ErrorInsufficientBuffer = 122;
    private const int AppModelErrorNoPackage = 15700;

    public static LauncherDistribution Current => Detected.Value;

    public static bool IsMicrosoftStore =>
        Current == LauncherDistribution.MicrosoftStore;

    /// <summary>
    /// Zero or an insufficient-buffer code means the process has a package identity; every other
    /// code counts as Direct.
    /// </summary>
    internal static LauncherDistribution FromPackageQueryResult(int result) => result switch
    {
        0 or ErrorInsufficientBuffer => LauncherDistribution.MicrosoftStore,
        AppModelErrorNoPackage => LauncherDistribution.Direct,

        // Let the full Windows-App-SDK startup pass retain ownership of its real exception.
        _ => LauncherDistribution.Direct,
    };

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(ref int packageFullNameLength, StringBuilder? packageFullName);

    private static LauncherDistribution Detect()
    {
        if (!OperatingSystem.IsWindows())
        {
            return LauncherDistribution.Direct;
        }

        // The first call, with no buffer, only sizes the name; only a packaged process reports a
        // positive length for the second call.
        int length = 0;
        int result = GetCurrentPackageFullName(ref length, null);

        if (result == ErrorInsufficientBuffer && length > 0)
        {
            var packageFullName = new StringBuilder(length);
            result = GetCurrentPackageFullName(ref length, packageFullName);
        }

        return FromPackageQueryResult(result);
    }

    private static readonly Lazy<LauncherDistribution> Detected = new(Detect);
}
