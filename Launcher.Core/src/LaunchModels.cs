/*
 * Immutable records for the join path: a LaunchManifest with its nested fields is verified, turned
 * into a StructuredLaunchConfiguration, and the launch is reported as a ServerLaunchResult.
 */
namespace Launcher.Core.Models;

public sealed record ModReference(string ExternalId, string Name);

public sealed record LaunchManifestFields(
    string Host,
    int Port,
    string? Password,
    IReadOnlyList<ModReference> Mods);

/// <summary>
/// Join data for one server; KeyId, Algorithm and Signature are null when the manifest is unsigned.
/// </summary>
public sealed record LaunchManifest(
    string ServerId,
    string GameId,
    LaunchManifestFields Fields,
    DateTimeOffset ExpiresAt,
    string? KeyId,
    string? Algorithm,
    string? Signature);

public sealed record ManifestVerificationResult(bool Ok, string? Reason);

public sealed record StructuredLaunchConfiguration(
    string ExecutableHint,
    string WorkingDirectoryHint,
    IReadOnlyList<string> Arguments,
    string ConnectSummary);

/// <summary>
/// Callers can await Exited to wait until the started process ends.
/// </summary>
public sealed record ProcessLaunchSession(int ProcessId, Task Exited);

/// <summary>
/// Session is null when no process was started.
/// </summary>
public sealed record ServerLaunchResult(string ConnectSummary, ProcessLaunchSession? Session);

public sealed record WorkshopDownloadProgress(string WorkshopId, string Phase, int? Percent, string Message);

/// <summary>
/// The Steam detector always sets LaunchPrefixArguments to null.
/// </summary>
public sealed record DetectedGameInstall(
    string InstallPath,
    string ExecutablePath,
    IReadOnlyList<string>? LaunchPrefixArguments);
