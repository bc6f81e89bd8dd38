using System.Security.Cryptography;
using RenraLio.Models;
using RenraLio.Services;

namespace RenraLio.Tests;

public class DownloadManagerTests
{
    static readonly byte[] Apk = TestSetup.Fixture("notes.apk");

    /// <summary>
    /// Answers /missing.apk with 404; any other path sends 16 KB of 1 MB and then stalls.
    /// </summary>
    static LoopbackServer MissingOrSlowServer() => new(async c =>
    {
        if (c.Request.Url!.AbsolutePath == "/missing.apk") { c.Response.StatusCode = 404; return; }
        c.Response.ContentLength64 = 1 << 20;
        await c.Response.OutputStream.WriteAsync(new byte[16384]);
        await c.Response.OutputStream.FlushAsync();
        await Task.Delay(10000);
    });

    /// <summary>
    /// Job 3: the served bytes land in the download folder, verify as a valid APK with its manifest
    /// values, and are recorded; Content-Disposition names the file and a taken name gets " (1)"; a
    /// verifier that throws leaves the download completed with its file.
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

        // Another program holding the finished file makes the verifier throw.
        FileStream? other = null;
        var pending = DownloadManager.Instance.StartAsync(server.Url + "files/notes.apk");
        var held = DownloadManager.Instance.Items[0];
        held.PropertyChanged += (_, _) => { if (held.Status == "Completed — verifying...") other ??= new FileStream(held.FilePath, FileMode.Open, FileAccess.Read, FileShare.None); };
        await pending;
        other?.Dispose();
        Assert.Equal((DownloadState.Completed, "Completed — verification error"), (held.State, held.Status));
        Assert.Equal(Apk, File.ReadAllBytes(held.FilePath));
    }

    /// <summary>
    /// Job 4: a 404 ends Failed, and a cancelled download ends Cancelled with its partial file
    /// deleted; both are recorded.
    /// </summary>
    [Fact]
    public async Task FailedAndCancelledDownloadsLeaveNoFileAndAreRecorded()
    {
        var folder = TestSetup.NewDownloadFolder();
        using var server = MissingOrSlowServer();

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
        var raised = new List<string?>();
        item.PropertyChanged += (_, e) => raised.Add(e.PropertyName);
        DownloadManager.Instance.Cancel(item);
        await task;

        Assert.Equal(DownloadState.Cancelled, item.State);
        Assert.Equal("Cancelled", item.Status);
        Assert.Contains(nameof(DownloadItem.State), raised);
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

    /// <summary>
    /// Job 8: a completed item whose file became an HTML page is reverified and its record
    /// updated, a verifier error is shown on it; a missing file or an unfinished item is left as it
    /// was.
    /// </summary>
    [Fact]
    public async Task VerifyAsyncReverifiesOnlyCompletedItemsWithAFile()
    {
        var folder = Directory.CreateDirectory(TestSetup.NewDownloadFolder()).FullName;
        var path = Path.Combine(folder, "app.apk");
        File.WriteAllText(path, "<html><body>Not found</body></html>");
        var item = new DownloadItem { Url = "http://localhost/app.apk", FileName = "app.apk", FilePath = path, State = DownloadState.Completed, VerificationStatus = "VALID APK", Status = "Completed — APK verified" };

        await DownloadManager.Instance.VerifyAsync(item);

        Assert.Equal("INVALID — HTML/error page", item.VerificationStatus);
        Assert.Equal("Completed — verification warning", item.Status);
        Assert.Contains(AppDataService.Instance.DownloadHistory, h => h.Id == item.Id && h.VerificationStatus == item.VerificationStatus);

        // Another program holding the file makes the verifier throw; the error is shown, not thrown.
        using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None)) await DownloadManager.Instance.VerifyAsync(item);
        Assert.Equal(("Verification error", "Completed — verification error"), (item.VerificationStatus, item.Status));

        var gone = new DownloadItem { FilePath = Path.Combine(folder, "gone.apk"), State = DownloadState.Completed, Status = "Completed — APK verified", VerificationStatus = "VALID APK" };
        var failed = new DownloadItem { FilePath = path, State = DownloadState.Failed, Status = "Failed: timeout" };
        await DownloadManager.Instance.VerifyAsync(gone);
        await DownloadManager.Instance.VerifyAsync(failed);
        Assert.Equal(("VALID APK", "Completed — APK verified"), (gone.VerificationStatus, gone.Status));
        Assert.Equal(("", "Failed: timeout"), (failed.VerificationStatus, failed.Status));
        Assert.DoesNotContain(AppDataService.Instance.DownloadHistory, h => h.Id == gone.Id || h.Id == failed.Id);
    }

    /// <summary>
    /// Job 9: an active download can be neither removed nor cleared; finished ones leave the list
    /// and the stored history.
    /// </summary>
    [Fact]
    public async Task RemoveAndClearKeepActiveDownloads()
    {
        TestSetup.NewDownloadFolder();
        using var server = MissingOrSlowServer();
        var manager = DownloadManager.Instance;
        var finished = await manager.StartAsync(server.Url + "missing.apk");
        var other = await manager.StartAsync(server.Url + "missing.apk");
        var task = manager.StartAsync(server.Url + "slow.apk");
        var active = manager.Items[0];

        manager.RemoveFromList(active);
        manager.RemoveFromList(finished);
        Assert.Contains(active, manager.Items);
        Assert.DoesNotContain(finished, manager.Items);
        Assert.DoesNotContain(AppDataService.Instance.DownloadHistory, h => h.Id == finished.Id);
        Assert.DoesNotContain(finished.Id.ToString(), File.ReadAllText(Path.Combine(TestSetup.DataDir, "downloads.json")));
        Assert.Contains(AppDataService.Instance.DownloadHistory, h => h.Id == other.Id);

        manager.ClearHistory();
        Assert.Equal([active], manager.Items);
        Assert.Empty(AppDataService.Instance.DownloadHistory);
        Assert.Equal("[]", File.ReadAllText(Path.Combine(TestSetup.DataDir, "downloads.json")));

        manager.Cancel(active);
        await task;
    }

    /// <summary>
    /// Job 10: stored records come back at a fresh start, in a fresh AppDataService and in a fresh
    /// DownloadManager's list, newest first by Started.
    /// </summary>
    [Fact]
    public void StoredHistoryIsListedNewestFirstAtStart()
    {
        var data = AppDataService.Instance;
        var older = new DownloadHistoryItem { Started = new DateTime(2026, 1, 1), FileName = "older.apk", State = DownloadState.Failed, BytesReceived = 50, TotalBytes = 200 };
        var newer = new DownloadHistoryItem { Started = new DateTime(2026, 2, 1), FileName = "newer.apk", VerificationStatus = "VALID APK", PackageName = "org.sample.notes" };
        data.DownloadHistory.Insert(0, older);
        data.DownloadHistory.Insert(1, newer);
        data.SaveDownloadHistory();

        var stored = TestSetup.Fresh<AppDataService>().DownloadHistory;
        Assert.Equal(data.DownloadHistory.Select(h => (h.Id, h.FileName, h.Started, h.State)), stored.Select(h => (h.Id, h.FileName, h.Started, h.State)));

        var listed = TestSetup.Fresh<DownloadManager>().Items.Where(i => i.Id == older.Id || i.Id == newer.Id).ToList();
        Assert.Equal([newer.Id, older.Id], listed.Select(i => i.Id));
        Assert.Equal(("newer.apk", "VALID APK", "org.sample.notes", 100.0), (listed[0].FileName, listed[0].VerificationStatus, listed[0].PackageName, listed[0].Progress));
        Assert.Equal((DownloadState.Failed, 25.0), (listed[1].State, listed[1].Progress));
    }

    /// <summary>
    /// Job 13: a page's download keeps its suggested name in the download folder, sanitized and
    /// made unique; a blank suggestion gets a timestamped name.
    /// </summary>
    [Fact]
    public void PrepareWebViewTargetPicksAFreeSanitizedPathInTheDownloadFolder()
    {
        var folder = TestSetup.NewDownloadFolder();
        Assert.Equal(Path.Combine(folder, "app.apk"), DownloadManager.PrepareWebViewTarget("/home/user/Downloads/app.apk"));
        Assert.True(Directory.Exists(folder));
        Assert.Equal(Path.Combine(folder, "bad_name.apk"), DownloadManager.PrepareWebViewTarget("bad\0name.apk"));
        File.WriteAllText(Path.Combine(folder, "app.apk"), "x");
        Assert.Equal(Path.Combine(folder, "app (1).apk"), DownloadManager.PrepareWebViewTarget("app.apk"));
        Assert.Matches(@"^download-\d{8}-\d{6}\.bin$", Path.GetFileName(DownloadManager.PrepareWebViewTarget(" ")));
    }
}
