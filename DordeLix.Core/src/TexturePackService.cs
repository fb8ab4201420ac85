/*
 * Downloads or imports DAT overlay packs, checks them against fixed sizes, counts and hashes,
 * installs them under PackRoot with a JSON receipt per pack, and writes a per-profile INI listing
 * the enabled packs. Download gets its source in one of two ways: the shared bundle, fetched over
 * HTTP with resume, manual redirects and a SHA-256 check; or a per-pack archive from the
 * independent source when a range index is given. It then picks the DAT entries, optionally
 * overlays the bundled patch, and passes the result to Install. Import does the same from a
 * scanned local folder. Installed re-reads and checks receipts, and both PrepareProfile and
 * archive cleanup rely on it. Download, Import and CleanupCompletedArchive run one at a time
 * through gate.
 */
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace DordeLix.Core;

public sealed partial class TexturePackService : IDisposable
{
    /// <summary>
    /// The approved NextGames download: NextHD, XIView, and Pivot in one
    /// archive, with its expected size and SHA-256.
    /// </summary>
    public static readonly TextureBundle AuthorBundle = new(
        "https://drive.usercontent.google.com/download?id=1tym7z5JIjdo0aZGn5Gc2NX2b_PI9uYw9&export=download&confirm=t",
        3656454056,
        "1ba4db63f7714b26f0d06098f101bb1b00e25a7b63643b8678c01b9757154cea");

    /// <summary>Bundled XIView HD replacement layer for Pivot: the
    /// original-width update combined with the HD region map.</summary>
    public static readonly TexturePatch XiViewHdPatch = new(
        "xiview-hd-3.4-mar2026-b-patch.zip", 4578097,
        "f6426994cf49622615538cd32c0f7ad539438024c55fe0efd8628873073e6d72",
        "3.4-hd-mar2026-b-original-width", 10, 15564480, 15, 23455488);

    public const string AuthorPage = "https://www.nexusmods.com/finalfantasy11/mods/12?tab=posts";
    public const string AuthorDrivePage = "https://drive.google.com/file/d/1tym7z5JIjdo0aZGn5Gc2NX2b_PI9uYw9/view";
    /// <summary>
    /// Known packs by id. Definition, Pointer and cache cleanup all go by this list, and Download
    /// uses each Prefix only when reading the shared bundle.
    /// </summary>
    public static readonly TexturePackDefinition[] Catalog =
    [
        new("nexthd", "NextHD", "NextGames All-In One HD Pack/XIPivot/data/DATs/NextHD/", 17179869184, 4637, 7542340336),
        new("xiview", "XIView", "NextGames All-In One HD Pack/XIView/", 536870912, 10, 16527312)
    ];
    /// <summary>
    /// One DAT waiting to be installed: its path after DatPath, its declared length, and a factory
    /// that opens its content only when called. ExpectedHash is set only when the independent index
    /// supplies a hash.
    /// </summary>
    private sealed record Input(
        string Path,
        long Bytes,
        Func<Stream> Open,
        string? ExpectedHash = null);
    private readonly LauncherPaths paths;
    private readonly TextureBundle bundle;
    private readonly string? patchDirectory;
    private readonly TexturePatch? xiviewPatch;
    private readonly HttpClient http;
    /// <summary>
    /// Null unless a range index was given; its presence switches Download from the shared bundle
    /// to per-pack archives.
    /// </summary>
    private readonly TextureArchiveSource? independent;
    /// <summary>
    /// Single-slot lock, so two installs or a cleanup never work on the same cache and pack folders
    /// at once.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    public string PackRoot => Path.Combine(paths.Textures, "packs");
    /// <summary>
    /// The cache file is named by the bundle hash, so a different TextureBundle value never reuses
    /// another bundle's archive or .partial file.
    /// </summary>
    public string CachedArchive => Path.Combine(paths.Downloads, bundle.Sha256 + ".zip");
    public TexturePackService(LauncherPaths paths, HttpMessageHandler? handler = null, TextureBundle? bundle = null,
        string? patchDirectory = null, TexturePatch? xiviewPatch = null, TextureRangeIndex? rangeIndex = null)
    {
        this.paths = paths;
        this.bundle = bundle ?? AuthorBundle;
        this.patchDirectory = patchDirectory;
        // AllowAutoRedirect is turned off only on the default handler created here; a
        // caller-supplied handler keeps its own redirect setting.
        this.xiviewPatch = xiviewPatch;
        // Redirects are followed manually in DownloadArchive so that each hop
        // is validated and a resume Range is kept on the request.
        http = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false })
        {
            // Long timeout because one request may carry the whole multi-gigabyte bundle.
            Timeout = TimeSpan.FromHours(4)
        };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("DordeLix-Launcher/" + LauncherUpdateService.CurrentLabel);
        // The independent source shares this HttpClient and bundle, so it also gets the
        // manual-redirect handler and the user agent.
        if (rangeIndex is not null)
            independent = new(paths, http, this.bundle, rangeIndex);
    }
    /// <summary>
    /// Unknown ids throw ArgumentException, which lets callers use this as the id check before any
    /// path is built from the id.
    /// </summary>
    public static TexturePackDefinition Definition(string id) => Catalog.SingleOrDefault(x => x.Id == id)
        ?? throw new ArgumentException("Unknown visual pack.");
    /// <summary>Overlays require Pivot.</summary>
    public static HashSet<string> EffectiveModules(PlayerProfile profile)
    {
        // Copies the profile's modules with case-insensitive matching, so adding "pivot" never
        // duplicates an existing "Pivot".
        var modules = new HashSet<string>(profile.EnabledModules, StringComparer.OrdinalIgnoreCase);
        if (profile.EnabledTexturePacks.Count > 0) modules.Add("pivot");
        return modules;
    }
    /// <summary>
    /// Calls Definition first so that only catalog ids ever become receipt file names under
    /// paths.Textures.
    /// </summary>
    private string Pointer(string id)
    {
        Definition(id);
        return Path.Combine(paths.Textures, id + ".json");
    }
    private static string DatPath(string name)
    {
        var path = name.Replace('\\', '/');
        // Accepts ROM, ROM2 to ROM99, then one to four digit folder and file numbers; for example
        // "rom3\12\34.dat" becomes "ROM3/12/34.DAT", while "ROM1/…" or a path with extra leading
        // folders throws.
        if (!Regex.IsMatch(path, @"^ROM(?:[2-9]|[1-9][0-9])?/[0-9]{1,4}/[0-9]{1,4}\.DAT$",
            RegexOptions.IgnoreCase))
            throw new InvalidDataException(
                "Choose the pack folder containing ROM (and ROM2, ROM3, etc.), rather than the whole download or game folder.");
        return path.ToUpperInvariant();
    }
    private static void NoLinks(string path)
    {
        // Walks from the full path up to the drive root and rejects any existing component marked
        // as a reparse point, so a link anywhere in the chain is caught, not just at the leaf.
        for (var part = Path.GetFullPath(path); part is not null; part = Path.GetDirectoryName(part))
            if ((File.Exists(part) || Directory.Exists(part)) &&
                (File.GetAttributes(part) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Visual packs must use ordinary local folders, without symbolic links or junctions.");
    }
    /// <summary>
    /// Returns null when no receipt exists and throws when one exists but fails any check; with
    /// checkFiles it also confirms each listed file exists with the recorded length, but no hash is
    /// recomputed.
    /// </summary>
    public TextureInstall? Installed(string id, bool checkFiles = false)
    {
        var pointer = Pointer(id);
        if (!File.Exists(pointer)) return null;
        NoLinks(pointer);
        // Caps the receipt at 8 MiB before deserializing it.
        if (new FileInfo(pointer).Length > 8 * 1024 * 1024)
            throw new InvalidDataException("Invalid visual pack receipt.");
        var install = JsonSerializer.Deserialize<TextureInstall>(File.ReadAllBytes(pointer), Json.Options)
            ?? throw new InvalidDataException("Invalid visual pack receipt.");
        UpdateService.SafeChild(PackRoot, install.Directory);
        // The folder name must be the id, a dash and 32 lowercase hex characters, such as
        // "xiview-" followed by 32 hex digits, so a receipt cannot point at another pack's folder.
        if (install.Id != id ||
            !Regex.IsMatch(Path.GetFileName(install.Directory), "^" + id + @"-[a-f0-9]{32}$") ||
            install.Files.Count is < 1 or > 20000 ||
            install.Bytes < 1 || install.Bytes > Definition(id).MaximumBytes)
            throw new InvalidDataException("Invalid visual pack receipt.");
        NoLinks(install.Directory);
        if (!Directory.Exists(install.Directory))
            throw new InvalidDataException("A visual pack folder is missing. Import or download it again, or turn off its switch.");
        long total = 0;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in install.Files)
        {
            var relative = DatPath(file.Path);
            // Duplicate paths are detected after normalization and case-insensitively, so
            // "rom/1/2.dat" and "ROM/1/2.DAT" count as the same file.
            if (!seen.Add(relative) || file.Bytes < 1 || !Regex.IsMatch(file.Sha256, "^[a-f0-9]{64}$"))
                throw new InvalidDataException("Invalid visual pack receipt.");
            // checked turns a sum overflow into OverflowException, which TryClearPackArchive also
            // catches.
            total = checked(total + file.Bytes);
            if (checkFiles)
            {
                var full = Path.Combine(install.Directory, relative);
                NoLinks(full);
                if (!File.Exists(full) || new FileInfo(full).Length != file.Bytes)
                    throw new InvalidDataException("A visual pack is incomplete. Download or import it again before enabling it.");
            }
        }
        // The listed sizes must add up exactly to the receipt total, for example 3 files of 10, 20
        // and 30 bytes need Bytes = 60.
        if (total != install.Bytes) throw new InvalidDataException("Invalid visual pack receipt.");
        return install;
    }
    private void NeedSpace(long bytes)
    {
        NoLinks(paths.Textures);
        NoLinks(PackRoot);
        NoLinks(paths.Downloads);
        var drive = new DriveInfo(Path.GetPathRoot(paths.Root)!);
        // Keeps a 512 MiB margin on top of the request; needing 1 GiB means at least 1.5 GiB must
        // be free on the drive holding paths.Root.
        if (drive.AvailableFreeSpace < bytes + 512L * 1024 * 1024)
            throw new IOException("There isn't enough free space for this visual pack. Free some space and try again.");
    }
    private static void CheckGame(Func<bool>? gameRunning)
    {
        // A null callback means no check; only an explicit true blocks the install.
        if (gameRunning?.Invoke() == true)
            throw new InvalidOperationException(
                "Close all FFXI windows before installing visual packs. Your current files have been kept.");
    }
    public async Task<TextureInstall> Download(string id, IProgress<UpdateProgress>? progress = null,
        CancellationToken ct = default, Func<bool>? gameRunning = null)
    {
        await gate.WaitAsync(ct);
        try
        {
            var definition = Definition(id);
            CheckGame(gameRunning);
            var partial = CachedArchive + ".partial";
            // Nothing is left to fetch when a full-size cached archive exists; otherwise the rest
            // is the bundle size minus the .partial length, clamped at zero, so a 100-byte bundle
            // with 40 bytes cached leaves 60.
            long remainingBytes = File.Exists(CachedArchive) && new FileInfo(CachedArchive).Length == bundle.Bytes ? 0 :
                bundle.Bytes - Math.Min(bundle.Bytes, File.Exists(partial) ? new FileInfo(partial).Length : 0);
            var localPatch = id == "xiview" ? xiviewPatch : null;
            // With the independent source the estimate is twice the pack size plus all compressed
            // per-pack archives; otherwise it is the installed size, or the patched result size
            // for "xiview", plus what is still to download.
            NeedSpace(independent is not null
                ? definition.ExpectedBytes * 2 + independent.Files(id).Sum(file => file.CompressedBytes)
                : (localPatch is null ? definition.ExpectedBytes : localPatch.ResultBytes) + remainingBytes);
            // The bundled patch is opened and hash-checked before any download, so a missing or
            // damaged patch stops the call without fetching anything.
            using var patchArchive = localPatch is null ? null : await OpenPatch(localPatch, ct);
            if (independent is null)
                await DownloadArchive(progress, ct);
            var source = independent is null
                ? CachedArchive
                : await independent.Prepare(id, progress, ct);
            using var archive = ZipFile.OpenRead(source);
            if (archive.Entries.Count > 25000)
                throw new InvalidDataException("The author's archive has too many entries.");
            // Per-pack archives keep their DATs at the archive root, while the shared bundle nests
            // each pack under its Prefix.
            var prefix = independent is null ? definition.Prefix : "";
            var selected = archive.Entries
                .Where(e => e.FullName.StartsWith(prefix, StringComparison.Ordinal) && e.FullName.EndsWith(".dat", StringComparison.OrdinalIgnoreCase))
                .ToList();
            // Both the DAT count and the total uncompressed size must match the catalog exactly
            // before anything is extracted.
            if (selected.Count != definition.ExpectedFiles || selected.Sum(e => e.Length) != definition.ExpectedBytes)
                throw new InvalidDataException("The author's pack layout has changed. Keep the existing pack and check for a launcher update.");
            var expected = independent?.Files(id).ToDictionary(file => file.Path, StringComparer.OrdinalIgnoreCase);
            var inputs = selected.Select(e =>
            {
                var name = e.FullName[prefix.Length..];
                var input = ArchiveInput(e, name);
                if (expected is not null && (!expected.TryGetValue(input.Path, out var file) || file.Bytes != input.Bytes))
                    throw new InvalidDataException("The pack cache does not match its approved index. Clear download cache and try again.");
                // Only independent entries carry an ExpectedHash; shared-bundle entries rely on
                // the whole-archive SHA-256 checked during download.
                return expected is null ? input : input with { ExpectedHash = expected[input.Path].Sha256 };
            }).ToList();
            if (patchArchive is not null)
            {
                var entries = patchArchive.Entries.Where(e => e.FullName.EndsWith(".dat", StringComparison.OrdinalIgnoreCase)).ToList();
                if (patchArchive.Entries.Count > 100 || entries.Count != localPatch!.Files || entries.Sum(e => e.Length) != localPatch.DatBytes)
                    throw new InvalidDataException("The bundled XIView HD update is incomplete. Reinstall the launcher.");
                // Keyed by normalized path, so each patch DAT either replaces the base file with
                // the same path or adds a new one.
                var materialized = inputs.ToDictionary(i => i.Path, StringComparer.OrdinalIgnoreCase);
                var overlay = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var entry in entries)
                {
                    var item = ArchiveInput(entry, entry.FullName);
                    // Two patch entries that normalize to the same path would silently overwrite
                    // each other, so they are rejected instead.
                    if (!overlay.Add(item.Path))
                        throw new InvalidDataException("The XIView HD update has conflicting DAT paths.");
                    materialized[item.Path] = item;
                }
                inputs = materialized.Values.ToList();
                // After overlaying, the merged set must reach the patch's stated result count and
                // byte total, which ties the patch to this exact base pack.
                if (inputs.Count != localPatch.ResultFiles || inputs.Sum(i => i.Bytes) != localPatch.ResultBytes)
                    throw new InvalidDataException("The XIView HD update does not match its base pack. Your previous files were kept.");
            }
            var install = await Install(definition, inputs,
                patchArchive is null ? "NextGames author bundle" : "XIView HD 3.4 · original width + HD region map",
                progress, ct, gameRunning, localPatch?.Version ?? "");
            // Runs with justInstalled so the independent source records the new folder before its
            // archive is considered for removal.
            TryClearPackArchive(id, true);
            return install;
        }
        finally { gate.Release(); }
    }
    private static Input ArchiveInput(ZipArchiveEntry entry, string name)
    {
        var dat = DatPath(name);
        // The upper 16 bits of ExternalAttributes hold a Unix file mode for archives made on Unix;
        // type bits 0xA000 mark a symbolic link.
        if ((entry.ExternalAttributes >> 16 & 0xF000) == 0xA000)
            throw new InvalidDataException("Archive links are not supported.");
        // entry.Open is passed without calling it, so content is read only when Install opens the
        // input, while the archive is still open.
        return new(dat, entry.Length, entry.Open);
    }
    private async Task<ZipArchive> OpenPatch(TexturePatch patch, CancellationToken ct)
    {
        // The file name must be a bare name with no folder parts, keeping the patch inside
        // patchDirectory.
        if (patchDirectory is null || Path.GetFileName(patch.FileName) != patch.FileName)
            throw new InvalidDataException("The XIView HD update is unavailable. Reinstall the launcher.");
        var file = Path.Combine(patchDirectory, patch.FileName);
        NoLinks(file);
        if (!File.Exists(file) || new FileInfo(file).Length != patch.Bytes)
            throw new InvalidDataException("The bundled XIView HD update is missing or damaged. Reinstall the launcher.");
        var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            // Hashes the whole file, then rewinds it so the same open stream is read as a zip
            // without reopening a path that could change in between.
            if (!Convert.ToHexString(await SHA256.HashDataAsync(stream, ct)).Equals(patch.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The bundled XIView HD update failed verification. Your installed packs were kept.");
            stream.Position = 0;
            // The ZipArchive takes over the stream and disposes it with the archive; the catch
            // below disposes it only when hashing or opening fails.
            return new ZipArchive(stream, ZipArchiveMode.Read);
        }
        catch { stream.Dispose(); throw; }
    }
    private async Task DownloadArchive(IProgress<UpdateProgress>? progress, CancellationToken ct)
    {
        // A cached archive that already passes the size and hash check skips the network entirely.
        if (File.Exists(CachedArchive) && await MatchesArchive(CachedArchive, ct)) return;
        var partial = CachedArchive + ".partial";
        NoLinks(partial); NoLinks(CachedArchive);
        long completed = File.Exists(partial) ? new FileInfo(partial).Length : 0;
        // A .partial longer than the bundle cannot be a prefix of it, so it is restarted from
        // zero.
        if (completed > bundle.Bytes) completed = 0;
        NeedSpace(bundle.Bytes - completed);
        var uri = new Uri(bundle.Url);
        // Each pass sends one request. A redirect moves to the next pass, a finished body breaks
        // out, and every other outcome throws.
        for (var attempt = 0; completed < bundle.Bytes; attempt++)
        {
            // Google's approved origin may redirect to an allowed Google host.
            // Relative Location values resolve against the current request;
            // the target must stay HTTPS with no user info. Resume one request's
            // exact file range rather than restarting the multi-gigabyte
            // download. `attempt` caps the manual redirect chain.
            if (uri.Scheme != "https" || uri.UserInfo.Length > 0 ||
                uri.Host != new Uri(bundle.Url).Host &&
                !uri.Host.EndsWith(".googleusercontent.com", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The author's download redirected to an unsupported address. Use the author page or import a downloaded folder.");
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            // Asks only for the bytes after what is already on disk, an open-ended range starting
            // at completed.
            if (completed > 0) request.Headers.Range = new(completed, null);
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            var status = (int)response.StatusCode;
            if (status is >= 300 and < 400)
            {
                // Passes 0 to 4 may redirect; a sixth redirect, or one with no Location, fails.
                if (attempt >= 5 || response.Headers.Location is null)
                    throw new HttpRequestException("The author's download is unavailable. Try the author page or import a downloaded folder.");
                uri = new Uri(uri, response.Headers.Location);
                continue;
            }
            response.EnsureSuccessStatusCode();
            // A text response means an HTML or other page came back in place of the archive, which
            // is treated as a confirmation or quota page.
            if (response.Content.Headers.ContentType?.MediaType?.StartsWith("text/", StringComparison.OrdinalIgnoreCase) == true)
                throw new HttpRequestException("Google Drive is asking for browser confirmation or has reached its download limit. Open the author page, download and extract the bundle, then choose Import folder.");
            if (response.StatusCode == System.Net.HttpStatusCode.PartialContent)
            {
                // A 206 must resume exactly at completed and describe the full bundle length,
                // otherwise appending would corrupt the file.
                if (response.Content.Headers.ContentRange?.From != completed ||
                    response.Content.Headers.ContentRange?.Length != bundle.Bytes)
                    throw new InvalidDataException("The author's download returned an unexpected byte range.");
            }
            else completed = 0;
            // The body length must equal what is still missing, for example 60 bytes when 40 of a
            // 100-byte bundle are already on disk.
            if (response.Content.Headers.ContentLength is { } len && len != bundle.Bytes - completed)
                throw new InvalidDataException("The author has changed the archive. Check for a launcher update or import your own downloaded folder.");
            await using var input = await response.Content.ReadAsStreamAsync(ct);
            await using var output = new FileStream(partial, completed == 0 ? FileMode.Create : FileMode.Append,
                FileAccess.Write, FileShare.None, 1024 * 1024, true);
            var buffer = new byte[1024 * 1024];
            while (true)
            {
                var read = await input.ReadAsync(buffer, ct);
                if (read == 0) break;
                completed += read;
                if (completed > bundle.Bytes) throw new InvalidDataException("The author's download exceeds its approved size.");
                await output.WriteAsync(buffer.AsMemory(0, read), ct);
                // Download maps to 0–65 of the progress range; half the bundle reports 32.5.
                progress?.Report(new($"Downloading author bundle: {completed / 1_073_741_824.0:F2} / {bundle.Bytes / 1_073_741_824.0:F2} GiB", 65.0 * completed / bundle.Bytes));
            }
            if (completed != bundle.Bytes)
                throw new IOException("The download was interrupted. Click Download again to resume.");
            break;
        }
        // A negative value is sent in place of a percentage while the archive is hashed.
        progress?.Report(new("Verifying the author's archive…", -1));
        if (!await MatchesArchive(partial, ct))
        {
            // A full-size file with the wrong hash cannot be resumed, so it is deleted and the
            // next attempt starts from zero.
            File.Delete(partial);
            throw new InvalidDataException("The author download failed its SHA-256 check. Your installed packs were kept. Try again or check for a launcher update.");
        }
        // Only a verified file is moved to the cache name, overwriting any older one.
        File.Move(partial, CachedArchive, true);
    }
    private async Task<bool> MatchesArchive(string file, CancellationToken ct)
    {
        NoLinks(file);
        // Comparing the length first avoids hashing a multi-gigabyte file that cannot match.
        if (new FileInfo(file).Length != bundle.Bytes) return false;
        await using var input = File.OpenRead(file);
        return Convert.ToHexString(await SHA256.HashDataAsync(input, ct)).Equals(bundle.Sha256, StringComparison.OrdinalIgnoreCase);
    }
    public async Task<TextureInstall> Import(string id, string source, IProgress<UpdateProgress>? progress = null,
        CancellationToken ct = default, Func<bool>? gameRunning = null)
    {
        await gate.WaitAsync(ct);
        try
        {
            var definition = Definition(id);
            CheckGame(gameRunning);
            NoLinks(source);
            var root = PhysicalPaths.Resolve(source);
            // A folder that directly contains FFXiMain.dll is taken as the game installation and
            // refused.
            if (File.Exists(Path.Combine(root, "FFXiMain.dll")))
                throw new ArgumentException("Choose the extracted mod folder, not your FFXI game installation.");
            var inputs = new List<Input>();
            // Counts every file and folder seen across the whole recursive scan, not per folder.
            var visited = 0;
            void Scan(string directory)
            {
                ct.ThrowIfCancellationRequested();
                NoLinks(directory);
                foreach (var item in Directory.EnumerateFileSystemEntries(directory))
                {
                    ct.ThrowIfCancellationRequested();
                    if (++visited > 25000) throw new InvalidDataException("This folder contains too many entries. Choose just the extracted mod folder.");
                    NoLinks(item);
                    // Non-DAT files are skipped, but every DAT must sit in a ROM layout relative
                    // to root, or DatPath throws and the import stops.
                    if (Directory.Exists(item)) Scan(item);
                    else if (item.EndsWith(".dat", StringComparison.OrdinalIgnoreCase))
                    {
                        var length = new FileInfo(item).Length;
                        // The link check is repeated when the file is actually opened, because the
                        // folder can change between scan and install.
                        inputs.Add(new(DatPath(Path.GetRelativePath(root, item)), length, () => { NoLinks(item); return File.OpenRead(item); }));
                    }
                }
            }
            Scan(root);
            var install = await Install(definition, inputs, "Imported folder",
                progress, ct, gameRunning, "");
            TryClearPackArchive(id, true);
            return install;
        }
        finally { gate.Release(); }
    }
    public string PrepareProfile(PlayerProfile profile, string runtime)
    {
        ProfileValidation.Validate(profile, true);
        var packs = new List<string>();
        // Packs are always listed "xiview" first and then "nexthd", whatever order the profile
        // stores them in, and each must be installed with its files present.
        foreach (var id in new[] { "xiview", "nexthd" }.Where(profile.EnabledTexturePacks.Contains))
        {
            var install = Installed(id, true) ??
                throw new InvalidOperationException($"{Definition(id).Name} is not installed. Download or import it first, or turn off its switch.");
            packs.Add(Path.GetFileName(install.Directory));
        }
        if (packs.Count == 0) throw new InvalidOperationException("No visual packs are enabled.");
        var root = PhysicalPaths.Resolve(PackRoot);
        // INI values may contain spaces and non-ASCII account-name bytes, but
        // not characters that can terminate or reinterpret the value itself.
        if (root.Any(c => char.IsControl(c) || c is '"' or '#' or ';'))
            throw new ArgumentException("The visual pack folder path contains unsupported INI characters.");
        var configName = "cxi-" + profile.Id;
        // With both packs enabled the overlays section reads "0=xiview-…" then "1=nexthd-…",
        // numbered from zero in list order.
        var ini = "[settings]\ndebug_log=false\nredirect_fopens=true\nroot_path=" + root + "\n" +
            "[overlays]\n" + string.Join("\n", packs.Select((name, i) => i + "=" + name)) + "\n" +
            "[cache]\nenabled=false\n";
        // Written as UTF-8 without a byte-order mark to runtime/config/pivot/cxi-<profile id>.ini;
        // the returned name omits the extension.
        AtomicFile.Write(Path.Combine(runtime, "config", "pivot", configName + ".ini"), new UTF8Encoding(false).GetBytes(ini));
        return configName;
    }
    public void ClearDownloadCache()
    {
        // Clears every catalog pack's per-pack cache as well as the shared archive and its
        // .partial, whether or not anything is installed; it does not take gate.
        foreach (var definition in Catalog) independent?.Clear(definition.Id);
        foreach (var file in new[] { CachedArchive, CachedArchive + ".partial" })
        {
            NoLinks(file);
            if (File.Exists(file)) File.Delete(file);
        }
    }
    public async Task<bool> CleanupCompletedArchive(CancellationToken ct = default)
    {
        await gate.WaitAsync(ct);
        try
        {
            var reclaimed = false;
            foreach (var definition in Catalog)
                reclaimed |= TryClearPackArchive(definition.Id);
            return reclaimed;
        }
        finally { gate.Release(); }
    }
    /// <summary>
    /// Best-effort removal of the downloaded author archive once the pack is
    /// installed; a stuck temp archive must never break the launcher. Never
    /// touches the bundled XIView HD patch.
    /// </summary>
    private bool TryClearPackArchive(string id, bool justInstalled = false)
    {
        try
        {
            // Removal happens only when the pack's receipt is valid and its files are present;
            // otherwise nothing is deleted and the result is false.
            var install = Installed(id, true);
            if (install is null) return false;
            // Reported as reclaimed when either shared file existed before deletion.
            var reclaimed = File.Exists(CachedArchive) || File.Exists(CachedArchive + ".partial");
            if (independent is not null)
            {
                if (justInstalled) independent.MarkInstalled(id, install.Directory);
                // The per-pack archive is removed only once the independent source reports that
                // pack as complete for this exact folder.
                if (independent.Completed(id, install.Directory))
                {
                    reclaimed |= File.Exists(independent.Archive(id));
                    independent.Clear(id);
                }
            }
            // The shared bundle and .partial are deleted as soon as this pack checks out, even if
            // the other catalog pack was never installed from them.
            foreach (var file in new[] { CachedArchive, CachedArchive + ".partial" })
            {
                NoLinks(file);
                if (File.Exists(file)) File.Delete(file);
            }
            return reclaimed;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or JsonException or ArgumentException
            or OverflowException)
        {
            // Logs only the exception type name and returns false, so a locked or damaged cache
            // never fails an install that has already finished.
            paths.Log("Visual pack archive cleanup deferred: " + ex.GetType().Name);
            return false;
        }
    }
    /// <summary>
    /// Disposes the HttpClient, which the independent source also uses, and the lock.
    /// </summary>
    public void Dispose() { http.Dispose(); gate.Dispose(); }
}
