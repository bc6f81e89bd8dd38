using System.Globalization;
using RenraLio.Models;

namespace RenraLio.Tests;

public class DownloadItemTests
{
    /// <summary>
    /// Job 19: the list texts, with and without a known total, and the change events that keep
    /// the Downloads page's Progress and Size columns current.
    /// </summary>
    [Fact]
    public void ProgressAndFileSizeTextsAreFormattedAndNotified()
    {
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        var item = new DownloadItem { TotalBytes = 104857600, BytesReceived = 52428800, Progress = 50, SpeedBytesPerSecond = 1048576 };
        Assert.Equal("50.0%  50 MB / 100 MB  1 MB/s", item.ProgressText);

        var changed = new List<string?>();
        item.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        item.TotalBytes = null;
        item.BytesReceived = 1536;
        item.SpeedBytesPerSecond = 99.9;
        Assert.Equal("1.5 KB  99 B/s", item.ProgressText);
        Assert.Equal(3, changed.Count(n => n == nameof(DownloadItem.ProgressText)));

        Assert.Equal("", item.FileSizeText);
        item.VerifiedFileSize = 5L * 1024 * 1024 * 1024 * 1024;
        Assert.Equal("5120 GB", item.FileSizeText);
        Assert.Contains(nameof(DownloadItem.FileSizeText), changed);
    }
}
