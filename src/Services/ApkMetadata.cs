/*
 * Reads an Android package as a zip archive, parses its compiled AndroidManifest.xml into element
 * and attribute values, and copies the likeliest icon PNG to a per-user folder. Extract drives the
 * work: it hands the manifest bytes to the nested BinaryXml parser and guesses a label when the
 * manifest gives only a resource reference or nothing. It also picks the icon while the archive is
 * still open. The parser walks chunks in order, keeping the latest string pool and recording each
 * start element's attributes against it.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;

namespace RenraLio.Services;

public sealed record ApkMetadata(
    string PackageName,
    string VersionName,
    string VersionCode,
    string MinSdk,
    string TargetSdk,
    string AppLabel,
    string IconPath);

public static class ApkMetadataService
{
    public static ApkMetadata Extract(string apkPath, string sha256)
    {
        using var zip = ZipFile.OpenRead(apkPath);
        var manifestEntry = zip.GetEntry("AndroidManifest.xml")
            ?? throw new InvalidDataException("AndroidManifest.xml was not found.");

        byte[] bytes;
        using (var manifest = manifestEntry.Open())
        using (var ms = new MemoryStream())
        {
            manifest.CopyTo(ms);
            bytes = ms.ToArray();
        }

        var xml = BinaryXml.Read(bytes);
        var package = xml.Get("manifest", "package");
        var versionName = xml.Get("manifest", "versionName");
        var versionCode = xml.Get("manifest", "versionCode");
        var minSdk = xml.Get("uses-sdk", "minSdkVersion");
        var targetSdk = xml.Get("uses-sdk", "targetSdkVersion");
        var label = xml.Get("application", "label");

        // The parser writes reference-typed values as "@0x" plus hex and never resolves them, so
        // such a label is replaced like an empty one.
        if (label.StartsWith("@0x", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(label))
        {
            label = GuessLabel(package, apkPath);
        }

        var iconPath = ExtractBestIcon(zip, sha256);

        return new ApkMetadata(package, versionName, versionCode, minSdk, targetSdk, label, iconPath);
    }

    /// <summary>
    /// Capitalises the last dotted segment of the package, so "org.sample.notes" gives "Notes".
    /// With no package, or a trailing dot that leaves an empty last segment, the file name without
    /// its extension is used.
    /// </summary>
    static string GuessLabel(string package, string apkPath)
    {
        if (!string.IsNullOrWhiteSpace(package))
        {
            var last = package.Split('.').LastOrDefault();
            if (!string.IsNullOrWhiteSpace(last))
            {
                return Char.ToUpperInvariant(last[0]) + last[1..];
            }
        }

        return Path.GetFileNameWithoutExtension(apkPath);
    }

    /// <summary>
    /// Scores each PNG under res/ with 1000 for "mipmap", 800 for "launcher" and 500 for "icon" in
    /// its path, plus one point per whole KiB up to 400. For example,
    /// res/mipmap-xxhdpi/ic_launcher.png at 12 KiB scores 1000+800+12 = 1812. Equal scores keep
    /// archive order.
    /// </summary>
    static string ExtractBestIcon(ZipArchive zip, string sha)
    {
        var best = zip.Entries
            .Where(e => e.FullName.StartsWith("res/", StringComparison.OrdinalIgnoreCase)
                     && e.FullName.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
            .Select(e => new
            {
                Entry = e,
                Score = (e.FullName.Contains("mipmap", StringComparison.OrdinalIgnoreCase) ? 1000 : 0) +
                        (e.FullName.Contains("launcher", StringComparison.OrdinalIgnoreCase) ? 800 : 0) +
                        (e.FullName.Contains("icon", StringComparison.OrdinalIgnoreCase) ? 500 : 0) +
                        (int)Math.Min(e.Length / 1024, 400)
            })
            .OrderByDescending(x => x.Score)
            .FirstOrDefault();

        if (best == null) return "";

        var iconsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WELMERIA Downloader", "icons");
        Directory.CreateDirectory(iconsDir);
        // The file is named by the digest, or by a random GUID when the digest is blank, and
        // File.Create overwrites an earlier icon with the same name.
        var outPath = Path.Combine(iconsDir, (string.IsNullOrWhiteSpace(sha) ? Guid.NewGuid().ToString("N") : sha) + ".png");
        using (var input = best.Entry.Open())
        using (var output = File.Create(outPath))
        {
            input.CopyTo(output);
        }
        return outPath;
    }

    /// <summary>
    /// Keeps only attribute values, keyed case-insensitively as "element|attribute". Namespaces are
    /// ignored, and a repeated element overwrites earlier values for the same attribute.
    /// </summary>
    sealed class BinaryXml
    {
        readonly Dictionary<string, string> values = new(StringComparer.OrdinalIgnoreCase);

        public string Get(string element, string attr) =>
            values.TryGetValue(element + "|" + attr, out var v) ? v : "";

        public static BinaryXml Read(byte[] b)
        {
            var result = new BinaryXml();
            if (b.Length < 8) return result;

            var strings = new List<string>();
            int p = 8;
            while (p + 8 <= b.Length)
            {
                ushort type = U16(b, p);
                ushort headerSize = U16(b, p + 2);
                int size = I32(b, p + 4);
                // A size smaller than a chunk header, or one running past the buffer, ends parsing
                // and keeps whatever was read so far.
                if (size < 8 || p + size > b.Length) break;

                // Type 1 is read as the string pool and 0x0102 as a start element. Start elements
                // met before any pool are skipped, since their names could not be looked up.
                if (type == 1)
                {
                    strings = ReadStringPool(b, p);
                }
                else if (type == 0x0102 && strings.Count > 0)
                {
                    ReadStartElement(result, b, p, headerSize, size, strings);
                }

                p += size;
            }

            return result;
        }

        static void ReadStartElement(BinaryXml r, byte[] b, int p, int header, int size, List<string> s)
        {
            if (size < 30) return;
            int nameIdx = I32(b, p + 20);
            if (nameIdx < 0 || nameIdx >= s.Count) return;
            var element = s[nameIdx];

            // The offsets below are relative to the element body 16 bytes into the chunk, and the
            // attribute start offset is itself relative to that body.
            int ext = p + 16;
            ushort attrStart = U16(b, ext + 8);
            ushort attrSize = U16(b, ext + 10);
            ushort attrCount = U16(b, ext + 12);
            int a = ext + attrStart;
            for (int i = 0; i < attrCount; i++)
            {
                int o = a + i * attrSize;
                if (o + 20 > p + size) break;
                int name = I32(b, o + 4);
                int raw = I32(b, o + 8);
                if (name < 0 || name >= s.Count) continue;
                string value = "";
                // A valid raw string index wins. Otherwise the typed value is formatted by its
                // type byte: type 0x10 with data 21 gives "21", and 0x12 gives "true" for any
                // nonzero data.
                if (raw >= 0 && raw < s.Count) value = s[raw];
                else
                {
                    byte dataType = b[o + 15];
                    uint data = U32(b, o + 16);
                    value = dataType switch
                    {
                        0x03 when data < s.Count => s[(int)data],
                        0x10 => data.ToString(CultureInfo.InvariantCulture),
                        0x11 => "0x" + data.ToString("X"),
                        0x12 => data != 0 ? "true" : "false",
                        0x01 => "@0x" + data.ToString("X8"),
                        _ => data.ToString(CultureInfo.InvariantCulture)
                    };
                }
                r.values[element + "|" + s[name]] = value;
            }
        }

        /// <summary>
        /// Returns an empty list when the chunk is too small for its 28-byte header or claims more
        /// offsets than fit. For example, a 128-byte chunk holds at most (128-28)/4 = 25 offsets.
        /// </summary>
        static List<string> ReadStringPool(byte[] b, int p)
        {
            int chunkSize = I32(b, p + 4);
            if (chunkSize < 28) return new List<string>();
            int count = I32(b, p + 8);
            int flags = I32(b, p + 16);
            int strStart = I32(b, p + 20);
            bool utf8 = (flags & 0x100) != 0;
            if (count < 0 || count > (chunkSize - 28) / 4) return new List<string>();
            var result = new List<string>(count);
            int offsets = p + 28;

            for (int i = 0; i < count; i++)
            {
                int off = I32(b, offsets + i * 4);
                int q = p + strStart + off;
                try
                {
                    if (utf8)
                    {
                        // UTF-8 entries carry a character count, skipped here, and then the byte
                        // count that is actually decoded.
                        _ = ReadLen8(b, ref q);
                        int bytesLen = ReadLen8(b, ref q);
                        result.Add(System.Text.Encoding.UTF8.GetString(b, q, bytesLen));
                    }
                    else
                    {
                        int len = ReadLen16(b, ref q);
                        // The UTF-16 length counts code units, so it is doubled to get a byte
                        // count.
                        result.Add(System.Text.Encoding.Unicode.GetString(b, q, len * 2));
                    }
                }
                catch
                {
                    // A string that cannot be decoded becomes "", so later indices still line up
                    // with the offset table.
                    result.Add("");
                }
            }
            return result;
        }

        static int ReadLen8(byte[] b, ref int p)
        {
            int first = b[p++];
            // A set high bit means a two-byte length: 0x81 followed by 0x05 gives (0x01 << 8) |
            // 0x05 = 261.
            if ((first & 0x80) != 0) first = ((first & 0x7f) << 8) | b[p++];
            return first;
        }

        static int ReadLen16(byte[] b, ref int p)
        {
            int first = U16(b, p); p += 2;
            if ((first & 0x8000) != 0) { int second = U16(b, p); p += 2; first = ((first & 0x7fff) << 16) | second; }
            return first;
        }

        static ushort U16(byte[] b, int p) => BitConverter.ToUInt16(b, p);
        static int I32(byte[] b, int p) => BitConverter.ToInt32(b, p);
        static uint U32(byte[] b, int p) => BitConverter.ToUInt32(b, p);
    }
}
