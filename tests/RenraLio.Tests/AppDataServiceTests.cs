/*
 * Checks that AppDataService's settings, favorites and browsing history survive a restart, which
 * is simulated by TestSetup.Fresh building a new instance whose private constructor reloads the
 * files under the temporary data folder. It also checks that a broken settings file falls back to
 * defaults and that saving history keeps only the newest 500 entries.
 */
using RenraLio.Models;
using RenraLio.Services;

namespace RenraLio.Tests;

public class AppDataServiceTests
{
    /// <summary>
    /// Jobs 14, 15 and 17: settings, a favorite and a history entry saved through the Save methods
    /// are read back at a fresh start, which also creates the saved download folder.
    /// </summary>
    [Fact]
    public void SavedSettingsFavoritesAndHistoryAreReadBackAtStart()
    {
        _ = AppDataService.Instance;
        var folder = Path.Combine(TestSetup.Root, "chosen folder");
        var first = TestSetup.Fresh<AppDataService>();
        first.Settings.DownloadFolder = folder;
        first.Settings.HomePage = "https://example.org/start";
        first.Settings.OpenFolderWhenComplete = true;
        first.SaveSettings();
        first.Favorites.Insert(0, new Favorite { Title = "Example", Url = "https://example.org/" });
        first.SaveFavorites();
        first.AddHistory("https://example.org/visited");

        var again = TestSetup.Fresh<AppDataService>();
        Assert.Equal((folder, "https://example.org/start", true), (again.Settings.DownloadFolder, again.Settings.HomePage, again.Settings.OpenFolderWhenComplete));
        Assert.True(Directory.Exists(folder));
        // Comparing Added with the first instance's value shows the timestamp is read back from
        // the file and not reset at load.
        Assert.Equal(("Example", "https://example.org/", first.Favorites[0].Added), (again.Favorites[0].Title, again.Favorites[0].Url, again.Favorites[0].Added));
        Assert.Equal("https://example.org/visited", again.History[0].Url);
    }

    /// <summary>
    /// A corrupt settings.json falls back to the defaults; history keeps the newest 500 entries.
    /// </summary>
    [Fact]
    public void CorruptSettingsFallBackAndHistoryIsCapped()
    {
        // Creating the shared instance before the broken file is written means only the fresh
        // instance below loads the bad JSON.
        _ = AppDataService.Instance;
        File.WriteAllText(Path.Combine(TestSetup.DataDir, "settings.json"), "{ not json");
        var data = TestSetup.Fresh<AppDataService>();
        Assert.Equal("https://www.google.com/", data.Settings.HomePage);
        Assert.False(data.Settings.OpenFolderWhenComplete);
        // The default folder comes from HOME, which TestSetup pointed at Root/home.
        Assert.StartsWith(Path.Combine(TestSetup.Root, "home", "Downloads"), data.Settings.DownloadFolder);

        data.History.Clear();
        // Worked example: entries 0 to 499 plus the new one make 501, so the cap drops "499", the
        // new URL goes first and "498" becomes the last entry.
        data.History.AddRange(Enumerable.Range(0, 500).Select(i => new HistoryItem { Url = "https://example.org/" + i }));
        data.AddHistory("https://example.org/new");
        var saved = TestSetup.Fresh<AppDataService>().History;
        Assert.Equal(500, saved.Count);
        Assert.Equal("https://example.org/new", saved[0].Url);
        Assert.Equal("https://example.org/498", saved[^1].Url);
    }
}
