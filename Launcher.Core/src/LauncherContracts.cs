/*
 * Records describe Workshop mods found locally and a plan of the mods a launch needs, where each
 * plan item carries a state and sizes. WorkshopModPlan recomputes its counts and byte totals from
 * Items on every access, then compares the known bytes to prepare against free disk space.
 */
namespace Launcher.Core.Models;

public sealed record WorkshopInstalledMod(
    string WorkshopId,
    string Name,
    string PreviewImageUrl,
    string LocalPath,
    long SizeBytes,
    DateTimeOffset? LastChangedAt,
    bool IsSubscribed,
    bool IsInstalled);

public sealed record WorkshopModPlanItem(
    string WorkshopId,
    string Name,
    WorkshopModPlanState State,
    long LocalSizeBytes,
    long? EstimatedSizeBytes,
    string PreviewImageUrl,
    int LoadOrder)
{
    /// <summary>
    /// Only Missing and NeedsUpdate items need preparation, so Installed and Unsupported items
    /// count toward neither size total.
    /// </summary>
    public bool NeedsPreparation =>
        State is WorkshopModPlanState.Missing
            or WorkshopModPlanState.NeedsUpdate;

    public long? RemoteSizeBytes => EstimatedSizeBytes;
}

public sealed record WorkshopModPlan(
    IReadOnlyList<WorkshopModPlanItem> Items,
    long? AvailableDiskBytes)
{
    public static WorkshopModPlan Empty { get; } =
        new(Array.Empty<WorkshopModPlanItem>(), null);

    public int RequiredCount => Items.Count;

    public int InstalledCount =>
        Items.Count(item => item.State == WorkshopModPlanState.Installed);

    public int MissingCount =>
        Items.Count(item => item.State == WorkshopModPlanState.Missing);

    public int UpdateCount =>
        Items.Count(item => item.State == WorkshopModPlanState.NeedsUpdate);

    public int UnsupportedCount =>
        Items.Count(item => item.State == WorkshopModPlanState.Unsupported);

    /// <summary>
    /// Only positive estimates are summed: estimates of 100, null and 0 give 100, and the other two
    /// add to UnknownPreparationSizeCount.
    /// </summary>
    public long KnownPreparationBytes =>
        Items
            .Where(item =>
                item.NeedsPreparation
                && item.EstimatedSizeBytes is > 0)
            .Sum(item => item.EstimatedSizeBytes!.Value);

    public int UnknownPreparationSizeCount =>
        Items.Count(item =>
            item.NeedsPreparation
            && item.EstimatedSizeBytes is null or <= 0);

    public bool NeedsPreparation =>
        MissingCount > 0 || UpdateCount > 0;

    /// <summary>
    /// Unknown free space counts as enough, and items with unknown sizes are not checked.
    /// </summary>
    public bool HasEnoughKnownDiskSpace =>
        AvailableDiskBytes is null ||
        KnownPreparationBytes <= AvailableDiskBytes.Value;

    public long KnownDownloadBytes => KnownPreparationBytes;
    public int UnknownDownloadSizeCount => UnknownPreparationSizeCount;
}
