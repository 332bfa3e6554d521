/*
 * Each public Ensure method checks the executable path, then on Windows writes per-user registry
 * class keys, and on Linux writes a .desktop file and asks xdg-mime to make it the default
 * handler. Other platforms return false. Failures are caught and reported as false, never thrown.
 * The Windows command form is "exe" "%1"; the Linux entry uses %u.
 */
using System.Diagnostics;
using Launcher.Core.Platform;
using Microsoft.Win32;

namespace Launcher.Infrastructure;

/// <summary>
/// Registers the <c>dayzplatform://</c> and Discord application URL schemes for the current launcher executable.
/// </summary>
public static class ProtocolRegistrar
{
    public const string Scheme = "dayzplatform";

    /// <summary>
    /// Example: C:\Apps\L.exe becomes "C:\Apps\L.exe" "%1". The quotes keep a path with spaces, and
    /// the URL, each as a single argument.
    /// </summary>
    public static string BuildOpenCommand(string exePath) => $"\"{exePath}\" \"%1\"";

    public static string BuildDiscordOpenCommand(string exePath) => BuildOpenCommand(exePath);

    /// <summary>
    /// Best-effort registration on the current platform.
    /// </summary>
    public static bool EnsureRegistered(
        string? exePath = null,
        string? scheme = null,
        string? description = null)
    {
        var platform = LauncherHostPlatform.Current;
        // Defaults to the running process's path. A path that is blank or does not point to an
        // existing file returns false before anything is written.
        exePath ??= Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
            return false;

        // A supplied scheme is trimmed and lowercased. A blank scheme or description falls back to
        // the defaults.
        scheme = string.IsNullOrWhiteSpace(scheme) ? Scheme : scheme.Trim().ToLowerInvariant();
        description = string.IsNullOrWhiteSpace(description) ? "TALDANO Launcher Protocol" : description.Trim();

        if (platform.IsWindows)
        {
            // On Windows the target must be an .exe, so a path to any other file type returns
            // false.
            if (!exePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                return false;
            return WriteHkcu(exePath, scheme, description);
        }

        if (platform.IsLinux)
            return WriteLinuxDesktopHandler(exePath, scheme, description);

        return false;
    }

    public static bool EnsureDiscordApplicationRegistered(string applicationId, string? exePath = null)
    {
        // The application id must be 17 to 20 ASCII digits. Otherwise the method returns false
        // before touching the disk or the registry.
        if (applicationId.Length is < 17 or > 20 || !applicationId.All(char.IsAsciiDigit))
            return false;

        exePath ??= Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
            return false;

        // Example: id 12345678901234567 gives the scheme discord-12345678901234567.
        var scheme = $"discord-{applicationId}";
        var description = $"TALDANO Discord application {applicationId}";
        var platform = LauncherHostPlatform.Current;
        if (platform.IsWindows)
        {
            if (!exePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                return false;
            // This calls WriteProtocolHkcu directly with a "URL:" description; that method catches
            // its own failures.
            return WriteProtocolHkcu(
                scheme,
                $"URL:Run Discord application {applicationId}",
                exePath,
                BuildDiscordOpenCommand(exePath));
        }

        return platform.IsLinux && WriteLinuxDesktopHandler(exePath, scheme, description);
    }

    /// <summary>
    /// Carriage returns and line feeds in the description become spaces, so the Name value stays on
    /// one line. Backslash, double quote and backtick in the path are backslash-escaped because
    /// Exec quotes the path in double quotes. The trailing empty element gives the file a final
    /// newline, and NoDisplay keeps the entry out of menus.
    /// </summary>
    public static string BuildLinuxDesktopEntry(string exePath, string scheme, string description)
    {
        var safeName = description.Replace('\r', ' ').Replace('\n', ' ').Trim();
        var escapedExe = exePath
            .Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("\"", "\\\"", StringComparison.Ordinal)
            .Replace("`", "\\`", StringComparison.Ordinal);
        return string.Join(
            '\n',
            "[Desktop Entry]",
            "Type=Application",
            $"Name={safeName}",
            $"Exec=\"{escapedExe}\" %u",
            "Terminal=false",
            "NoDisplay=true",
            $"MimeType=x-scheme-handler/{scheme};",
            string.Empty);
    }

    private static bool WriteLinuxDesktopHandler(string exePath, string scheme, string description)
    {
        try
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (string.IsNullOrWhiteSpace(home))
                return false;

            var applications = Path.Combine(home, ".local", "share", "applications");
            Directory.CreateDirectory(applications);
            // Only ASCII letters, digits, '-' and '_' survive in the file name; for example,
            // "my.app" becomes "myapp". The file is written as UTF-8 without a byte order mark.
            var desktopFile = $"taldano-{SanitizeFileComponent(scheme)}.desktop";
            File.WriteAllText(
                Path.Combine(applications, desktopFile),
                BuildLinuxDesktopEntry(exePath, scheme, description),
                new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            // The result of xdg-mime does not matter: once the file is written, the method returns
            // true.
            TryRunXdgMime(desktopFile, scheme);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static void TryRunXdgMime(string desktopFileName, string scheme)
    {
        try
        {
            // If xdg-mime is not on PATH, this step is skipped silently.
            var executable = FindOnPath("xdg-mime");
            if (executable is null)
                return;
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = executable,
                UseShellExecute = false,
                CreateNoWindow = true,
                ArgumentList = { "default", desktopFileName, $"x-scheme-handler/{scheme}" }
            });
            // Waits up to five seconds. A slower process is not killed, and its exit code is
            // ignored.
            process?.WaitForExit(5000);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns the first PATH directory that holds a file with exactly this name. No extensions are
    /// tried.
    /// </summary>
    private static string? FindOnPath(string executable)
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        if (string.IsNullOrWhiteSpace(path))
            return null;
        foreach (var directory in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            var candidate = Path.Combine(directory, executable);
            if (File.Exists(candidate))
                return candidate;
        }

        return null;
    }

    private static string SanitizeFileComponent(string value) =>
        new(value.Where(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '_').ToArray());

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static bool WriteHkcu(string exePath, string scheme, string description)
    {
        try
        {
            return WriteProtocolHkcu(scheme, description, exePath, BuildOpenCommand(exePath));
        }
        catch
        {
            return false;
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static bool WriteProtocolHkcu(
        string scheme,
        string description,
        string exePath,
        string command)
    {
        try
        {
            // Creates HKCU\Software\Classes\<scheme>. The default value is the description, and
            // the empty "URL Protocol" value marks the key as a URL scheme handler. DefaultIcon
            // points at the executable's first icon resource.
            using var baseKey = Registry.CurrentUser.CreateSubKey(@$"Software\Classes\{scheme}")
                ?? throw new InvalidOperationException("Could not open HKCU Classes");
            baseKey.SetValue(string.Empty, description);
            baseKey.SetValue("URL Protocol", string.Empty);
            using (var iconKey = baseKey.CreateSubKey("DefaultIcon"))
                iconKey?.SetValue(string.Empty, $"{exePath},0");

            using var cmdKey = baseKey.CreateSubKey(@"shell\open\command");
            // The command is rewritten only when it differs, ignoring case. Repeated runs from the
            // same path leave it alone, while a moved executable updates it.
            if (!string.Equals(cmdKey?.GetValue(string.Empty) as string, command, StringComparison.OrdinalIgnoreCase))
                cmdKey?.SetValue(string.Empty, command);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
