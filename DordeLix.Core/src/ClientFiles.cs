/*
 * Loads a signed, gzip-compressed game client manifest from the bundles folder and checks it
 * before use. Load verifies an RSA-PSS SHA-256 signature over the compressed bytes, decompresses
 * them under a size cap, deserializes the JSON and calls Validate. Validate checks field ranges
 * and download hosts, and passes each file entry through RelativePath. ClientInstall records the
 * version, archive hash and directory of an installed client.
 */
#pragma warning disable CA1416
using System.IO;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DordeLix.Core;

public sealed record ClientFile(string Path, long Bytes, string Sha256);
public sealed record ClientPackage(
    int Schema, string Version, string Url, string WebUrl,
    long ArchiveBytes, string ArchiveSha256, long InstalledBytes, List<ClientFile> Files)
{
    public static ClientPackage Load(string bundles)
    {
        byte[] bytes = File.ReadAllBytes(Path.Combine(bundles, "client", "client.json.gz"));
        // The compressed file is capped at 8 MiB before any signature or decompression work.
        if (bytes.Length > 8 * 1024 * 1024) throw new InvalidDataException("The client manifest is too large.");
        using var key = RSA.Create();
        key.ImportFromPem(File.ReadAllText(Path.Combine(bundles, "release-public.pem")));
        // The signature covers the stored compressed bytes, so any change to the .gz file fails
        // here before it is decompressed.
        if (!key.VerifyData(bytes, Convert.FromBase64String(File.ReadAllText(Path.Combine(bundles, "client", "client.json.sig"))),
            HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
            throw new InvalidDataException("The game client manifest signature is invalid. Reinstall the launcher.");
        using var src = new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress);
        using var json = new MemoryStream();
        byte[] chunk = new byte[64 * 1024]; int read;
        while ((read = src.Read(chunk)) > 0)
        {
            // Output is capped at 24 MiB, checked before each chunk of up to 64 KiB is appended,
            // so a small archive cannot expand without bound.
            if (json.Length + read > 24L * 1024 * 1024) throw new InvalidDataException("Invalid client manifest.");
            json.Write(chunk, 0, read);
        }
        var package = JsonSerializer.Deserialize<ClientPackage>(json.ToArray(), Json.Options)
            ?? throw new InvalidDataException("Missing client manifest.");
        package.Validate();
        return package;
    }

    /// <summary>
    /// Allows only HTTPS on port 443 with no user info, to the two Drive hosts or any subdomain of
    /// googleusercontent.com. The leading dot keeps a host such as xgoogleusercontent.com out.
    /// </summary>
    public static bool AllowedHost(Uri uri) => uri.Scheme == "https" && uri.UserInfo.Length == 0 && uri.Port == 443 &&
        (uri.Host.Equals("drive.usercontent.google.com", StringComparison.OrdinalIgnoreCase) ||
         uri.Host.Equals("drive.google.com", StringComparison.OrdinalIgnoreCase) ||
         uri.Host.EndsWith(".googleusercontent.com", StringComparison.OrdinalIgnoreCase));

    public static string RelativePath(string path)
    {
        var parts = path.Split('/');
        // Paths use forward slashes and need at least two parts under one of two roots, e.g.
        // "FINAL FANTASY XI/ROM/0/0.DAT".
        bool rootOk = parts.Length >= 2 && (parts[0] == "FINAL FANTASY XI" || parts[0] == "PlayOnlineViewer");
        // A part is rejected if it is empty, a dot segment, ends in a dot or space, holds control
        // or Windows-reserved characters, or is a device name such as NUL or COM1.txt.
        bool invalid = !rootOk || path.Length > 180 || parts.Any(part => part.Length == 0 || part == "." || part == ".." ||
            part.EndsWith('.') || part.EndsWith(' ') || part.Any(c => c < 32 || "\\:<>\"|?*".Contains(c)) ||
            Regex.IsMatch(part, "^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])(\\.|$)", RegexOptions.IgnoreCase));
        if (invalid) throw new InvalidDataException("Invalid game client file path.");
        // Only the part directly under the root is checked, case-insensitively, so both
        // "PlayOnlineViewer/usr/x" and "FINAL FANTASY XI/USER/x" are refused.
        if (parts[1].Equals("USER", StringComparison.OrdinalIgnoreCase) || parts[1].Equals("usr", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Player data cannot be bundled in the game client.");
        return path;
    }

    public void Validate()
    {
        // Both byte totals must lie between 1 byte and 64 GiB, and the archive hash must be 64
        // lowercase hex digits.
        if (Schema != 1 || string.IsNullOrWhiteSpace(Version) || Version.Length > 80 || Files == null ||
            Files.Count is < 1 or > 100000 || ArchiveBytes is < 1 or > (64L * 1024 * 1024 * 1024) ||
            InstalledBytes is < 1 or > (64L * 1024 * 1024 * 1024) ||
            !Regex.IsMatch(ArchiveSha256, "^[a-f0-9]{64}$"))
            throw new InvalidDataException("Invalid game client package.");
        if (!Uri.TryCreate(Url, UriKind.Absolute, out var d) || !AllowedHost(d) ||
            !Uri.TryCreate(WebUrl, UriKind.Absolute, out var w) || !AllowedHost(w))
            throw new InvalidDataException("Invalid game client download address.");
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        foreach (var file in Files)
        {
            // Duplicates are matched case-insensitively, so "a/B" and "a/b" collide. Zero-byte
            // files pass, and each file may be at most 2 GiB (2L << 30).
            if (!names.Add(RelativePath(file.Path)) || file.Bytes is < 0 or > (2L << 30) ||
                !Regex.IsMatch(file.Sha256, "^[a-f0-9]{64}$")) throw new InvalidDataException("Invalid game client file list.");
            // An overflowing sum throws OverflowException instead of wrapping.
            total = checked(total + file.Bytes);
        }
        // The file sizes must sum exactly to InstalledBytes.
        if (total != InstalledBytes || ClientRegistration.ComponentFiles.Any(f => !names.Contains(f)) ||
            !names.Contains("FINAL FANTASY XI/ROM/0/0.DAT"))
            throw new InvalidDataException("The game client package is incomplete.");
    }
}
public sealed record ClientInstall(string Version, string ArchiveSha256, string Directory);
