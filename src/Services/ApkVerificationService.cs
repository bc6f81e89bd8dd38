/*
 * Classifies a downloaded file as an Android package or not. VerifyAsync first hashes the whole
 * file with SHA-256, then lets DetectHtmlOrErrorPage sniff its first bytes for empty, HTML or
 * server-error content, and only then opens it as a ZIP to look for a manifest plus code or
 * resource entries. Each answer is an ApkVerificationResult of status, details, size and hash; the
 * hash is empty only in the missing-file result.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace RenraLio.Services;

public static class ApkVerificationService
{
    public static async Task<ApkVerificationResult> VerifyAsync(string path)
    {
        var info = new FileInfo(path);
        // A missing file reports size 0 and an empty hash, since there is nothing to measure.
        if (!info.Exists) return new("File missing", "The downloaded file no longer exists.", 0, "");
        string hash;
        await using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, true))
        {
            using var sha = SHA256.Create();
            // Convert.ToHexString gives uppercase hex, 64 characters for a SHA-256 digest.
            hash = Convert.ToHexString(await sha.ComputeHashAsync(stream));
        }

        // Hashing comes first, so even an HTML or error-page result still carries the file's size
        // and hash.
        var htmlSignal = DetectHtmlOrErrorPage(path);
        if (htmlSignal is not null) return new("INVALID — HTML/error page", htmlSignal, info.Length, hash);

        try
        {
            using var zip = ZipFile.OpenRead(path);
            // Backslashes become forward slashes and lookups ignore case, so entries stored with
            // Windows separators still match "res/" and the fixed names.
            var names = zip.Entries.Select(e => e.FullName.Replace('\\', '/')).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var hasManifest = names.Contains("AndroidManifest.xml");
            // Matches root entries such as classes.dex or classes2.dex; a path like
            // lib/classes.dex does not start with "classes" and is not counted.
            var hasDex = names.Any(n => n.Equals("classes.dex", StringComparison.OrdinalIgnoreCase) ||
                                        (n.StartsWith("classes", StringComparison.OrdinalIgnoreCase) && n.EndsWith(".dex", StringComparison.OrdinalIgnoreCase)));
            var hasResources = names.Contains("resources.arsc") || names.Any(n => n.StartsWith("res/", StringComparison.OrdinalIgnoreCase));
            // The manifest alone is not enough: with classes.dex or resources.arsc also present
            // the file is VALID APK, while a manifest without either gives the unusual-package
            // status.
            if (hasManifest && (hasDex || hasResources))
                return new("VALID APK", $"Android package verified ({zip.Entries.Count:N0} ZIP entries).", info.Length, hash);
            if (hasManifest)
                return new("APK — unusual package", "AndroidManifest.xml is present, but expected DEX/resources content was not found.", info.Length, hash);
            return new("INVALID — not an APK", "The file is a ZIP-compatible archive but does not contain AndroidManifest.xml.", info.Length, hash);
        }
        catch (InvalidDataException)
        {
            // ZipFile.OpenRead raises InvalidDataException when the file has no readable ZIP
            // structure, which is reported as not an APK.
            return new("INVALID — not an APK", "The file is not a readable ZIP/APK package.", info.Length, hash);
        }
        catch (Exception ex)
        {
            return new("Verification error", ex.Message, info.Length, hash);
        }
    }

    private static string? DetectHtmlOrErrorPage(string path)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // Reads at most the first 8192 bytes; an empty file yields a zero-length buffer and a
            // read of 0.
            var buffer = new byte[(int)Math.Min(fs.Length, 8192)];
            var read = fs.Read(buffer, 0, buffer.Length);
            if (read == 0) return "The downloaded file is empty.";
            // These four-byte prefixes end the sniff with null, leaving the ZIP check to decide.
            if (read >= 4 && buffer[0] == 0x50 && buffer[1] == 0x4B && (buffer[2] == 3 && buffer[3] == 4 || buffer[2] == 5 && buffer[3] == 6 || buffer[2] == 7 && buffer[3] == 8))
                return null;
            // Removes a leading byte-order mark and whitespace and lowercases, so "  <HTML>" still
            // matches the start checks.
            var text = System.Text.Encoding.UTF8.GetString(buffer, 0, read).TrimStart('\uFEFF', ' ', '\t', '\r', '\n').ToLowerInvariant();
            // The Contains checks also catch HTML that follows some leading text within the
            // sniffed prefix.
            if (new[] { "<!doctype html", "<html", "<head", "<body", "<title", "<meta", "<script" }.Any(text.StartsWith) || text.Contains("<html") || text.Contains("<!doctype html"))
                return "The .apk file contains HTML instead of an Android package (likely a web page, login page, redirect page, or server error response).";
            // These phrases may appear anywhere in the decoded prefix, not only at its start.
            if (new[] { "access denied", "403 forbidden", "404 not found", "500 internal server error", "502 bad gateway", "503 service unavailable", "cloudflare", "captcha" }.Any(text.Contains))
                return "The .apk file appears to contain a server/error response instead of an Android package.";
        }
        catch { }
        // Any read error is swallowed and returns null, so the ZIP step goes on to report the
        // problem.
        return null;
    }
}
