/*
 * Reports the running launcher's version and compares version strings. Current prefers the
 * informational version with build metadata removed, then falls back to the first three parts of
 * the assembly version, then to "0.0.0". IsNewer compares numerically as major.minor.patch when
 * both strings parse, and otherwise falls back to case-insensitive string ordering.
 */
using System.Reflection;

namespace Launcher.Infrastructure;

public static class LauncherVersion
{
    public static string Current
    {
        get
        {
            var asm = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            var info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (!string.IsNullOrWhiteSpace(info))
            {
                var plus = info.IndexOf('+');
                // Example: "1.4.2+abc" becomes "1.4.2". A string that starts with '+' is kept
                // whole because plus must be greater than 0.
                return plus > 0 ? info[..plus] : info;
            }
            return asm.GetName().Version?.ToString(3) ?? "0.0.0";
        }
    }

    /// <summary>
    /// Returns false if either string is blank. Example: "v1.10.0" against "1.9.3" parses to 1.10.0
    /// &gt; 1.9.3, giving true. If either side does not parse, the trimmed strings are ordered
    /// case-insensitively, and equal strings give false.
    /// </summary>
    public static bool IsNewer(string latest, string current)
    {
        if (string.IsNullOrWhiteSpace(latest) || string.IsNullOrWhiteSpace(current))
            return false;
        if (!TryParse(latest, out var lv) || !TryParse(current, out var cv))
            return !string.Equals(latest.Trim(), current.Trim(), StringComparison.OrdinalIgnoreCase) &&
                   string.Compare(latest.Trim(), current.Trim(), StringComparison.OrdinalIgnoreCase) > 0;
        return lv > cv;
    }

    private static bool TryParse(string raw, out Version version)
    {
        version = new Version(0, 0, 0);
        var value = raw.Trim();
        if (value.StartsWith('v') || value.StartsWith('V'))
            value = value[1..];
        var dash = value.IndexOf('-');
        if (dash > 0)
            value = value[..dash];
        var parts = value.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0)
            return false;
        try
        {
            var major = int.Parse(parts[0]);
            var minor = parts.Length > 1 ? int.Parse(parts[1]) : 0;
            var patch = parts.Length > 2 ? int.Parse(parts[2]) : 0;
            version = new Version(major, minor, patch);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
