using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace ElbeVio.Portal.Core;

/// <summary>Bookmarks and settings, kept as JSON files in one folder so they outlive the run.</summary>
public sealed class Store
{
    private readonly string _folder;

    public Settings Settings { get; }
    /// <summary>In the order they were added.</summary>
    public List<Bookmark> Bookmarks { get; }

    public Store(string folder)
    {
        _folder = folder;
        Settings = Load<Settings>("settings.json") ?? new Settings();
        Bookmarks = Load<List<Bookmark>>("bookmarks.json") ?? new List<Bookmark>();
    }

    public void SaveSettings() => Save("settings.json", Settings);

    public bool IsBookmarked(string url) => Bookmarks.Any(b => b.Url == url);

    /// <summary>Removes the bookmark with that URL, or adds one. The start page has no URL, so an
    /// empty one changes nothing.</summary>
    public void ToggleBookmark(string url, string title)
    {
        if (string.IsNullOrEmpty(url)) return;
        if (Bookmarks.RemoveAll(b => b.Url == url) == 0) Bookmarks.Add(new Bookmark { Url = url, Title = title });
        Save("bookmarks.json", Bookmarks);
    }

    private T Load<T>(string name)
    {
        string path = Path.Combine(_folder, name);
        return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) : default;
    }

    private void Save<T>(string name, T value)
    {
        Directory.CreateDirectory(_folder);
        File.WriteAllText(Path.Combine(_folder, name), JsonSerializer.Serialize(value));
    }
}

public sealed class Settings
{
    /// <summary>One of MainWindow's theme ids: light, dark, grey or system.</summary>
    public string Theme { get; set; } = "system";
    public bool TrackingReport { get; set; }
    public bool ClearOnExit { get; set; }
}

public sealed class Bookmark
{
    public string Url { get; set; }
    public string Title { get; set; }
}
