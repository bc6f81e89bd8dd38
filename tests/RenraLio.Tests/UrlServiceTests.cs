/*
 * Checks UrlService.Normalize's rules for typed input, and that AddHistory puts the normalized
 * address first both in memory and in history.json.
 */
using System.Text.Json;
using RenraLio.Models;
using RenraLio.Services;

namespace RenraLio.Tests;

public class UrlServiceTests
{
    /// <summary>
    /// Job 2: typed input is normalized, and the normalized address goes first into History and
    /// into history.json.
    /// </summary>
    [Fact]
    public void NormalizeAppliesItsRulesAndAddHistoryRecordsTheResult()
    {
        // Trimmed digit strings of 4 to 8 characters become a short link, while 3 and 9 digits
        // fall outside that range and are searched instead.
        Assert.Equal("https://go.aftvnews.com/1234", UrlService.Normalize(" 1234 "));
        Assert.Equal("https://go.aftvnews.com/12345678", UrlService.Normalize("12345678"));
        Assert.Equal("https://www.google.com/search?q=123", UrlService.Normalize("123"));
        Assert.Equal("https://www.google.com/search?q=123456789", UrlService.Normalize("123456789"));
        Assert.Equal("http://example.org/a?b=1", UrlService.Normalize("http://example.org/a?b=1"));
        Assert.Equal("https://example.org/", UrlService.Normalize("https://example.org"));
        Assert.Equal("https://example.org/page", UrlService.Normalize("example.org/page"));
        // Text with spaces is treated as a search even when it contains a dot, with spaces escaped
        // as %20 and & as %26.
        Assert.Equal("https://www.google.com/search?q=free%20apps%20%26%20more", UrlService.Normalize("free apps & more"));
        Assert.Equal("https://www.google.com/search?q=my.file%20name", UrlService.Normalize("my.file name"));

        var url = UrlService.Normalize("example.net");
        AppDataService.Instance.AddHistory(url);
        Assert.Equal(url, AppDataService.Instance.History[0].Url);
        // Reading the file directly shows that AddHistory saves at once, not just in memory.
        var saved = JsonSerializer.Deserialize<List<HistoryItem>>(File.ReadAllText(Path.Combine(TestSetup.DataDir, "history.json")))!;
        Assert.Equal(url, saved[0].Url);
    }
}
