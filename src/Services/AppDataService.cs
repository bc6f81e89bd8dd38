/*
 * Keeps the app's settings, favorites, browsing history and download history in memory behind one
 * shared instance. Each is loaded from its own JSON file in a per-user RenraLio folder when the
 * instance is built, and written back only when the matching Save method is called. A missing or
 * unreadable file yields empty data, which the next save overwrites.
 */
using System.IO;
using System.Text.Json;
using RenraLio.Models;

namespace RenraLio.Services;

public sealed class AppDataService
{
    public static AppDataService Instance { get; } = new();
    private readonly string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenraLio");
    private readonly JsonSerializerOptions opt = new() { WriteIndented = true };
    public AppSettings Settings { get; private set; } = new();
    public List<Favorite> Favorites { get; private set; } = new();
    public List<HistoryItem> History { get; private set; } = new();
    public List<DownloadHistoryItem> DownloadHistory { get; private set; } = new();

    private AppDataService()
    {
        Directory.CreateDirectory(dir);
        // Load returns default for a missing, unreadable or malformed file, and the fallback
        // replaces it with a fresh object.
        Settings = Load<AppSettings>("settings.json") ?? new();
        Favorites = Load<List<Favorite>>("favorites.json") ?? new();
        History = Load<List<HistoryItem>>("history.json") ?? new();
        DownloadHistory = Load<List<DownloadHistoryItem>>("downloads.json") ?? new();
        // Runs after settings load, because the download folder comes from the loaded settings.
        Directory.CreateDirectory(Settings.DownloadFolder);
    }

    private T? Load<T>(string f)
    {
        // Any read or parse error is swallowed and treated like a missing file.
        try { var p = Path.Combine(dir, f); return File.Exists(p) ? JsonSerializer.Deserialize<T>(File.ReadAllText(p)) : default; }
        catch { return default; }
    }
    /// <summary>
    /// Save has no try/catch, so a write or serialization error reaches the caller of the Save
    /// method.
    /// </summary>
    private void Save<T>(string f, T v) => File.WriteAllText(Path.Combine(dir, f), JsonSerializer.Serialize(v, opt));
    public void SaveSettings() => Save("settings.json", Settings);
    public void SaveFavorites() => Save("favorites.json", Favorites);
    public void SaveHistory() => Save("history.json", History);
    public void SaveDownloadHistory() => Save("downloads.json", DownloadHistory);
    public void AddHistory(string url)
    {
        // Newest visits go first; the list is saved on every call.
        History.Insert(0, new HistoryItem { Url = url });
        // Caps history at 500 entries: inserting a 501st drops the oldest one at the end.
        if (History.Count > 500) History.RemoveRange(500, History.Count - 500);
        SaveHistory();
    }
}
