/*
 * Covers the JSON-backed stores in temp folders: favourites, recent servers, visit snapshots,
 * settings, and one-shot marker files, plus the install report that sets one of those markers. New
 * store instances are built over the same path to show that data survives a reload.
 */
using System.Net;
using Launcher.Api;
using Launcher.Core.Models;
using Launcher.Core.Platform;
using Launcher.Infrastructure;

namespace Launcher.Tests;

public class StoreTests
{
    [Fact]
    public async Task Favourites_and_recent_servers()
    {
        using var dir = new TempDir();
        // Duplicates are dropped on save and first-seen order is kept.
        await new FavoritesStore(dir.File("favorites.json")).SaveAsync(["a", "b", "a"]);
        var recent = new RecentServersStore(dir.File("recent.json"));

        // The raw file is read because LoadAsync returns a set, which cannot show on-disk order.
        Assert.Equal(["a", "b"], File.ReadAllText(dir.File("favorites.json")).Trim('[', ']').Replace("\"", "").Split(','));
        Assert.Equal(new HashSet<string> { "a", "b" }, await new FavoritesStore(dir.File("favorites.json")).LoadAsync());
        // After 25 adds and a repeat of s10, the list is capped at 20 and newest first. The
        // repeated id moves to the front instead of appearing twice, giving s10 then s24.
        for (var index = 0; index < 25; index++) await recent.AddAsync($"s{index}");
        await recent.AddAsync("s10");
        var list = await recent.LoadAsync();
        Assert.Equal(20, list.Count);
        Assert.Equal(["s10", "s24"], list.Take(2));
        Assert.Single(list, id => id == "s10");
        // SaveAsync also removes duplicates, keeping the first occurrence.
        await recent.SaveAsync(["x", "y", "x", "z"]);
        Assert.Equal(["x", "y", "z"], await recent.LoadAsync());
    }

    [Fact]
    public async Task Visit_snapshots_replace_by_id_newest_first_and_migrate()
    {
        using var dir = new TempDir();
        var store = new ServerVisitSnapshotStore(dir.File("visits.json"));
        var now = DateTimeOffset.UtcNow;

        await store.RecordAsync(new ServerVisitSnapshot("a", "Old A", now));
        await store.RecordAsync(new ServerVisitSnapshot("b", "B", now));
        // Recording an existing id replaces its entry and moves it to the front, so the order is
        // New A, then B.
        await store.RecordAsync(new ServerVisitSnapshot("a", "New A", now));
        Assert.Equal(["New A", "B"], (await store.LoadAsync()).Select(snapshot => snapshot.Name));
        Assert.Equal("B", (await store.GetAsync("b"))?.Name);

        // The migrated entry keeps its name under the new id and moves ahead of a.
        await store.MigrateAsync("b", "b2");
        Assert.Null(await store.GetAsync("b"));
        Assert.Equal(["b2", "a"], (await store.LoadAsync()).Select(snapshot => snapshot.ServerId));
        Assert.Equal("B", (await store.GetAsync("b2"))?.Name);
    }

    [Fact]
    public async Task Settings_save_load_and_fall_back_to_defaults()
    {
        using var dir = new TempDir();
        var path = dir.File("settings.json");
        var store = new LauncherSettingsStore(path);
        var changed = 0;
        // Changed fires once for the single SaveAsync, and a separate store over the same file
        // sees the saved values through Current.
        store.Changed += () => changed++;

        await store.SaveAsync(new LauncherSettings { PlayerName = "Survivor", DoLogs = true, SkipIntro = false, Borderless = true });
        var loaded = new LauncherSettingsStore(path).Current;

        Assert.Equal(1, changed);
        Assert.Equal(("Survivor", true, false, true), (loaded.PlayerName, loaded.DoLogs, loaded.SkipIntro, loaded.Borderless));
        // Unparsable JSON yields defaults instead of an exception: an empty player name, SkipIntro
        // true, and ForceRealLaunch true.
        File.WriteAllText(path, "{ not json");
        var defaults = new LauncherSettingsStore(path).Current;
        Assert.Equal(("", true), (defaults.PlayerName, defaults.SkipIntro));
        Assert.True((await store.LoadAsync()).ForceRealLaunch);
    }

    [Fact]
    public async Task Tutorial_and_install_markers()
    {
        using var dir = new TempDir();
        var tutorial = new LauncherTutorialStore(dir.File("tutorial"));
        // The analytics path sits in a subfolder that does not exist yet, so marking must create
        // it.
        var analytics = new LauncherInstallAnalyticsStore(dir.File("sub/analytics"));

        Assert.False(tutorial.IsCompleted || analytics.IsReported);
        await tutorial.MarkCompletedAsync();
        await analytics.MarkReportedAsync();
        Assert.True(tutorial.IsCompleted && analytics.IsReported);
    }

    [Fact]
    public async Task Install_is_reported_once_and_not_marked_when_refused()
    {
        using var dir = new TempDir();
        // The stub lambda captures status, so reassigning it changes the answer to later requests.
        var status = HttpStatusCode.InternalServerError;
        var handler = new StubHandler(_ => new HttpResponseMessage(status));
        var api = new PlatformApiClient("http://api.test/", new HttpClient(handler));
        var store = new LauncherInstallAnalyticsStore(dir.File("analytics"));

        // The 500 leaves the marker unset, so the next call retries. After the 202, the third call
        // sends nothing, for two requests in all.
        await LauncherInstallAnalytics.ReportOnceAsync(api, store);
        Assert.False(store.IsReported);
        status = HttpStatusCode.Accepted;
        await LauncherInstallAnalytics.ReportOnceAsync(api, store);
        await LauncherInstallAnalytics.ReportOnceAsync(api, store);

        Assert.True(store.IsReported);
        Assert.Equal(2, handler.Requests.Count);
        // The second request is the accepted one; its body must carry the install event, the dayz
        // game id and this host's artifact platform.
        var (request, body) = handler.Requests[1];
        Assert.Equal((HttpMethod.Post, "http://api.test/api/analytics/events"), (request.Method, request.RequestUri!.ToString()));
        Assert.Contains("\"event\":\"install\",\"gameId\":\"dayz\"", body);
        Assert.Contains($"\"platform\":\"{LauncherHostPlatform.Current.ArtifactPlatform}\"", body);
    }
}
