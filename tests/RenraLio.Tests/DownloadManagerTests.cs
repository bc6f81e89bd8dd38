using System.Security.Cryptography;
using RenraLio.Models;
using RenraLio.Services;

namespace RenraLio.Tests;

public class DownloadManagerTests
{
    static readonly byte[] Apk = TestSetup.Fixture("notes.apk");

    /// <summary>
    /// Job 3: the served bytes land in the download folder, verify as a valid APK with its manifest
    /// values, and are recorded; Content-Disposition names the file and a taken name gets " (1)".
    /// </summary>
    [Fact]
    public async Task StartAsyncSavesVerifiesReadsMetadataAndRecords()
    {
        var folder = TestSetup.NewDownloadFolder();
        using var server = new LoopbackServer(c =>
        {
            if (c.Request.Url!.AbsolutePath == "/get") c.Response.AddHeader("Content-Disposition", "attachment; filename=\"named.apk\"");
            return LoopbackServer.Send(c, Apk);
        });

        var item = await DownloadManager.Instance.StartAsync(server.Url + "files/notes.apk");

        Assert.Equal(DownloadState.Completed, item.State);
        Assert.Equal("VALID APK", item.VerificationStatus);
        Assert.Equal("Completed — APK verified", item.Status);
        Assert.Equal(("org.sample.notes", "1.2.3", "42", "21", "34", "Sample Notes"), (item.PackageName, item.VersionName, item.VersionCode, item.MinSdk, item.TargetSdk, item.AppLabel));
        Assert.Equal(Path.Combine(folder, "notes.apk"), item.FilePath);
        Assert.Equal(Apk, File.ReadAllBytes(item.FilePath));
        Assert.Equal(Apk.Length, item.VerifiedFileSize);
        Assert.Equal(Convert.ToHexString(SHA256.HashData(Apk)), item.Sha256);
        Assert.Contains(AppDataService.Instance.DownloadHistory, h => h.Id == item.Id && h.VerificationStatus == "VALID APK" && h.PackageName == "org.sample.notes");

        var first = await DownloadManager.Instance.StartAsync(server.Url + "get?id=1");
        var second = await DownloadManager.Instance.StartAsync(server.Url + "get?id=1");
        Assert.Equal(Path.Combine(folder, "named.apk"), first.FilePath);
        Assert.Equal(Path.Combine(folder, "named (1).apk"), second.FilePath);
        Assert.Equal(Apk, File.ReadAllBytes(second.FilePath));
    }

    /// <summary>
    /// Job 4: a 404 ends Failed, and a cancelled download ends Cancelled with its partial file
    /// deleted; both are recorded.
    /// </summary>
    [Fact]
    public async Task FailedAndCancelledDownloadsLeaveNoFileAndAreRecorded()
    {
        var folder = TestSetup.NewDownloadFolder();
        using var server = new LoopbackServer(async c =>
        {
            if (c.Request.Url!.AbsolutePath == "/missing.apk") { c.Response.StatusCode = 404; return; }
            c.Response.ContentLength64 = 1 << 20;
            await c.Response.OutputStream.WriteAsync(new byte[16384]);
            await c.Response.OutputStream.FlushAsync();
            await Task.Delay(10000);
        });

        var failed = await DownloadManager.Instance.StartAsync(server.Url + "missing.apk");
        Assert.Equal(DownloadState.Failed, failed.State);
        Assert.StartsWith("Failed: ", failed.Status);
        Assert.Contains("404", failed.Status);
        Assert.Contains(AppDataService.Instance.DownloadHistory, h => h.Id == failed.Id && h.State == DownloadState.Failed);

        var task = DownloadManager.Instance.StartAsync(server.Url + "slow.apk");
        var item = DownloadManager.Instance.Items[0];
        for (int i = 0; i < 500 && item.BytesReceived == 0; i++) await Task.Delay(20);
        Assert.Equal(DownloadState.Downloading, item.State);
        Assert.True(File.Exists(item.FilePath));
        DownloadManager.Instance.Cancel(item);
        await task;

        Assert.Equal(DownloadState.Cancelled, item.State);
        Assert.Equal("Cancelled", item.Status);
        Assert.False(File.Exists(item.FilePath));
        Assert.Empty(Directory.GetFiles(folder));
        Assert.Contains(AppDataService.Instance.DownloadHistory, h => h.Id == item.Id && h.State == DownloadState.Cancelled);
    }

    /// <summary>
    /// Job 5: retrying a finished direct download fetches its URL again under its old file name.
    /// </summary>
    [Fact]
    public async Task RetryAsyncDownloadsAgainWithTheOldFileName()
    {
        var folder = TestSetup.NewDownloadFolder();
        int requests = 0;
        using var server = new LoopbackServer(c =>
        {
            if (Interlocked.Increment(ref requests) == 1) c.Response.AddHeader("Content-Disposition", "attachment; filename=\"first-name.apk\"");
            return LoopbackServer.Send(c, Apk);
        });
        var item = await DownloadManager.Instance.StartAsync(server.Url + "latest");

        var retried = await DownloadManager.Instance.RetryAsync(item);

        Assert.Equal(2, requests);
        Assert.NotSame(item, retried);
        Assert.Equal(item.Url, retried.Url);
        Assert.Equal(DownloadState.Completed, retried.State);
        Assert.Equal("first-name.apk", retried.FileName);
        Assert.Equal(Path.Combine(folder, "first-name (1).apk"), retried.FilePath);
        Assert.Equal(Apk, File.ReadAllBytes(retried.FilePath));
    }
}
