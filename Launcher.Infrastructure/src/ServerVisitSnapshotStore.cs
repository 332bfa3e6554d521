/*
 * Keeps a most-recent-first list of per-server visit snapshots in one JSON file, with at most one
 * entry per server id. A SemaphoreSlim serializes every load-modify-save within one instance:
 * public methods take the gate, and the *Unsafe helpers assume it is already held. Writes go to a
 * .tmp file that is then copied over the real file.
 */
using System.Text.Json;
using Launcher.Core.Models;

namespace Launcher.Infrastructure;

public sealed class ServerVisitSnapshotStore
{
    private readonly string _path;
    /// <summary>
    /// A single-count, non-reentrant gate. Code holding it must call LoadUnsafeAsync rather than
    /// LoadAsync, or it would wait on itself forever.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public ServerVisitSnapshotStore(string? path = null)
    {
        _path = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DayZPlatform",
            "server-visits.json");
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
    }

    /// <summary>
    /// Goes through LoadAsync, so it takes the gate and reads the whole file on every call. Ids
    /// match ordinally and case-sensitively, and the result is null when no entry matches.
    /// </summary>
    public async Task<ServerVisitSnapshot?> GetAsync(string serverId, CancellationToken cancellationToken = default)
    {
        var snapshots = await LoadAsync(cancellationToken);
        return snapshots.FirstOrDefault(snapshot => string.Equals(snapshot.ServerId, serverId, StringComparison.Ordinal));
    }

    public async Task RecordAsync(ServerVisitSnapshot snapshot, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var snapshots = await LoadUnsafeAsync(cancellationToken);
            // Removing any existing entry before inserting at the front keeps one snapshot per
            // server, newest first. Recording a server already in a full list of 200 just moves it
            // to the front. A new server makes the count 201, and the oldest entry is dropped.
            snapshots.RemoveAll(existing => string.Equals(existing.ServerId, snapshot.ServerId, StringComparison.Ordinal));
            snapshots.Insert(0, snapshot);
            if (snapshots.Count > 200)
                snapshots.RemoveRange(200, snapshots.Count - 200);
            await SaveUnsafeAsync(snapshots, cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Does nothing if the ids are equal or if no snapshot exists under previousId. Otherwise it
    /// removes the entries for both ids and puts the old entry's data at the front under
    /// canonicalId, so an existing canonical snapshot is replaced. The count never grows, so the
    /// 200 cap still holds.
    /// </summary>
    public async Task MigrateAsync(string previousId, string canonicalId, CancellationToken cancellationToken = default)
    {
        if (string.Equals(previousId, canonicalId, StringComparison.Ordinal))
            return;

        await _gate.WaitAsync(cancellationToken);
        try
        {
            var snapshots = await LoadUnsafeAsync(cancellationToken);
            var source = snapshots.FirstOrDefault(snapshot => string.Equals(snapshot.ServerId, previousId, StringComparison.Ordinal));
            if (source is null)
                return;

            snapshots.RemoveAll(snapshot =>
                string.Equals(snapshot.ServerId, previousId, StringComparison.Ordinal) ||
                string.Equals(snapshot.ServerId, canonicalId, StringComparison.Ordinal));
            // The record's with expression copies the snapshot and changes only ServerId.
            snapshots.Insert(0, source with { ServerId = canonicalId });
            await SaveUnsafeAsync(snapshots, cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<List<ServerVisitSnapshot>> LoadAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            return await LoadUnsafeAsync(cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// A missing file, malformed JSON or a JSON null all give an empty list, and the next save then
    /// overwrites a bad file. I/O errors other than JsonException propagate to the caller.
    /// </summary>
    private async Task<List<ServerVisitSnapshot>> LoadUnsafeAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_path))
            return [];
        try
        {
            var json = await File.ReadAllTextAsync(_path, cancellationToken);
            return JsonSerializer.Deserialize(json, InfrastructureJsonContext.Default.ListServerVisitSnapshot) ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// <summary>
    /// Serializing fully before any write means a serialization error leaves both files untouched.
    /// </summary>
    private async Task SaveUnsafeAsync(List<ServerVisitSnapshot> snapshots, CancellationToken cancellationToken)
    {
        var temp = _path + ".tmp";
        var json = JsonSerializer.Serialize(snapshots, InfrastructureJsonContext.Default.ListServerVisitSnapshot);
        await File.WriteAllTextAsync(temp, json, cancellationToken);
        File.Copy(temp, _path, overwrite: true);
        File.Delete(temp);
    }
}
