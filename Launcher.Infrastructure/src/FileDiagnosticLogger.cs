/*
 * Appends timestamped, level-tagged lines to a single log file, which defaults to the user's local
 * application data folder. The constructor creates that folder once. Info, Warn and Error all go
 * through one locked append, so concurrent callers on the same instance never interleave partial
 * lines.
 */
using Launcher.Core.Abstractions;

namespace Launcher.Infrastructure;

public sealed class FileDiagnosticLogger : IDiagnosticLogger
{
    private readonly string _path;
    private readonly object _gate = new();

    public FileDiagnosticLogger(string? path = null)
    {
        _path = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DayZPlatform",
            "launcher.log");
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
    }

    public void Info(string message) => Write("INFO", message);

    public void Warn(string message) => Write("WARN", message);

    /// <summary>
    /// When an exception is given, its full ToString text, including type and stack trace, follows
    /// the message after " :: ".
    /// </summary>
    public void Error(string message, Exception? exception = null) => Write(
        "ERROR",
        exception is null ? message : $"{message} :: {exception}");

    private void Write(string level, string message)
    {
        // The timestamp is UTC in the round-trip "o" format, followed by the bracketed level and
        // the message, and each entry ends with the platform newline.
        var line = $"{DateTimeOffset.UtcNow:o} [{level}] {message}{Environment.NewLine}";
        lock (_gate)
        {
            File.AppendAllText(_path, line);
        }
    }
}
