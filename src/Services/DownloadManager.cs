/*
 * Runs and tracks downloads for the UI through one shared instance. StartAsync streams a URL with
 * HttpClient into the download folder, while TrackWebViewDownload mirrors a download that WebView2
 * performs, updating the same kind of DownloadItem from its events. Completed downloads of both
 * kinds go through VerifyAndRecordCompletedAsync, which checks the file with
 * ApkVerificationService, fills in package metadata and saves a snapshot through SaveHistory into
 * AppDataService's download history. The tokens and webViewOperations maps key live downloads by
 * item Id so Cancel and RetryAsync can reach them; items rebuilt from saved history appear in
 * neither.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Diagnostics;
using System.Net.Http;
using Microsoft.Web.WebView2.Core;
using RenraLio.Models;

namespace RenraLio.Services;

public sealed class DownloadManager
{
    public static DownloadManager Instance { get; } = new();
    public ObservableCollection<DownloadItem> Items { get; } = new();
    /// <summary>
    /// One cancellation source per running HTTP download, removed when StartAsync finishes.
    /// </summary>
    private readonly Dictionary<Guid, CancellationTokenSource> tokens = new();
    /// <summary>
    /// WebView2 operations kept while in progress, and after an interruption only if they can
    /// resume, so RetryAsync can resume them.
    /// </summary>
    private readonly Dictionary<Guid, CoreWebView2DownloadOperation> webViewOperations = new();
    private readonly HttpClient http;

    private DownloadManager()
    {
        // Loading saved history here also touches AppDataService.Instance, so its JSON files are
        // read before the first download starts.
        LoadPersistentHistory();
        var handler = new HttpClientHandler { AllowAutoRedirect = true, AutomaticDecompression = System.Net.DecompressionMethods.All };
        http = new HttpClient(handler);
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64) RenraLio/1.0");
    }

    /// <summary>
    /// Awaits the whole transfer and verification before returning the item; HTTP, stream and file
    /// errors inside the try end as a Failed or Cancelled item rather than an exception.
    /// </summary>
    public async Task<DownloadItem> StartAsync(string url, string? suggested = null)
    {
        var folder = AppDataService.Instance.Settings.DownloadFolder;
        Directory.CreateDirectory(folder);
        var item = new DownloadItem { Url = url, State = DownloadState.Downloading, Status = "Connecting..." };
        // Inserted at the top before any network work, so the list shows "Connecting..." at once.
        Items.Insert(0, item);
        var cts = new CancellationTokenSource(); tokens[item.Id] = cts;
        try
        {
            // ResponseHeadersRead returns as soon as the headers arrive, so the body is streamed
            // in chunks rather than buffered whole.
            using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cts.Token);
            resp.EnsureSuccessStatusCode();
            // The URL after redirects replaces the original, so a later retry goes straight to it.
            var finalUrl = resp.RequestMessage?.RequestUri?.ToString() ?? url;
            item.Url = finalUrl;
            var name = Sanitize(ChooseFileName(suggested, resp, finalUrl));
            item.FileName = name;
            // If "app.apk" already exists, Unique returns "app (1).apk", then "app (2).apk", and
            // so on.
            var path = Unique(Path.Combine(folder, name));
            // Null when the server sends no Content-Length; progress then stays at 0 until
            // completion sets it to 100.
            item.TotalBytes = resp.Content.Headers.ContentLength;
            item.Status = "Downloading";
            await using var src = await resp.Content.ReadAsStreamAsync(cts.Token);
            // CreateNew never overwrites; Unique has already picked an unused name. The path is kept
            // only once this download has made the file, so a failed create deletes no other file.
            await using var dst = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 81920, true);
            item.FilePath = path;
            // last and lastMs remember the byte count and time of the previous speed sample.
            var buf = new byte[81920]; long total = 0; long last = 0; long lastMs = 0; var sw = Stopwatch.StartNew(); int n;
            while ((n = await src.ReadAsync(buf, cts.Token)) > 0)
            {
                await dst.WriteAsync(buf.AsMemory(0, n), cts.Token);
                total += n; item.BytesReceived = total;
                // For example, 5,000,000 of 20,000,000 bytes gives Progress 25.
                if (item.TotalBytes is > 0) item.Progress = total * 100.0 / item.TotalBytes.Value;
                var now = sw.ElapsedMilliseconds;
                // Speed is sampled at most every 500 ms: 1,048,576 bytes over 512 ms gives
                // 2,048,000 bytes per second.
                if (now - lastMs >= 500) { item.SpeedBytesPerSecond = (total - last) / ((now - lastMs)/1000.0); last = total; lastMs = now; }
            }
            // Closed before verifying, so the verifier reads the whole file and can open it.
            await dst.DisposeAsync();
            // The item is marked Completed before verification, which only changes Status and the
            // verification fields.
            item.Progress = 100; item.State = DownloadState.Completed; item.Status = "Completed — verifying..."; item.SpeedBytesPerSecond = 0;
            await VerifyAndRecordCompletedAsync(item);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested) { item.State = DownloadState.Cancelled; item.Status = "Cancelled"; DeletePartial(item.FilePath); SaveHistory(item); }
        catch (Exception ex) { item.State = DownloadState.Failed; item.Status = "Failed: " + ex.Message; DeletePartial(item.FilePath); SaveHistory(item); }
        finally { tokens.Remove(item.Id); }
        return item;
    }

    /// <summary>
    /// Returns immediately; the item changes later as the operation's events fire.
    /// </summary>
    public DownloadItem TrackWebViewDownload(CoreWebView2DownloadOperation op, string targetPath)
    {
        var item = new DownloadItem
        {
            Url = op.Uri,
            FileName = Path.GetFileName(targetPath),
            FilePath = targetPath,
            State = DownloadState.Downloading,
            Status = "Downloading",
            TotalBytes = op.TotalBytesToReceive is > 0 ? (long)op.TotalBytesToReceive.Value : null
        };
        Items.Insert(0, item);
        webViewOperations[item.Id] = op;

        long last = 0;
        long lastMs = 0;
        var sw = Stopwatch.StartNew();
        // The closure keeps its own last and lastMs, so each tracked download samples speed
        // separately, as in StartAsync.
        void updateProgress()
        {
            item.BytesReceived = op.BytesReceived;
            if (item.TotalBytes is > 0) item.Progress = item.BytesReceived * 100.0 / item.TotalBytes.Value;
            var now = sw.ElapsedMilliseconds;
            if (now - lastMs >= 500)
            {
                item.SpeedBytesPerSecond = (item.BytesReceived - last) / ((now - lastMs) / 1000.0);
                last = item.BytesReceived;
                lastMs = now;
            }
        }
        op.BytesReceivedChanged += (_, _) => updateProgress();
        op.StateChanged += (_, _) =>
        {
            updateProgress();
            switch (op.State)
            {
                case CoreWebView2DownloadState.InProgress:
                    item.State = DownloadState.Downloading;
                    item.Status = "Downloading";
                    break;
                case CoreWebView2DownloadState.Completed:
                    item.Progress = 100;
                    item.SpeedBytesPerSecond = 0;
                    item.State = DownloadState.Completed;
                    item.Status = "Completed — verifying...";
                    webViewOperations.Remove(item.Id);
                    // Started without awaiting; VerifyAndRecordCompletedAsync catches its own
                    // errors, and it also saves the history entry.
                    _ = VerifyAndRecordCompletedAsync(item);
                    break;
                case CoreWebView2DownloadState.Interrupted:
                    item.SpeedBytesPerSecond = 0;
                    // A resumable operation stays in the map so RetryAsync can call Resume on it.
                    if (!op.CanResume) webViewOperations.Remove(item.Id);
                    // A user cancel becomes Cancelled; every other interrupt reason becomes Failed
                    // with readable text.
                    if (op.InterruptReason == CoreWebView2DownloadInterruptReason.UserCanceled)
                    {
                        item.State = DownloadState.Cancelled;
                        item.Status = "Cancelled";
                    }
                    else
                    {
                        item.State = DownloadState.Failed;
                        item.Status = "Failed: " + FriendlyInterrupt(op.InterruptReason);
                    }
                    // Interrupted downloads are saved here; completed ones are saved after
                    // verification.
                    SaveHistory(item);
                    break;
            }
        };
        return item;
    }

    /// <summary>
    /// Checks both maps, so it works for either download kind; for finished items or items from
    /// saved history it does nothing.
    /// </summary>
    public void Cancel(DownloadItem i) { if (tokens.TryGetValue(i.Id, out var c)) c.Cancel(); if (webViewOperations.TryGetValue(i.Id, out var op)) op.Cancel(); }
    /// <summary>
    /// Resumes a resumable WebView2 operation on the same item; otherwise starts a new HTTP
    /// download, added as a new item, from the item's URL with its old file name as the suggestion.
    /// </summary>
    public Task<DownloadItem> RetryAsync(DownloadItem i)
    {
        if (webViewOperations.TryGetValue(i.Id, out var op) && op.CanResume)
        {
            i.State = DownloadState.Downloading;
            i.Status = "Resuming...";
            op.Resume();
            return Task.FromResult(i);
        }
        return StartAsync(i.Url, i.FileName);
    }
    /// <summary>
    /// Builds a free, sanitized path in the download folder from the file name WebView2 suggests.
    /// </summary>
    public static string PrepareWebViewTarget(string suggestedPath)
    {
        var folder = AppDataService.Instance.Settings.DownloadFolder;
        Directory.CreateDirectory(folder);
        var name = Path.GetFileName(suggestedPath);
        // An empty name becomes a timestamped .bin name, such as download-20240101-120000.bin.
        if (string.IsNullOrWhiteSpace(name)) name = $"download-{DateTime.Now:yyyyMMdd-HHmmss}.bin";
        name = Sanitize(name);
        return Unique(Path.Combine(folder, name));
    }

    /// <summary>
    /// Picks the name in order: Content-Disposition filename* then filename, the caller's
    /// suggestion, the last segment of the URL path, and finally a timestamped .bin name.
    /// </summary>
    private static string ChooseFileName(string? suggested, HttpResponseMessage r, string url)
    {
        var disposition = r.Content.Headers.ContentDisposition;
        var headerName = DecodeContentDispositionName(disposition?.FileNameStar ?? disposition?.FileName);
        if (!string.IsNullOrWhiteSpace(headerName)) return headerName;
        if (!string.IsNullOrWhiteSpace(suggested)) return Path.GetFileName(suggested);
        var fromUrl = string.Empty;
        // For a URL ending in /files/app%20v2.apk this yields "app v2.apk"; a parse error leaves
        // it empty.
        try { fromUrl = Path.GetFileName(Uri.UnescapeDataString(new Uri(url).AbsolutePath)); } catch { }
        if (!string.IsNullOrWhiteSpace(fromUrl)) return fromUrl;
        return $"download-{DateTime.Now:yyyyMMdd-HHmmss}.bin";
    }
    /// <summary>
    /// Strips whitespace and quotes, percent-decodes, then keeps only the last path segment, so
    /// "../x.apk" becomes "x.apk".
    /// </summary>
    private static string? DecodeContentDispositionName(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var name = value.Trim().Trim('"');
        try { name = Uri.UnescapeDataString(name); } catch { }
        return Path.GetFileName(name);
    }
    /// <summary>
    /// Reasons not listed fall back to the enum member's name.
    /// </summary>
    private static string FriendlyInterrupt(CoreWebView2DownloadInterruptReason reason) => reason switch
    {
        CoreWebView2DownloadInterruptReason.FileAccessDenied => "file access denied",
        CoreWebView2DownloadInterruptReason.FileNoSpace => "not enough disk space",
        CoreWebView2DownloadInterruptReason.FileNameTooLong => "filename too long",
        CoreWebView2DownloadInterruptReason.NetworkDisconnected => "network disconnected",
        CoreWebView2DownloadInterruptReason.NetworkTimeout => "network timeout",
        CoreWebView2DownloadInterruptReason.ServerBadContent => "server returned invalid content",
        CoreWebView2DownloadInterruptReason.ServerUnauthorized => "server authorization failed",
        CoreWebView2DownloadInterruptReason.ServerForbidden => "server refused the download",
        CoreWebView2DownloadInterruptReason.NetworkServerDown => "server unreachable",
        _ => reason.ToString()
    };
    /// <summary>
    /// Replaces each invalid file-name character with '_', so "a:b.apk" becomes "a_b.apk"; a name
    /// left blank becomes a timestamped .bin name.
    /// </summary>
    private static string Sanitize(string n) { foreach (var c in Path.GetInvalidFileNameChars()) n = n.Replace(c,'_'); return string.IsNullOrWhiteSpace(n) ? $"download-{DateTime.Now:yyyyMMdd-HHmmss}.bin" : n; }
    /// <summary>
    /// Tries " (1)", " (2)" and so on before the extension until it finds a path that does not
    /// exist.
    /// </summary>
    private static string Unique(string p) { if (!File.Exists(p)) return p; var d=Path.GetDirectoryName(p)!; var b=Path.GetFileNameWithoutExtension(p); var e=Path.GetExtension(p); int i=1; while(true){var q=Path.Combine(d,$"{b} ({i}){e}"); if(!File.Exists(q))return q; i++;}}
    /// <summary>
    /// An empty path, as when a download fails before its file is created, deletes nothing; delete
    /// errors are ignored.
    /// </summary>
    private static void DeletePartial(string path) { try { if (!string.IsNullOrWhiteSpace(path) && File.Exists(path)) File.Delete(path); } catch { } }
    /// <summary>
    /// Opens Explorer with the file selected, only when the setting is on and the file still
    /// exists.
    /// </summary>
    private static void OpenFolderOnComplete(DownloadItem item) { if (AppDataService.Instance.Settings.OpenFolderWhenComplete && File.Exists(item.FilePath)) Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + item.FilePath + "\"") { UseShellExecute = true }); }

    public void RemoveFromList(DownloadItem item)
    {
        // Active downloads cannot be removed.
        if (item.State == DownloadState.Downloading) return;
        Items.Remove(item);
        AppDataService.Instance.DownloadHistory.RemoveAll(x => x.Id == item.Id);
        AppDataService.Instance.SaveDownloadHistory();
    }

    public void ClearHistory()
    {
        // Active downloads stay in the list, though the saved history is cleared entirely.
        foreach (var item in Items.Where(x => x.State != DownloadState.Downloading).ToList()) Items.Remove(item);
        AppDataService.Instance.DownloadHistory.Clear();
        AppDataService.Instance.SaveDownloadHistory();
    }

    private void LoadPersistentHistory()
    {
        // Newest first, matching the insert-at-top order of new downloads.
        foreach (var item in AppDataService.Instance.DownloadHistory.OrderByDescending(x => x.Started))
        {
            Items.Add(new DownloadItem
            {
                Id = item.Id, Url = item.Url, FileName = item.FileName, FilePath = item.FilePath, Started = item.Started, State = item.State, Status = item.Status,
                BytesReceived = item.BytesReceived, TotalBytes = item.TotalBytes,
                Progress = item.State == DownloadState.Completed ? 100 : item.TotalBytes is > 0 ? item.BytesReceived * 100.0 / item.TotalBytes.Value : 0,
                VerificationStatus = item.VerificationStatus, VerificationDetails = item.VerificationDetails, VerifiedFileSize = item.VerifiedFileSize, Sha256 = item.Sha256,
                PackageName = item.PackageName, VersionName = item.VersionName, VersionCode = item.VersionCode, MinSdk = item.MinSdk, TargetSdk = item.TargetSdk, AppLabel = item.AppLabel, AppIconPath = item.AppIconPath
            });
        }
    }

    private static async Task VerifyCompletedAsync(DownloadItem item)
    {
        // A missing file leaves the item unchanged.
        if (!File.Exists(item.FilePath)) return;
        var result = await ApkVerificationService.VerifyAsync(item.FilePath);
        item.VerificationStatus = result.Status;
        item.VerificationDetails = result.Details;
        item.VerifiedFileSize = result.FileSize;
        item.Sha256 = result.Sha256;
        if (result.Status.Equals("VALID APK", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                // Metadata is read only for a VALID APK; its failure is appended to the details
                // and does not change the verification status.
                var metadata = ApkMetadataService.Extract(item.FilePath, result.Sha256);
                item.PackageName = metadata.PackageName;
                item.VersionName = metadata.VersionName;
                item.VersionCode = metadata.VersionCode;
                item.MinSdk = metadata.MinSdk;
                item.TargetSdk = metadata.TargetSdk;
                item.AppLabel = metadata.AppLabel;
                item.AppIconPath = metadata.IconPath;
            }
            catch (Exception ex)
            {
                item.VerificationDetails += " Metadata: " + ex.Message;
            }
        }
        // "INVALID — ..." does not start with "VALID", so only VALID APK gets the verified text.
        item.Status = result.Status.StartsWith("VALID", StringComparison.OrdinalIgnoreCase) ? "Completed — APK verified" : "Completed — verification warning";
    }

    /// <summary>
    /// Catches everything, so a verification error leaves a completed download and its file as they
    /// are; the browser path also runs it fire-and-forget from an event handler.
    /// </summary>
    private static async Task VerifyAndRecordCompletedAsync(DownloadItem item)
    {
        try
        {
            await VerifyCompletedAsync(item);
            SaveHistory(item);
            // Saving comes before opening the folder, so the history entry is written even if
            // starting Explorer throws.
            OpenFolderOnComplete(item);
        }
        catch (Exception ex)
        {
            item.VerificationStatus = "Verification error";
            item.VerificationDetails = ex.Message;
            item.Status = "Completed — verification error";
            SaveHistory(item);
        }
    }

    /// <summary>
    /// Re-verifies only completed downloads whose file still exists; a verification error is shown
    /// on the item, as after a download.
    /// </summary>
    public async Task VerifyAsync(DownloadItem item)
    {
        if (item.State != DownloadState.Completed || !File.Exists(item.FilePath)) return;
        item.Status = "Completed — verifying...";
        try { await VerifyCompletedAsync(item); }
        catch (Exception ex) { item.VerificationStatus = "Verification error"; item.VerificationDetails = ex.Message; item.Status = "Completed — verification error"; }
        // Saved whether verification succeeded or not, so the stored entry reflects the latest
        // result.
        SaveHistory(item);
    }

    /// <summary>
    /// Keeps one history entry per Id: any earlier copy is removed and a fresh snapshot goes to the
    /// front, with Finished set to the current time on every save.
    /// </summary>
    private static void SaveHistory(DownloadItem item)
    {
        var s = AppDataService.Instance;
        s.DownloadHistory.RemoveAll(x => x.Id == item.Id);
        s.DownloadHistory.Insert(0, new DownloadHistoryItem
        {
            Id = item.Id, Url = item.Url, FileName = item.FileName, FilePath = item.FilePath, Started = item.Started, Finished = DateTime.Now,
            State = item.State, Status = item.Status, BytesReceived = item.BytesReceived, TotalBytes = item.TotalBytes,
            VerificationStatus = item.VerificationStatus, VerificationDetails = item.VerificationDetails, VerifiedFileSize = item.VerifiedFileSize, Sha256 = item.Sha256,
            PackageName = item.PackageName, VersionName = item.VersionName, VersionCode = item.VersionCode, MinSdk = item.MinSdk, TargetSdk = item.TargetSdk,
            AppLabel = item.AppLabel, AppIconPath = item.AppIconPath
        });
        // Caps download history at 1000 entries, dropping the oldest from the end.
        if (s.DownloadHistory.Count > 1000) s.DownloadHistory.RemoveRange(1000, s.DownloadHistory.Count - 1000);
        s.SaveDownloadHistory();
    }
}
