/*
 * Downloads an update zip, checks its SHA-256 against the metadata, and extracts it into a
 * per-version staging folder under the temp directory. It then starts a generated batch script
 * that waits for this process to exit, copies the staged files over the install folder and
 * relaunches the executable. ApplyAsync returns once the script has been started. The copy happens
 * only after the current process ends. Progress runs from 0 to 1: 0.02 to 0.82 during the
 * download, then 0.85, 0.9, 0.95 and 1.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Launcher.Core.Abstractions;

namespace Launcher.Infrastructure;

public sealed class LauncherUpdateApplier
{
    private readonly IDiagnosticLogger _logger;
    private readonly HttpClient _http;

    public LauncherUpdateApplier(IDiagnosticLogger logger, HttpClient? http = null)
    {
        _logger = logger;
        // The default client gets a ten-minute timeout instead of HttpClient's 100-second default,
        // leaving room for a large download.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
    }

    public async Task ApplyAsync(UpdateCheckResult update, IProgress<double>? progress = null, CancellationToken cancellationToken = default)
    {
        // Windows only, because the handoff relies on cmd.exe, tasklist and robocopy.
        if (!OperatingSystem.IsWindows())
            throw new InvalidOperationException("Auto-apply is only supported on Windows.");

        if (string.IsNullOrWhiteSpace(update.DownloadUrl))
            throw new InvalidOperationException("No download URL in update metadata.");
        if (string.IsNullOrWhiteSpace(update.LatestVersion))
            throw new InvalidOperationException("No version in update metadata.");
        if (string.IsNullOrWhiteSpace(update.Sha256))
            throw new InvalidOperationException("No SHA256 in update metadata.");

        // Trimming keeps the install path from ending in a separator right before the closing
        // quote in the generated robocopy line.
        var installDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var exeName = "DayZPlatform.Launcher.exe";
        var currentExe = Path.Combine(installDir, exeName);
        if (!File.Exists(currentExe))
            throw new InvalidOperationException($"Could not find {exeName} in {installDir}");

        // The work folder is keyed by version, so a retry of the same version reuses it. The stage
        // folder is wiped and recreated so that leftovers from an earlier attempt are not copied
        // into the install.
        var workRoot = Path.Combine(Path.GetTempPath(), "DayZPlatform", "updates", update.LatestVersion);
        var zipPath = Path.Combine(workRoot, "update.zip");
        var stageDir = Path.Combine(workRoot, "stage");
        Directory.CreateDirectory(workRoot);
        if (Directory.Exists(stageDir))
            Directory.Delete(stageDir, recursive: true);
        Directory.CreateDirectory(stageDir);

        _logger.Info($"Downloading update {update.LatestVersion} from {update.DownloadUrl}");
        progress?.Report(0.02);
        await DownloadAsync(update.DownloadUrl, zipPath, progress, cancellationToken);
        progress?.Report(0.85);

        // The computed hash is lowercase hex, so the comparison ignores case and the expected
        // value is trimmed. A mismatch throws before extraction, leaving the install untouched.
        var expectedSha256 = update.Sha256.Trim();
        var actual = await Sha256FileAsync(zipPath, cancellationToken);
        if (!string.Equals(actual, expectedSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"SHA256 mismatch (expected {expectedSha256}, got {actual}).");
        _logger.Info("Update zip sha256 verified");
        progress?.Report(0.9);

        // The executable must sit at the root of the zip. An archive that wraps everything in one
        // top-level folder fails the check below.
        ZipFile.ExtractToDirectory(zipPath, stageDir, overwriteFiles: true);
        var stagedExe = Path.Combine(stageDir, exeName);
        if (!File.Exists(stagedExe))
            throw new InvalidOperationException($"Staged zip does not contain {exeName}");
        progress?.Report(0.95);

        var pid = Environment.ProcessId;
        var scriptPath = Path.Combine(workRoot, "apply-update.cmd");
        await File.WriteAllTextAsync(scriptPath, BuildApplyScript(pid, stageDir, installDir, exeName), cancellationToken);

        // cmd /c strips the outer pair of the doubled quotes, leaving the script path quoted, so
        // paths with spaces still work. The hidden window style keeps the console from appearing.
        var psi = new ProcessStartInfo
        {
            FileName = "cmd.exe",
            Arguments = $"/c \"\"{scriptPath}\"\"",
            WorkingDirectory = workRoot,
            UseShellExecute = true,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };
        Process.Start(psi);
        _logger.Info($"Update staged; apply script started (pid wait {pid})");
        progress?.Report(1);
    }

    /// <summary>
    /// Streams the body to disk in 80 KiB chunks. Without a Content-Length header, no progress is
    /// reported during the download. Example: 40 MB of 80 MB read gives 0.02 + 0.8 × 0.5 = 0.42.
    /// </summary>
    private async Task DownloadAsync(string url, string destPath, IProgress<double>? progress, CancellationToken ct)
    {
        using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        var total = response.Content.Headers.ContentLength ?? -1L;
        await using var input = await response.Content.ReadAsStreamAsync(ct);
        await using var output = File.Create(destPath);
        var buffer = new byte[81920];
        long readTotal = 0;
        int read;
        while ((read = await input.ReadAsync(buffer, ct)) > 0)
        {
            await output.WriteAsync(buffer.AsMemory(0, read), ct);
            readTotal += read;
            if (total > 0)
                progress?.Report(0.02 + 0.8 * (readTotal / (double)total));
        }
    }

    /// <summary>
    /// Returns 64 lowercase hex characters.
    /// </summary>
    private static async Task<string> Sha256FileAsync(string path, CancellationToken ct)
    {
        await using var stream = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(stream, ct);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// The generated script polls tasklist once a second while the given PID is still listed; find
    /// returns errorlevel 0 on a match. It then runs robocopy /E, which copies subfolders including
    /// empty ones, retries twice with one-second waits, and has its logging silenced. Install files
    /// that are absent from the stage are left in place. Finally it starts the executable again.
    /// </summary>
    private static string BuildApplyScript(int pid, string stageDir, string installDir, string exeName)
    {
        var sb = new StringBuilder();
        sb.AppendLine("@echo off");
        sb.AppendLine("setlocal");
        sb.AppendLine(":wait");
        sb.AppendLine($"tasklist /FI \"PID eq {pid}\" 2>NUL | find \"{pid}\" >NUL");
        sb.AppendLine("if not errorlevel 1 (");
        sb.AppendLine("  timeout /t 1 /nobreak >NUL");
        sb.AppendLine("  goto wait");
        sb.AppendLine(")");
        sb.AppendLine($"robocopy \"{stageDir}\" \"{installDir}\" /E /R:2 /W:1 /NFL /NDL /NJH /NJS /nc /ns /np");
        sb.AppendLine($"start \"\" \"{Path.Combine(installDir, exeName)}\"");
        sb.AppendLine("endlocal");
        return sb.ToString();
    }

}
