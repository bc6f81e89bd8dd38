using System.IO;
using System.Security.Cryptography;
using ApkNet.Parsers.Apk;

namespace RenraLio.Services;

public static class ApkMetadataService
{
    /// <summary>
    /// Falls back to Id when PackageName is blank and to Label when ApplicationLabel is blank.
    /// </summary>
    public static ApkMetadata Extract(string apkPath, string sha256)
    {
        var parser = new ZipApkParser(apkPath);
        var meta = parser.GetApkMetadata();
        var icon = ExtractIcon(parser, apkPath, sha256);
        return new ApkMetadata(
            string.IsNullOrWhiteSpace(meta.PackageName) ? meta.Id : meta.PackageName,
            meta.VersionName,
            meta.VersionCode.ToString(),
            meta.MinSdkVersion.ToString(),
            meta.TargetSdkVersion.ToString(),
            string.IsNullOrWhiteSpace(meta.ApplicationLabel) ? meta.Label : meta.ApplicationLabel,
            icon);
    }

    /// <summary>
    /// Tries launcher icons from highest to lowest density and keeps the first found.
    /// </summary>
    private static string? ExtractIcon(ZipApkParser parser, string apkPath, string sha256)
    {
        try
        {
            using var stream = parser.OpenResource("res/drawable-xxxhdpi-v4/ic_launcher.png") ??
                               parser.OpenResource("res/drawable-xxhdpi-v4/ic_launcher.png") ??
                               parser.OpenResource("res/drawable-xhdpi-v4/ic_launcher.png") ??
                               parser.OpenResource("res/drawable-hdpi-v4/ic_launcher.png") ??
                               parser.OpenResource("res/drawable-mdpi-v4/ic_launcher.png");
            if (stream is null) return null;
            // Icons go in a hidden-style subfolder beside the package file.
            var dir = Path.Combine(Path.GetDirectoryName(apkPath)!, ".apk-metadata");
            Directory.CreateDirectory(dir);
            // Named by the first 16 hex digits of the hash, so the same package always reuses one
            // icon file.
            var path = Path.Combine(dir, sha256[..16] + ".png");
            using var output = File.Create(path);
            stream.CopyTo(output);
            return path;
        }
        catch
        {
            return null;
        }
    }
}

public sealed record ApkMetadata(string PackageName, string VersionName, string VersionCode, string MinSdk, string TargetSdk, string AppLabel, string? IconPath);
