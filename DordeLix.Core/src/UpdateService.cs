/*
 * Installs and updates a signed runtime release into per-revision directories. Release manifests
 * come from a remote feed, or from bundled and installed copies when the feed is unreachable. Each
 * manifest is checked against an RSA-PSS/SHA-256 signature and validated for structure before use.
 * EnsureInstalled runs one install at a time: it downloads checksum-pinned packages and extracts
 * them into a staging directory under path and size limits. It then moves that directory to a
 * revision-named location and rewrites the active-install pointer. ModuleSelection orders selected
 * modules after their dependencies, and XiloaderSelection pairs loader metadata with a deferred
 * verification callback.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.IO.Compression;
using System.Text.RegularExpressions;

namespace DordeLix.Core;

/// <summary>
/// Owns an HttpClient and a semaphore, both released by Dispose.
/// </summary>
public sealed class UpdateService : IDisposable
{
    private readonly LauncherPaths paths;
    private readonly string bundleDirectory;
    private readonly string publicKey;
    private readonly Uri feed;
    private readonly HttpClient http;
    /// <summary>
    /// Lets only one EnsureInstalled run at a time; it is released in that method's innermost
    /// finally, even when staging cleanup fails.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Set false at the start of every Latest call and true only after a manifest fetched from the
    /// feed verifies, so a fallback to local copies leaves it false.
    /// </summary>
    public bool LastCheckVerified { get; private set; }

    public UpdateService(LauncherPaths paths, string bundleDirectory, string publicKey, Uri feed, HttpMessageHandler? handler = null)
    {
        this.paths = paths;
        this.bundleDirectory = bundleDirectory;
        this.publicKey = publicKey;
        this.feed = feed;
        // The ten-minute client timeout mainly bounds package downloads; the channel fetch is cut
        // to 15 seconds in Latest. Redirects are followed here and their final host is checked
        // afterwards.
        http = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = true }) { Timeout = TimeSpan.FromMinutes(10) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("DordeLix-Launcher/" + LauncherUpdateService.CurrentVersion);
    }

    /// <summary>
    /// Returns null when no pointer file exists. The named directory must sit under Versions and
    /// have a leaf name like "r12-1a2b3c4d", the shape EnsureInstalled creates. With requireRuntime
    /// false, a directory missing Ashita-cli.exe is still returned so a repair can locate it.
    /// </summary>
    public ActiveInstall? Active(bool requireRuntime = true)
    {
        if (!File.Exists(paths.ActiveFile)) return null;
        var active = JsonSerializer.Deserialize<ActiveInstall>(File.ReadAllBytes(paths.ActiveFile), Json.Options)
            ?? throw new InvalidDataException("Invalid runtime state.");
        // SafeChild throws instead of returning a result, so a pointer outside Versions stops
        // here.
        SafeChild(paths.Versions, active.Directory);
        if (!Regex.IsMatch(Path.GetFileName(active.Directory), "^r[0-9]+-[a-f0-9]{8}$")) throw new InvalidDataException("Invalid runtime location.");
        if (requireRuntime && !File.Exists(Path.Combine(active.Directory, "Ashita-cli.exe")))
            throw new InvalidDataException("Your Ashita installation needs repair. Choose Check for updates.");
        return active;
    }
    /// <summary>
    /// Throws when nothing is installed, and through Active when Ashita-cli.exe is missing;
    /// otherwise it re-verifies the copy of release.json and its signature stored beside the
    /// runtime.
    /// </summary>
    public ReleaseManifest? InstalledManifest()
    {
        var active = Active() ?? throw new InvalidOperationException("Install Ashita first.");
        return Verify(File.ReadAllBytes(Path.Combine(active.Directory, "release.json")), File.ReadAllText(Path.Combine(active.Directory, "release.sig")));
    }
    public ReleaseManifest BundledManifest() => Verify(File.ReadAllBytes(Path.Combine(bundleDirectory, "channel.json")), File.ReadAllText(Path.Combine(bundleDirectory, "channel.sig")));

    /// <summary>
    /// The length cap of 262,144 bytes is tested first and short-circuits the signature check. The
    /// signature is base64 text and is trimmed, so a trailing newline is accepted. Malformed base64
    /// throws FormatException from Convert rather than InvalidDataException.
    /// </summary>
    public ReleaseManifest Verify(byte[] data, string signature)
    {
        using var rsa = RSA.Create();
        rsa.ImportFromPem(publicKey);
        if (data.Length > 262_144 || !rsa.VerifyData(data, Convert.FromBase64String(signature.Trim()), HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
            throw new InvalidDataException("The update signature could not be verified. Your current installation has not been changed.");
        var manifest = JsonSerializer.Deserialize<ReleaseManifest>(data, Json.Options) ?? throw new InvalidDataException("Invalid update manifest.");
        ValidateManifest(manifest);
        return manifest;
    }

    /// <summary>
    /// The first condition joins schema, revision, package count (1 to 10), module count (1 to 256)
    /// and minimum launcher version, and every one of them reports the same newer-launcher message.
    /// </summary>
    public static void ValidateManifest(ReleaseManifest m)
    {
        if (m.Schema != 1 || m.Revision <= 0 || m.Packages.Count < 1 || m.Packages.Count > 10 || m.Modules.Count is < 1 or > 256
            || !Version.TryParse(m.MinimumLauncherVersion, out var minimumLauncher)
            || minimumLauncher > LauncherUpdateService.CurrentVersion)
            throw new InvalidDataException("This release needs a newer launcher. Download the latest installer from the server owner.");
        // Loader fields are all or nothing: if any is set, all must be valid. Version "2.1.5"
        // requires protocol "2.1.x". A two-part version such as "2.1" has Build -1 and is
        // rejected.
        if (m.XiloaderVersion.Length > 0 || m.XiloaderProtocol.Length > 0 || m.XiloaderSha256.Length > 0)
        {
            if (!Version.TryParse(m.XiloaderVersion, out var loaderVersion)
                || loaderVersion.Build < 0
                || m.XiloaderProtocol != $"{loaderVersion.Major}.{loaderVersion.Minor}.x"
                || !Regex.IsMatch(m.XiloaderSha256, "^[a-f0-9]{64}$"))
                throw new InvalidDataException("Invalid approved xiloader metadata.");
        }
        // Ids are compared case-insensitively, so duplicates are caught regardless of case.
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var module in m.Modules)
            if (!Regex.IsMatch(module.Id, "^[a-z0-9-]{1,64}$") || !ids.Add(module.Id) || !Regex.IsMatch(module.LoadName, "^[A-Za-z][A-Za-z0-9_]{0,63}$")
                || module.Kind is not ("addon" or "plugin" or "polplugin") || module.Name.Length > 80 || module.Description.Length > 1000)
                throw new InvalidDataException("Invalid addon catalog.");
        // The runtime module is matched with ordinal equality, unlike the case-insensitive id set
        // above.
        if (!m.Modules.Any(x => x.Id == "addons-runtime" && x.Required && x.Kind == "plugin" && x.LoadName == "addons"))
            throw new InvalidDataException("The addon runtime is missing.");
        // Runs after every id has been collected, so a dependency may name a module listed later.
        foreach (var module in m.Modules) if (module.Dependencies.Any(d => !ids.Contains(d))) throw new InvalidDataException("Unknown addon dependency.");
        foreach (var package in m.Packages)
        {
            // Package size must be 1 byte to 64 MiB. StripPrefix may not climb with ".." or start
            // at the root, because Extract removes it from entry names.
            if (!Regex.IsMatch(package.Id, "^[a-z0-9-]{1,64}$") || !Regex.IsMatch(package.Sha256, "^[a-f0-9]{64}$") || package.Bytes is < 1 or > 67_108_864 || package.StripPrefix.Contains("..") || package.StripPrefix.StartsWith('/')) throw new InvalidDataException("Invalid package information.");
            // Credentials embedded in the URL are refused along with non-HTTPS schemes.
            if (!Uri.TryCreate(package.Url, UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(u.UserInfo))
                throw new InvalidDataException("Packages must use HTTPS.");
        }
        // Resolving every module is done only for its side effect of throwing on a dependency
        // cycle; the returned list is discarded.
        ModuleSelection.Resolve(m.Modules, m.Modules.Select(x => x.Id));
    }

    /// <summary>
    /// Fetches channel.json (at most 256 KiB) and channel.sig (at most 2 KiB), and rejects a
    /// response whose final URI has a different scheme, host or port from the feed. Only network
    /// errors and timeouts fall back to local copies. A failed signature or validation propagates,
    /// and so does cancellation by the caller.
    /// </summary>
    private async Task<(ReleaseManifest Manifest, byte[] Raw, string Signature)> Latest(IProgress<UpdateProgress>? progress, CancellationToken ct)
    {
        LastCheckVerified = false;
        progress?.Report(new("Checking the DordeLix release channel…"));
        // Linked so that the caller's token still cancels, while the 15-second limit applies only
        // to this check.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(15));
        var requestToken = timeout.Token;
        try
        {
            using var response = await http.GetAsync(new Uri(feed, "channel.json"), HttpCompletionOption.ResponseHeadersRead, requestToken);
            response.EnsureSuccessStatusCode();
            if (response.RequestMessage?.RequestUri?.GetLeftPart(UriPartial.Authority) != feed.GetLeftPart(UriPartial.Authority))
                throw new InvalidDataException("Unexpected update-feed redirect.");
            var raw = await Network.ReadBounded(response.Content, 256 * 1024, requestToken);
            using var sigResponse = await http.GetAsync(new Uri(feed, "channel.sig"), HttpCompletionOption.ResponseHeadersRead, requestToken);
            sigResponse.EnsureSuccessStatusCode();
            if (sigResponse.RequestMessage?.RequestUri?.GetLeftPart(UriPartial.Authority) != feed.GetLeftPart(UriPartial.Authority))
                throw new InvalidDataException("Unexpected update-feed redirect.");
            var signature = Encoding.UTF8.GetString(await Network.ReadBounded(sigResponse.Content, 2048, requestToken));
            var manifest = Verify(raw, signature);
            LastCheckVerified = true;
            return (manifest, raw, signature);
        }
        catch (Exception ex) when ((ex is HttpRequestException || (ex is TaskCanceledException && !ct.IsCancellationRequested)))
        {
            progress?.Report(new("Release channel unavailable; using the last verified package."));
            var raw = File.ReadAllBytes(Path.Combine(bundleDirectory, "channel.json"));
            var signature = File.ReadAllText(Path.Combine(bundleDirectory, "channel.sig"));
            var bundled = Verify(raw, signature);
            // An install that lost Ashita-cli.exe still names the release to repair it from.
            var active = Active(requireRuntime: false);
            if (active is null) return (bundled, raw, signature);
            var installedRaw = File.ReadAllBytes(Path.Combine(active.Directory, "release.json"));
            var installedSignature = File.ReadAllText(Path.Combine(active.Directory, "release.sig"));
            var installed = Verify(installedRaw, installedSignature);
            // The higher revision wins, and ties go to the installed copy: bundled 5 against
            // installed 5 returns the installed manifest and its signature.
            return bundled.Revision > installed.Revision ? (bundled, raw, signature) : (installed, installedRaw, installedSignature);
        }
    }

    /// <summary>
    /// Serialized by gate. The method rejects downgrades and returns early when the active revision
    /// matches and its loader hash is valid. Otherwise it stages packages, checks required files
    /// and the loader, carries user config over, and then switches the pointer. The previous
    /// install directory is left in place.
    /// </summary>
    public async Task<ReleaseManifest> EnsureInstalled(bool gameRunning, IProgress<UpdateProgress>? progress = null, CancellationToken ct = default, Func<bool>? finalGameCheck = null)
    {
        await gate.WaitAsync(ct);
        string? stage = null;
        try
        {
            var release = await Latest(progress, ct);
            // An install that lost Ashita-cli.exe is reinstalled here, as Active's repair message advises.
            var active = Active(requireRuntime: false);
            // Example: feed revision 7 against active revision 9 throws, leaving revision 9
            // active.
            if (active is not null && release.Manifest.Revision < active.Revision)
                throw new InvalidDataException("An older update was rejected. Your current version is retained.");
            // A matching revision whose Ashita-cli.exe is missing skips this branch and is
            // reinstalled in full.
            if (active is not null && release.Manifest.Revision == active.Revision && File.Exists(Path.Combine(active.Directory, "Ashita-cli.exe")))
            {
                var installed = InstalledManifest()!;
                try {
                    if (installed.XiloaderSha256.Length > 0) ValidateLoader(active.Directory, installed);
                    progress?.Report(new("Everything is up to date.", 100));
                    return installed;
                } catch (Exception ex) when (ex is InvalidDataException or IOException) { progress?.Report(new("Restoring the approved xiloader…")); }
            }
            // Placed after the up-to-date path, so checking while a game runs succeeds when
            // nothing needs to change.
            if (gameRunning) throw new InvalidOperationException("Close all FFXI game windows before installing updates. Your running game has not been changed.");
            if (new DriveInfo(Path.GetPathRoot(paths.Root)!).AvailableFreeSpace < 1024L * 1024 * 1024) throw new IOException("At least 1 GB of free space is needed to install safely.");
            // The ".stage-" name cannot match Active's directory pattern, so a leftover stage is
            // never taken as an install.
            stage = Path.Combine(paths.Versions, ".stage-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(stage);
            foreach (var package in release.Manifest.Packages)
            {
                var file = await Download(package, progress, ct);
                progress?.Report(new("Installing " + package.Id + "…"));
                // Packages are extracted in manifest order into one stage, and later packages
                // overwrite files from earlier ones.
                await Task.Run(() => Extract(file, stage, package.StripPrefix), ct);
            }
            foreach (var required in new[] { "Ashita-cli.exe", "Ashita.dll", @"plugins/addons.dll", @"bootloader/xiloader.exe" })
                if (!File.Exists(Path.Combine(stage, required))) throw new InvalidDataException("The downloaded installation is incomplete.");
            if (release.Manifest.XiloaderSha256.Length > 0) ValidateLoader(stage, release.Manifest);
            // A last check just before anything visible changes, since downloads can take minutes.
            if (finalGameCheck?.Invoke() == true)
                throw new InvalidOperationException("A game was opened during the download. Close it and check for updates again; the running installation has been kept.");
            // Runs before release.json is written, so files under the user's config folder cannot
            // replace the release files.
            if (active is not null) PreserveUserSettings(active.Directory, stage);
            AtomicFile.Write(Path.Combine(stage, "release.json"), release.Raw);
            // Stored so InstalledManifest can re-verify this release later without the feed.
            File.WriteAllText(Path.Combine(stage, "release.sig"), release.Signature);
            string prefix = "r" + release.Manifest.Revision + "-";
            // Revision 12 gives a name such as "r12-" followed by eight lowercase hex digits from
            // a fresh GUID, matching Active's pattern.
            var final = Path.Combine(paths.Versions, prefix + Guid.NewGuid().ToString("N")[..8]);
            Directory.Move(stage, final);
            // Cleared right after the move so the finally block cannot delete the new install.
            stage = null;
            // Keeps the prior pointer as a ".previous" copy before it is overwritten.
            if (File.Exists(paths.ActiveFile)) File.Copy(paths.ActiveFile, paths.ActiveFile + ".previous", true);
            AtomicFile.Write(paths.ActiveFile, JsonSerializer.SerializeToUtf8Bytes(new ActiveInstall(final, release.Manifest.Revision, release.Manifest.Version), Json.Options));
            paths.Log($"Installed approved release {release.Manifest.Version}, revision {release.Manifest.Revision}.");
            progress?.Report(new("Ashita and the optional collection are ready.", 100));
            return release.Manifest;
        }
        finally
        {
            try {
                // Re-checks that the stage is under Versions before the recursive delete. IO and
                // access failures are only logged, and the inner finally still releases the gate.
                if (stage is not null && Directory.Exists(stage)) { SafeChild(paths.Versions, stage); Directory.Delete(stage, true); }
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { paths.Log("Inactive staging cleanup deferred; the working installation is unchanged."); }
            finally { gate.Release(); }
        }
    }

    /// <summary>
    /// Requires loader metadata, re-runs full manifest validation, then hashes
    /// bootloader/xiloader.exe and compares the hex digests case-insensitively.
    /// </summary>
    public static void ValidateLoader(string directory, ReleaseManifest manifest)
    {
        if (manifest.XiloaderVersion.Length == 0 || manifest.XiloaderSha256.Length == 0)
            throw new InvalidDataException("This collection has no approved xiloader version. Choose Check for updates before playing.");
        ValidateManifest(manifest);
        using var loader = File.OpenRead(Path.Combine(directory, "bootloader", "xiloader.exe"));
        if (!Convert.ToHexString(SHA256.HashData(loader)).Equals(manifest.XiloaderSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The installed xiloader differs from the approved version. Choose Check for updates to repair it before playing.");
    }

    /// <summary>
    /// Sources are tried in order: the cache named by the SHA-256, then a bundled "&lt;id&gt;.zip",
    /// then the network. Each one must match size and hash. Network data goes to a ".partial" file
    /// that the finally deletes when it was not moved into the cache.
    /// </summary>
    private async Task<string> Download(PackageInfo p, IProgress<UpdateProgress>? progress, CancellationToken ct)
    {
        var cache = Path.Combine(paths.Downloads, p.Sha256 + ".zip");
        if (File.Exists(cache) && await Matches(cache, p, ct)) return cache;
        // First installation may be completely offline: consume the checksum-
        // pinned archive carried inside this release before contacting a CDN.
        var bundled = Path.Combine(bundleDirectory, p.Id + ".zip");
        if (File.Exists(bundled) && await Matches(bundled, p, ct)) { File.Copy(bundled, cache, true); return cache; }
        var partial = cache + ".partial";
        try
        {
            using var response = await http.GetAsync(p.Url, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();
            // After redirects the final URI must still be HTTPS. A missing Content-Length is null,
            // the lifted comparison is false, and the loop below enforces the size instead.
            if (response.RequestMessage?.RequestUri?.Scheme != Uri.UriSchemeHttps || response.Content.Headers.ContentLength > p.Bytes)
                throw new InvalidDataException("Unexpected download response.");
            using var input = await response.Content.ReadAsStreamAsync(ct);
            using (var output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true))
            {
                var buffer = new byte[65536];
                long total = 0;
                int read;
                while ((read = await input.ReadAsync(buffer, ct)) > 0)
                {
                    total += read;
                    // Stops as soon as the running total passes the approved size, even when the
                    // server sent no length.
                    if (total > p.Bytes) throw new InvalidDataException("Package exceeded its approved size.");
                    await output.WriteAsync(buffer.AsMemory(0, read), ct);
                    // Example: 5 MiB of a 20 MiB package reports "5.0 / 20.0 MB" and 25 percent.
                    progress?.Report(new($"Downloading {p.Id}: {(double)total/1048576:F1} / {(double)p.Bytes/1048576:F1} MB", (double)total*100/p.Bytes));
                }
            }
            if (!await Matches(partial, p, ct)) throw new InvalidDataException("A download did not match its approved checksum. Nothing was installed.");
            // Replaces any stale cache file of the same name.
            File.Move(partial, cache, true);
            return cache;
        }
        finally { if (File.Exists(partial)) File.Delete(partial); }
    }

    /// <summary>
    /// The cheap length comparison runs first, so a file of the wrong size is never hashed.
    /// </summary>
    private static async Task<bool> Matches(string file, PackageInfo p, CancellationToken ct)
    {
        if (new FileInfo(file).Length != p.Bytes) return false;
        using var stream = File.OpenRead(file); var hash = await SHA256.HashDataAsync(stream, ct);
        return Convert.ToHexString(hash).Equals(p.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Limits are 25,000 entries, 128 MiB per entry and 512 MiB in total, all using the
    /// uncompressed sizes the archive declares. With prefix "Ashita/", "Ashita/plugins/addons.dll"
    /// becomes "plugins/addons.dll". Entries outside the prefix are skipped, and the bare prefix
    /// entry is skipped because it becomes empty.
    /// </summary>
    public static void Extract(string archive, string destination, string stripPrefix = "")
    {
        using var zip = ZipFile.OpenRead(archive);
        long total = 0;
        if (zip.Entries.Count > 25_000) throw new InvalidDataException("Archive contains too many files.");
        foreach (var entry in zip.Entries)
        {
            // Backslashes are normalized first so the checks below see a single separator.
            var name = entry.FullName.Replace('\\', '/');
            if (stripPrefix.Length > 0)
            {
                if (!name.StartsWith(stripPrefix, StringComparison.Ordinal)) continue;
                name = name[stripPrefix.Length..];
            }
            if (name.Length == 0) continue;
            // Rejects rooted names, "." and ".." segments, colons, segments ending in a space or
            // dot, and entries whose Unix mode bits in the upper 16 attribute bits mark a symbolic
            // link (0xA000).
            if (name.StartsWith('/') || name.Split('/').Any(p => p is "." or ".." || p.Contains(':') || p.EndsWith(' ') || p.EndsWith('.')) || (entry.ExternalAttributes >> 16 & 0xF000) == 0xA000)
                throw new InvalidDataException("An unsafe archive path was rejected.");
            var target = Path.GetFullPath(Path.Combine(destination, name));
            SafeChild(destination, target);
            // Directory entries add zero, and the total is checked before anything is written.
            total += entry.Length;
            if (total > 512L * 1024 * 1024 || entry.Length > 128L * 1024 * 1024) throw new InvalidDataException("Archive exceeds its extraction limit.");
            if (name.EndsWith('/')) Directory.CreateDirectory(target);
            else { Directory.CreateDirectory(Path.GetDirectoryName(target)!); entry.ExtractToFile(target, true); }
        }
    }

    /// <summary>
    /// The appended separator keeps a sibling such as "Versions2" from passing as a child of
    /// "Versions". The parent path itself also fails, because it lacks the trailing separator. The
    /// comparison ignores case.
    /// </summary>
    public static void SafeChild(string parent, string child)
    {
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(parent)) + Path.DirectorySeparatorChar;
        if (!Path.GetFullPath(child).StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Path is outside the installation directory.");
    }
    /// <summary>
    /// Copies every file under the old config folder except the top-level "ashita" and "boot"
    /// subtrees, overwriting staged copies. A file directly in config, such as "settings.ini", is
    /// its own top segment and is copied.
    /// </summary>
    private static void PreserveUserSettings(string old, string target)
    {
        var oldConfig = Path.Combine(old, "config");
        if (!Directory.Exists(oldConfig)) return;
        foreach (var file in Directory.EnumerateFiles(oldConfig, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(oldConfig, file);
            var top = relative.Split(Path.DirectorySeparatorChar)[0];
            // Release/manageable config belongs to the new manifest.
            if (top.Equals("ashita", StringComparison.OrdinalIgnoreCase) || top.Equals("boot", StringComparison.OrdinalIgnoreCase)) continue;
            var destination = Path.Combine(target, "config", relative);
            SafeChild(target, destination);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(file, destination, true);
        }
    }

    /// <summary>
    /// Disposes the client and the semaphore; the instance cannot be used afterwards.
    /// </summary>
    public void Dispose() { http.Dispose(); gate.Dispose(); }
}

public static class ModuleSelection
{
    /// <summary>
    /// Unknown requested ids are dropped and required modules are always added. A depth-first walk
    /// in catalog order appends each module after its dependencies, pulling in unselected
    /// dependencies too. The visiting set throws on cycles. Example: A depends on B and only A is
    /// requested, giving [B, A]. Duplicate catalog ids make ToDictionary throw.
    /// </summary>
    public static List<ModuleInfo> Resolve(IReadOnlyList<ModuleInfo> catalog, IEnumerable<string> requested)
    {
        var map = catalog.ToDictionary(m => m.Id, StringComparer.OrdinalIgnoreCase);
        var selected = new HashSet<string>(requested.Where(map.ContainsKey), StringComparer.OrdinalIgnoreCase);
        selected.UnionWith(catalog.Where(x => x.Required).Select(x => x.Id));
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var visiting = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<ModuleInfo>();
        void Visit(string id)
        {
            if (visited.Contains(id)) return;
            if (!visiting.Add(id)) throw new InvalidDataException("Addon dependency cycle.");
            foreach (var dep in map[id].Dependencies) Visit(dep);
            visiting.Remove(id); visited.Add(id); result.Add(map[id]);
        }
        foreach (var m in catalog.Where(m => selected.Contains(m.Id))) Visit(m.Id);
        return result;
    }
}

/// <summary>
/// Holds the chosen loader's version and protocol, and can be created only within this assembly.
/// </summary>
public sealed class XiloaderSelection
{
    private readonly Func<string> verify;
    public string Version { get; }
    public string Protocol { get; }
    public bool FromAuthor { get; }
    internal XiloaderSelection(string version, string protocol, bool fromAuthor, Func<string> verify) { Version = version; Protocol = protocol; FromAuthor = fromAuthor; this.verify = verify; }
    /// <summary>
    /// Runs the supplied callback on every call and returns its result; nothing is cached.
    /// </summary>
    public string VerifiedExecutable() => verify();
}
