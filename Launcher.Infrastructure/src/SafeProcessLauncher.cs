/*
 * Turns a StructuredLaunchConfiguration into a running game process, or only logs what it would
 * run. In both modes, a log line is rendered from the executable, working directory, arguments and
 * connect summary, with any password argument redacted. A real launch checks the hints, resolves
 * the executable path and passes each argument separately. It returns a ProcessLaunchSession
 * holding the process id and a task that completes when the game exits and then disposes the
 * Process. Development mode returns null instead of a session.
 */
using System.Diagnostics;
using Launcher.Core.Abstractions;
using Launcher.Core.Models;

namespace Launcher.Infrastructure;

/// <summary>
/// Implementation that deliberately never starts a process in development mode.
/// </summary>
public sealed class SafeProcessLauncher : IProcessLauncher
{
    private readonly IDiagnosticLogger _logger;

    public SafeProcessLauncher(IDiagnosticLogger logger)
    {
        _logger = logger;
    }

    public Task<ProcessLaunchSession?> LaunchAsync(
        StructuredLaunchConfiguration configuration,
        bool allowRealLaunch,
        CancellationToken cancellationToken = default)
    {
        // Redaction applies only to the logged text; the real argument list below uses the
        // unredacted values.
        var renderedArguments = configuration.Arguments.Select(RedactSensitiveArgument);
        var rendered = $"exe={configuration.ExecutableHint}; cwd={configuration.WorkingDirectoryHint}; " +
                       $"args=[{string.Join(' ', renderedArguments)}]; connect={configuration.ConnectSummary}";

        if (!allowRealLaunch)
        {
            _logger.Info("Development launch mode (no process started): " + rendered);
            // A null session tells the caller that no process exists to track.
            return Task.FromResult<ProcessLaunchSession?>(null);
        }

        if (string.IsNullOrWhiteSpace(configuration.WorkingDirectoryHint) ||
            string.IsNullOrWhiteSpace(configuration.ExecutableHint))
        {
            throw new InvalidOperationException("Real game launch requires a detected local game installation and executable.");
        }

        // A relative hint is resolved against the working directory, so "game.exe" with
        // "C:\Games\X" becomes "C:\Games\X\game.exe"; a rooted hint is used unchanged.
        var executablePath = Path.IsPathRooted(configuration.ExecutableHint)
            ? configuration.ExecutableHint
            : Path.Combine(configuration.WorkingDirectoryHint, configuration.ExecutableHint);
        if (!File.Exists(executablePath))
        {
            throw new InvalidOperationException("Game executable was not found at " + executablePath);
        }

        var processInfo = new ProcessStartInfo
        {
            FileName = executablePath,
            WorkingDirectory = configuration.WorkingDirectoryHint,
            UseShellExecute = false
        };
        foreach (var argument in configuration.Arguments)
        {
            // Passing an explicit argument array prevents spaces from splitting
            // connection targets. Unlike ProcessStartInfo.Arguments, ArgumentList
            // owns the Windows quoting rules and can represent an empty trailing
            // argument, which DayZ/Arma -password= launches require.
            processInfo.ArgumentList.Add(argument.Trim('"'));
        }

        _logger.Warn("Starting local game process: " + rendered);
        var process = Process.Start(processInfo)
                      ?? throw new InvalidOperationException("Game process could not be started.");
        // The method does no awaiting, so validation and start failures throw directly to the
        // caller rather than inside a faulted task.
        return Task.FromResult<ProcessLaunchSession?>(
            new ProcessLaunchSession(process.Id, WaitForExitAndDisposeAsync(process)));
    }

    private static string RedactSensitiveArgument(string argument)
    {
        // Matching is by prefix, case-insensitive, so both "-PASSWORD=abc" and an empty
        // "-password=" log as "-password=<redacted>".
        return argument.StartsWith("-password=", StringComparison.OrdinalIgnoreCase)
            ? "-password=<redacted>"
            : argument;
    }

    /// <summary>
    /// Waits for game exit and deterministically releases the Process handle.
    /// </summary>
    private static async Task WaitForExitAndDisposeAsync(Process process)
    {
        using (process)
        {
            // No cancellation token is passed, so the session task lasts until the game exits.
            await process.WaitForExitAsync();
        }
    }
}
