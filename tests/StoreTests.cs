using System;
using System.IO;
using ElbeVio.Portal.Core;
using Xunit;

namespace ElbeVio.Portal.Tests;

public sealed class StoreTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "elbevio-tests-" + Guid.NewGuid());

    public void Dispose()
    {
        if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
    }

    [Fact]
    public void BookmarkToggledOnAndOffIsSeenByANewStore()
    {
        new Store(_folder).ToggleBookmark("https://news.example/", "News");
        var reopened = new Store(_folder);
        Assert.True(reopened.IsBookmarked("https://news.example/"));
        Assert.Equal("News", Assert.Single(reopened.Bookmarks).Title);

        reopened.ToggleBookmark("https://news.example/", "News");
        Assert.Empty(new Store(_folder).Bookmarks);
    }

    [Fact]
    public void EmptyUrlChangesNothing()
    {
        var store = new Store(_folder);
        store.ToggleBookmark("", "New Tab");
        Assert.Empty(store.Bookmarks);
        Assert.False(Directory.Exists(_folder));
    }

    [Fact]
    public void SettingsStartAtDefaultsAndOutliveTheRun()
    {
        var store = new Store(_folder);
        Assert.Equal("system", store.Settings.Theme);
        Assert.False(store.Settings.TrackingReport);
        Assert.False(store.Settings.ClearOnExit);

        store.Settings.Theme = "grey";
        store.Settings.TrackingReport = true;
        store.SaveSettings();
        var reopened = new Store(_folder).Settings;
        Assert.Equal("grey", reopened.Theme);
        Assert.True(reopened.TrackingReport);
        Assert.False(reopened.ClearOnExit);
    }
}
