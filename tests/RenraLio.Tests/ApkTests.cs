using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using RenraLio.Services;

namespace RenraLio.Tests;

public class ApkTests
{
    static readonly string Folder = Directory.CreateDirectory(Path.Combine(TestSetup.Root, "apk-tests")).FullName;

    static string Write(string name, byte[] bytes) { var p = Path.Combine(Folder, name); File.WriteAllBytes(p, bytes); return p; }

    /// <summary>
    /// Writes a ZIP with the given entries; a null content copies that entry from notes.apk.
    /// </summary>
    static string WriteZip(string name, params (string Entry, byte[]? Content)[] entries)
    {
        using var source = new ZipArchive(new MemoryStream(TestSetup.Fixture("notes.apk")));
        var p = Path.Combine(Folder, name);
        using var zip = ZipFile.Open(p, ZipArchiveMode.Create);
        foreach (var (entry, content) in entries)
        {
            using var s = zip.CreateEntry(entry).Open();
            if (content is null) source.GetEntry(entry)!.Open().CopyTo(s); else s.Write(content);
        }
        return p;
    }

    /// <summary>
    /// Job 6, a real package: valid, with its size and the SHA-256 of its bytes.
    /// </summary>
    [Fact]
    public async Task VerifyAsyncAcceptsARealApk()
    {
        var bytes = TestSetup.Fixture("notes.apk");
        var result = await ApkVerificationService.VerifyAsync(Write("notes.apk", bytes));
        Assert.Equal("VALID APK", result.Status);
        Assert.Equal(bytes.Length, result.FileSize);
        Assert.Equal(Convert.ToHexString(SHA256.HashData(bytes)), result.Sha256);
    }

    /// <summary>
    /// Job 6, every other outcome: manifest alone, ZIP without manifest, HTML, server error text,
    /// empty file, bytes that are no ZIP, and a missing file.
    /// </summary>
    [Fact]
    public async Task VerifyAsyncNamesWhatIsWrongWithOtherFiles()
    {
        async Task Check(string path, string status, string details)
        {
            var r = await ApkVerificationService.VerifyAsync(path);
            Assert.Equal(status, r.Status);
            Assert.Contains(details, r.Details);
        }
        const string Html = "INVALID — HTML/error page", NotApk = "INVALID — not an APK";
        await Check(WriteZip("manifest-only.apk", ("AndroidManifest.xml", null)), "APK — unusual package", "expected DEX/resources");
        await Check(WriteZip("other.zip", ("classes.dex", null), ("readme.txt", new byte[10])), NotApk, "does not contain AndroidManifest.xml");
        await Check(Write("page.apk", Encoding.UTF8.GetBytes("\uFEFF\r\n  <!DOCTYPE HTML><html><body>Sign in</body></html>")), Html, "contains HTML");
        await Check(Write("busy.apk", Encoding.UTF8.GetBytes("Error: 503 Service Unavailable")), Html, "server/error response");
        await Check(Write("empty.apk", []), Html, "The downloaded file is empty.");
        var junk = Write("junk.apk", [0x50, 0x4B, 0x03, 0x04, 1, 2, 3, 4, 5, 6]);
        await Check(junk, NotApk, "not a readable ZIP/APK");
        Assert.Equal(10, (await ApkVerificationService.VerifyAsync(junk)).FileSize);
        await Check(Path.Combine(Folder, "gone.apk"), "File missing", "no longer exists");
    }

    /// <summary>
    /// Job 7: manifest values from a UTF-16 string pool, a literal label and the launcher PNG
    /// saved under the icons folder by digest.
    /// </summary>
    [Fact]
    public void ExtractReadsTheManifestAndSavesTheLauncherIcon()
    {
        var path = Write("notes.apk", TestSetup.Fixture("notes.apk"));
        var m = ApkMetadataService.Extract(path, "ABC123");
        Assert.Equal(("org.sample.notes", "1.2.3", "42", "21", "34", "Sample Notes"), (m.PackageName, m.VersionName, m.VersionCode, m.MinSdk, m.TargetSdk, m.AppLabel));
        Assert.Equal("ABC123.png", Path.GetFileName(m.IconPath));
        Assert.Equal("icons", Path.GetFileName(Path.GetDirectoryName(m.IconPath)));
        Assert.StartsWith(Path.Combine(TestSetup.Root, "data"), m.IconPath);
        using var apk = ZipFile.OpenRead(path);
        using var png = new MemoryStream();
        apk.GetEntry("res/mipmap-hdpi-v4/ic_launcher.png")!.Open().CopyTo(png);
        Assert.Equal(png.ToArray(), File.ReadAllBytes(m.IconPath));

        // Among several PNGs the mipmap launcher image outscores a larger image and an "icon".
        var big = new byte[300 * 1024];
        Random.Shared.NextBytes(big);
        var many = WriteZip("many.apk", ("AndroidManifest.xml", null), ("res/drawable/splash.png", big), ("res/drawable/app_icon.png", [1]), ("res/mipmap-hdpi-v4/ic_launcher.png", null));
        Assert.Equal(png.ToArray(), File.ReadAllBytes(ApkMetadataService.Extract(many, "DEF456").IconPath));
    }

    /// <summary>
    /// Job 7: a UTF-8 string pool, a label that is a resource reference (guessed from the package),
    /// no PNG, and an archive without a manifest.
    /// </summary>
    [Fact]
    public void ExtractGuessesAReferencedLabelAndRefusesAnArchiveWithoutManifest()
    {
        var m = ApkMetadataService.Extract(Write("toolbox.apk", TestSetup.Fixture("toolbox-utf8.apk")), "ABC");
        Assert.Equal(("org.sample.toolbox", "0.9", "7", "24", "35", "Toolbox", ""), (m.PackageName, m.VersionName, m.VersionCode, m.MinSdk, m.TargetSdk, m.AppLabel, m.IconPath));
        Assert.Throws<InvalidDataException>(() => ApkMetadataService.Extract(WriteZip("nomanifest.apk", ("classes.dex", null)), "ABC"));
    }
}
