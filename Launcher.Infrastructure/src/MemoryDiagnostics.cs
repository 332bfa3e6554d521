/*
 * Writes one info line that snapshots process and GC memory at a named checkpoint, with every
 * figure in MiB to one decimal. A caller can read AllocatedBytes first and pass it back later to
 * also log how much was allocated in between.
 */
using System.Diagnostics;
using Launcher.Core.Abstractions;

namespace Launcher.Infrastructure;

public static class MemoryDiagnostics
{
    /// <summary>
    /// The imprecise count is cheap to read but may lag slightly behind the exact total.
    /// </summary>
    public static long AllocatedBytes => GC.GetTotalAllocatedBytes(precise: false);

    public static void Log(IDiagnosticLogger logger, string checkpoint, long? allocatedBytesAtStart = null)
    {
        using var process = Process.GetCurrentProcess();
        // Refresh makes the working-set and private-memory figures current rather than cached.
        process.Refresh();
        var gcInfo = GC.GetGCMemoryInfo();
        // The difference is clamped at zero. The allocated field is logged only when a start value
        // was supplied.
        var allocated = allocatedBytesAtStart is { } startBytes
            ? Math.Max(0, AllocatedBytes - startBytes)
            : 0;
        logger.Info(
            $"Memory checkpoint={checkpoint}; " +
            $"working={Format(process.WorkingSet64)}; " +
            $"private={Format(process.PrivateMemorySize64)}; " +
            $"managed={Format(GC.GetTotalMemory(forceFullCollection: false))}; " +
            $"gc-committed={Format(gcInfo.TotalCommittedBytes)}; " +
            $"gc-available={Format(gcInfo.TotalAvailableMemoryBytes)}" +
            (allocatedBytesAtStart is null ? string.Empty : $"; allocated={Format(allocated)}"));
    }

    /// <summary>
    /// Example: 1,572,864 bytes gives "1.5MiB".
    /// </summary>
    private static string Format(long bytes) => $"{bytes / 1024d / 1024d:F1}MiB";
}
