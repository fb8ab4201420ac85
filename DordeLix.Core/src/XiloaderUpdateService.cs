/*
 * Keeps a game loader executable matched to the protocol the game server demands. It asks the
 * server over TLS which major.minor version it requires. It then uses, in order, a previously
 * downloaded loader, the loader bundled with the active install, or a stable GitHub release whose
 * published SHA-256 matches. Downloaded binaries sit in per-version, per-hash folders under
 * loader-versions, and a protected JSON receipt records which one is current. The receipt is
 * written only after the file is in place and re-hashed, and each returned selection carries a
 * callback that re-checks the file before use.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Org.BouncyCastle.Tls;
using Org.BouncyCastle.Tls.Crypto;
using Org.BouncyCastle.Tls.Crypto.Impl.BC;

namespace DordeLix.Core;

public sealed class XiloaderUpdateService : IDisposable
{
    /// <summary>
    /// Hex SHA-256 of a DER leaf certificate; ProbeAuthentication compares it, ignoring case, with
    /// the hash of the first certificate the server sends.
    /// </summary>
    public const string CertificateSha256 = "446d599e825b47e43cf675f3134395221a23291bdb702be1636c76d440ba4183";
    /// <summary>
    /// Captures major and minor, e.g. "This server requires version '1.2.x'." gives 1 and 2; the
    /// quotes are optional, but ".x" and the final period are required.
    /// </summary>
    const string RequirementPattern =
        "(?:This server requires version|Please update to version) '?([0-9]{1,3})\\.([0-9]{1,3})\\.x'?\\.";
    readonly LauncherPaths paths;
    readonly HttpClient http;
    /// <summary>
    /// Yields the server protocol as "major.minor.x"; it can be injected in place of the TLS round
    /// trip and defaults to ProbeServer.
    /// </summary>
    readonly Func<CancellationToken, Task<string>> probe;
    /// <summary>
    /// Admits one EnsureCompatible at a time, so two callers never write the same .partial file or
    /// receipt at once.
    /// </summary>
    readonly SemaphoreSlim gate = new(1, 1);

    public XiloaderUpdateService(
        LauncherPaths paths,
        HttpMessageHandler? handler = null,
        Func<CancellationToken, Task<string>>? probe = null
    ) {
        this.paths = paths;
        this.probe = probe ?? ProbeServer;
        // Automatic redirects are off so AuthorBytes can vet every hop with AllowedAuthorDownload
        // before following it.
        http = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false }) {
            Timeout = TimeSpan.FromMinutes(3),
        };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("DordeLix-Launcher/" + LauncherUpdateService.CurrentLabel);
        http.DefaultRequestHeaders.Accept.ParseAdd("application/vnd.github+json");
    }

    string Root => Path.Combine(paths.Root, "loader-versions");
    string Receipt => Path.Combine(Root, "current.dpapi");

    /// <summary>
    /// Accepts 1 to 4096 bytes of JSON and turns a matching string error_message into
    /// "major.minor.x". Each part must fit in a byte and major must be nonzero, so "300.1.x" and
    /// "0.5.x" are rejected. Incomplete JSON surfaces as JsonException, which ProbeServer treats as
    /// a cue to keep reading.
    /// </summary>
    public static string ParseRequirement(ReadOnlySpan<byte> response) {
        if (response.Length is < 1 or > 4096)
            throw new InvalidDataException("Invalid server loader response.");
        using var document = JsonDocument.Parse(response.ToArray());
        if (!document.RootElement.TryGetProperty("error_message", out var message)
            || message.ValueKind != JsonValueKind.String)
            throw new InvalidDataException("The server did not report its required xiloader version.");
        var match = Regex.Match(message.GetString()!, RequirementPattern, RegexOptions.CultureInvariant);
        if (!match.Success
            || !byte.TryParse(match.Groups[1].Value, out var major) || major == 0
            || !byte.TryParse(match.Groups[2].Value, out var minor))
            throw new InvalidDataException(
                "The server reported an unrecognized xiloader requirement. Your loader has been kept.");
        // Rebuilt from the parsed bytes, so leading zeros drop out: "01.02.x" becomes "1.2.x".
        return $"{major}.{minor}.x";
    }

    /// <summary>
    /// Connects to port 54231, completes a TLS handshake checked by ProbeAuthentication, sends a
    /// version 0.0.0 command and reads the reply until it yields a requirement. The whole exchange
    /// is limited to ten seconds on top of the caller's token.
    /// </summary>
    public static async Task<string> ProbeServer(CancellationToken ct = default) {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(GameService.Server, 54231, timeout.Token);
        // The TLS reads below are synchronous and take no token; disposing the socket on
        // cancellation makes a blocked Read fail instead of hanging.
        using var registration = timeout.Token.Register(tcp.Dispose);
        // With CancellationToken.None the delegate always starts, so the TLS stream is both opened
        // and disposed inside it; cancellation arrives through the per-loop check and the socket
        // disposal.
        return await Task.Run(() => {
            var client = new TlsClientProtocol(tcp.GetStream());
            client.Connect(new ProbeTlsClient());
            using var stream = client.Stream;
            // Claims version 0.0.0 so the reply's error_message states the version the server
            // requires.
            var probe = "{\"command\":0,\"version\":[0,0,0]}"u8.ToArray();
            stream.Write(probe);
            stream.Flush();
            using var response = new MemoryStream();
            var buffer = new byte[1024];
            // Stops when the reply parses, the peer closes, or more than 4096 bytes have arrived,
            // which ParseRequirement would reject anyway.
            while (response.Length <= 4096) {
                timeout.Token.ThrowIfCancellationRequested();
                var read = stream.Read(buffer, 0, buffer.Length);
                if (read == 0)
                    break;
                response.Write(buffer, 0, read);
                // Re-parses the whole buffer after each chunk; JsonException means the document is
                // still partial, while other exceptions, such as an unrecognized message,
                // propagate at once.
                try {
                    return ParseRequirement(response.ToArray());
                } catch (JsonException) {
                }
            }
            throw new InvalidDataException("The game server returned an incomplete loader requirement.");
        }, CancellationToken.None);
    }

    /// <summary>
    /// Requires HTTPS on port 443 with no user info or fragment. The host must be either github.com
    /// with the exact tagged xiloader.exe path and no query, or
    /// release-assets.githubusercontent.com under the release-asset prefix. Hosts are compared
    /// ignoring case, paths exactly.
    /// </summary>
    public static bool AllowedAuthorDownload(Uri uri) =>
        uri.Scheme == Uri.UriSchemeHttps
        && uri.Port == 443
        && uri.UserInfo.Length == 0
        && uri.Fragment.Length == 0
        && ((uri.Host.Equals("github.com", StringComparison.OrdinalIgnoreCase)
             && Regex.IsMatch(uri.AbsolutePath,
                 "^/LandSandBoat/xiloader/releases/download/v[0-9]{1,3}\\.[0-9]{1,3}\\.[0-9]{1,3}/xiloader\\.exe$")
             && uri.Query.Length == 0)
            || (uri.Host.Equals("release-assets.githubusercontent.com", StringComparison.OrdinalIgnoreCase)
                && uri.AbsolutePath.StartsWith(
                    "/github-production-release-asset/", StringComparison.Ordinal)));

    /// <summary>
    /// Checks the receipt is self-consistent before deriving a path. Version "1.4.2" must come with
    /// protocol "1.4.x", the hash must be 64 lowercase hex digits, the size 256 bytes to 16 MiB,
    /// and the URL the github.com tag URL built from that version. The file goes to
    /// loader-versions/&lt;version&gt;-&lt;sha256&gt;/xiloader.exe.
    /// </summary>
    string Binary(LoaderReceipt r) {
        if (!Regex.IsMatch(r.Version, "^[0-9]{1,3}\\.[0-9]{1,3}\\.[0-9]{1,3}$") || !Version.TryParse(r.Version, out var version)
            || r.Protocol != $"{version.Major}.{version.Minor}.x"
            || !Regex.IsMatch(r.Sha256, "^[a-f0-9]{64}$") || r.Bytes is < 256 or > 16 * 1024 * 1024
            || r.SourceUrl != "https://github.com/LandSandBoat/xiloader/releases/download/v" + r.Version + "/xiloader.exe")
            throw new InvalidDataException("Invalid author loader receipt.");
        var file = Path.Combine(Root, r.Version + "-" + r.Sha256, "xiloader.exe");
        UpdateService.SafeChild(Root, file);
        GameClientService.NoLinks(Root);
        GameClientService.NoLinks(file);
        return file;
    }

    /// <summary>
    /// Beyond Binary's format checks, requires the file on disk to exist with exactly the recorded
    /// length and SHA-256.
    /// </summary>
    string Validate(LoaderReceipt r) {
        var file = Binary(r);
        if (!File.Exists(file) || new FileInfo(file).Length != r.Bytes
            || !Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file))).Equals(
                r.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(
                "The author xiloader is missing or changed. Check tool updates before playing.");
        return file;
    }

    /// <summary>
    /// Returns null only when no receipt file exists. An oversized (over 16 KiB), undecryptable,
    /// malformed or JSON-null receipt throws, and EnsureCompatible treats those exceptions as no
    /// receipt.
    /// </summary>
    LoaderReceipt? ReadReceipt() {
        if (!File.Exists(Receipt))
            return null;
        GameClientService.NoLinks(Receipt);
        if (new FileInfo(Receipt).Length > 16 * 1024)
            throw new InvalidDataException("Invalid loader receipt.");
        return JsonSerializer.Deserialize<LoaderReceipt>(
            PasswordVault.Unprotect(File.ReadAllText(Receipt)), Json.Options)
            ?? throw new InvalidDataException("Missing loader receipt.");
    }

    /// <summary>
    /// The callback rereads the receipt, requires record equality with the selected one and
    /// re-hashes the binary, so a replaced receipt or altered file is caught at launch time.
    /// </summary>
    XiloaderSelection Selection(LoaderReceipt r) => new(r.Version, r.Protocol, true, () => {
        if (ReadReceipt() != r)
            throw new InvalidDataException("The selected loader changed. Check tool updates again.");
        return Validate(r);
    });

    /// <summary>
    /// Returns a loader whose protocol equals the server's. It tries the receipt's downloaded
    /// loader, then the bundled loader when the manifest protocol matches, then a fresh download.
    /// Downloads are refused while the game runs.
    /// </summary>
    public async Task<XiloaderSelection> EnsureCompatible(
        ActiveInstall active,
        ReleaseManifest manifest,
        bool gameRunning,
        IProgress<UpdateProgress>? progress = null,
        CancellationToken ct = default,
        Func<bool>? finalGameCheck = null
    ) {
        await gate.WaitAsync(ct);
        try {
            progress?.Report(new UpdateProgress("Checking the server's xiloader requirement…", -1));
            var protocol = await probe(ct);
            // Rechecks the probe's output because it can be injected: "1.2.x" passes, "0.2.x" and
            // "1.2.3" do not.
            if (!Regex.IsMatch(protocol, "^[1-9][0-9]{0,2}\\.[0-9]{1,3}\\.x$"))
                throw new InvalidDataException("Invalid loader protocol.");
            LoaderReceipt? receipt = null;
            // A receipt that fails to read, decrypt, parse or validate is discarded, so a damaged
            // one leads to the bundled loader or a redownload rather than an error.
            try {
                receipt = ReadReceipt();
                if (receipt is not null)
                    Validate(receipt);
            }
            catch (Exception ex) when (ex is InvalidDataException or IOException or CryptographicException or JsonException or FormatException)
            {
                receipt = null;
            }
            if (receipt?.Protocol == protocol) {
                progress?.Report(new UpdateProgress(
                    "Up to date · xiloader " + receipt.Version + " · server " + protocol, 100));
                return Selection(receipt);
            }
            // The bundled loader is chosen only if ValidateLoader accepts it; an
            // InvalidDataException or IOException falls through to the download.
            if (manifest.XiloaderProtocol == protocol) {
                try {
                    UpdateService.ValidateLoader(active.Directory, manifest);
                    progress?.Report(new UpdateProgress(
                        "Up to date · xiloader " + manifest.XiloaderVersion + " · server " + protocol, 100));
                    var compatible = Path.Combine(active.Directory, "bootloader/xiloader.exe");
                    return new XiloaderSelection(
                        manifest.XiloaderVersion, protocol, false, () => {
                            UpdateService.ValidateLoader(active.Directory, manifest);
                            return compatible;
                        });
                } catch (Exception ex) when (ex is InvalidDataException or IOException) { }
            }
            // Checked before any network fetch; finalGameCheck runs again just before the file
            // swap, since the game may start during the download.
            if (gameRunning || finalGameCheck?.Invoke() == true)
                throw new InvalidOperationException(
                    "The server requires xiloader " + protocol + ". Close FFXI before updating the loader.");
            var release = await FindRelease(protocol, ct);
            // FindRelease already passed each candidate through Binary, so this only yields the
            // destination path.
            var file = Binary(release);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            var partial = file + ".partial";
            GameClientService.NoLinks(file);
            GameClientService.NoLinks(partial);
            try {
                progress?.Report(new UpdateProgress("Downloading official xiloader " + release.Version + "…", 0));
                // The cast to int holds because Binary caps Bytes at 16 MiB.
                var bytes = await AuthorBytes(new Uri(release.SourceUrl), (int)release.Bytes, progress, ct);
                // A length or hash mismatch throws before anything is written, leaving the current
                // loader and receipt untouched.
                if (bytes.Length != release.Bytes
                    || Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant() != release.Sha256)
                    throw new InvalidDataException(
                        "The xiloader download did not match the author's SHA-256. Current loader kept.");
                if (bytes.Length < 256 || bytes[0] != 'M' || bytes[1] != 'Z')
                    throw new InvalidDataException("The author download is not a Windows executable.");
                // Offset 60 holds the PE header offset; it must be at least 64 and leave room for
                // the signature and machine fields. 0x4550 is the "PE\0\0" signature read
                // little-endian, and 0x14c is the i386 machine type, so 64-bit images are refused.
                int pe = BitConverter.ToInt32(bytes, 60);
                if (pe < 64 || pe > bytes.Length - 26 || BitConverter.ToUInt32(bytes, pe) != 0x4550
                    || BitConverter.ToUInt16(bytes, pe + 4) != 0x14c)
                    throw new InvalidDataException("The author loader is not a supported 32-bit Windows executable.");
                await File.WriteAllBytesAsync(partial, bytes, ct);
                // FileVersionInfo reads from disk, which is why the bytes go to the partial file
                // first; tag v1.4.2 needs file version parts 1, 4 and 2.
                var fileVersion = FileVersionInfo.GetVersionInfo(partial);
                if ($"{fileVersion.FileMajorPart}.{fileVersion.FileMinorPart}.{fileVersion.FileBuildPart}" != release.Version)
                    throw new InvalidDataException("The author loader's file version differs from its release tag.");
                ct.ThrowIfCancellationRequested();
                if (finalGameCheck?.Invoke() == true)
                    throw new InvalidOperationException(
                        "FFXI opened during the loader update. Current loader kept; close FFXI and retry.");
                File.Move(partial, file, true);
                // Re-hashes the moved file so the receipt is written only for bytes actually on
                // disk.
                Validate(release);
                Directory.CreateDirectory(Root);
                GameClientService.NoLinks(Receipt);
                // Written last, so any earlier failure leaves the previous receipt pointing at its
                // own binary.
                AtomicFile.Write(Receipt, Encoding.UTF8.GetBytes(
                    PasswordVault.Protect(JsonSerializer.Serialize(release, Json.Options))));
                progress?.Report(new UpdateProgress(
                    "Ready · official xiloader " + release.Version + " · server " + protocol, 100));
                return Selection(release);
            } finally {
                // After a successful move the partial file is gone, so this only cleans up failed
                // attempts.
                if (File.Exists(partial))
                    File.Delete(partial);
            }
        } finally {
            gate.Release();
        }
    }

    /// <summary>
    /// Reads up to three pages of 100 releases and stops at the first short page. It skips drafts,
    /// prereleases, tags not shaped like v1.2.3, other protocols, and assets without a sha256
    /// digest. The highest remaining version wins.
    /// </summary>
    async Task<LoaderReceipt> FindRelease(string protocol, CancellationToken ct) {
        var candidates = new List<LoaderReceipt>();
        for (var page = 1; page <= 3; ++page) {
            var url = $"https://api.github.com/repos/LandSandBoat/xiloader/releases?per_page=100&page={page}";
            using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();
            // Passes a 2 MiB limit to Network.ReadBounded before parsing.
            using var document = JsonDocument.Parse(await Network.ReadBounded(response.Content, 2 * 1024 * 1024, ct));
            if (document.RootElement.ValueKind != JsonValueKind.Array)
                throw new InvalidDataException("Invalid author release list.");
            foreach (var release in document.RootElement.EnumerateArray()) {
                if (release.GetProperty("draft").GetBoolean() || release.GetProperty("prerelease").GetBoolean())
                    continue;
                var tag = release.GetProperty("tag_name").GetString() ?? "";
                if (!Regex.IsMatch(tag, "^v[0-9]{1,3}\\.[0-9]{1,3}\\.[0-9]{1,3}$"))
                    continue;
                if (!Version.TryParse(tag[1..], out var version) || $"{version.Major}.{version.Minor}.x" != protocol)
                    continue;
                foreach (var asset in release.GetProperty("assets").EnumerateArray()) {
                    if (asset.GetProperty("name").GetString() != "xiloader.exe")
                        continue;
                    // A digest looks like "sha256:" followed by 64 hex digits; slicing from index
                    // 7 strips the prefix.
                    var digest = asset.TryGetProperty("digest", out var d) ? d.GetString() ?? "" : "";
                    if (!Regex.IsMatch(digest, "^sha256:[a-f0-9]{64}$"))
                        continue;
                    var receipt = new LoaderReceipt(
                        version.ToString(3),
                        protocol,
                        digest[7..],
                        asset.GetProperty("size").GetInt64(),
                        asset.GetProperty("browser_download_url").GetString() ?? "");
                    // Binary throws on a candidate whose size or URL breaks the receipt rules,
                    // aborting the whole search rather than skipping it.
                    Binary(receipt);
                    candidates.Add(receipt);
                }
            }
            if (document.RootElement.GetArrayLength() < 100)
                break;
        }
        // Version.Parse compares numerically, so 1.10.0 outranks 1.9.5; the stable sort keeps the
        // first-listed asset among equal versions.
        return candidates.OrderByDescending(r => Version.Parse(r.Version)).FirstOrDefault()
            ?? throw new InvalidDataException(
                "No stable official xiloader release with a published SHA-256 matches server " + protocol
                + ". Current loader kept; try tool updates later.");
    }

    /// <summary>
    /// Follows up to five redirects by hand, checking every URL with AllowedAuthorDownload,
    /// including the first. The body is streamed into memory and may not exceed the expected
    /// length; a shorter body is returned and caught by the caller's size check.
    /// </summary>
    async Task<byte[]> AuthorBytes(Uri uri, int length, IProgress<UpdateProgress>? progress, CancellationToken ct) {
        for (var redirects = 0; redirects <= 5; ++redirects) {
            if (!AllowedAuthorDownload(uri))
                throw new InvalidDataException("The author loader redirected to an unapproved host.");
            using var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);
            var status = (int)response.StatusCode;
            // A relative Location is resolved against the current URL.
            if (status is >= 300 and < 400) {
                if (response.Headers.Location is null)
                    break;
                uri = new Uri(uri, response.Headers.Location);
                continue;
            }
            response.EnsureSuccessStatusCode();
            // Partial content, text bodies and an advertised length above the expected size are
            // refused before reading.
            if (response.StatusCode == HttpStatusCode.PartialContent
                || (response.Content.Headers.ContentType?.MediaType?.StartsWith("text/") ?? false)
                || (response.Content.Headers.ContentLength is { } reportedLength && reportedLength > length))
                throw new InvalidDataException("Unexpected author loader response.");
            await using var input = await response.Content.ReadAsStreamAsync(ct);
            using var output = new MemoryStream();
            var buffer = new byte[64 * 1024];
            int read;
            while ((read = await input.ReadAsync(buffer, ct)) > 0) {
                if (output.Length + read > length)
                    throw new InvalidDataException("Author loader exceeded its declared size.");
                output.Write(buffer, 0, read);
                // Percent complete, e.g. 512 KiB of a 1 MiB loader reports 50.
                progress?.Report(new UpdateProgress("Downloading official xiloader…", output.Length * 100.0 / length));
            }
            return output.ToArray();
        }
        throw new HttpRequestException("Too many author loader redirects.");
    }

    public void Dispose() {
        http.Dispose();
        gate.Dispose();
    }

    /// <summary>
    /// Stored as JSON in the receipt; record value equality is what Selection's callback uses to
    /// detect a changed receipt.
    /// </summary>
    sealed record LoaderReceipt(string Version, string Protocol, string Sha256, long Bytes, string SourceUrl);

    /// <summary>
    /// Offers only TLS 1.3 and 1.2 with BouncyCastle crypto and sends GameService.Server as the SNI
    /// host name.
    /// </summary>
    sealed class ProbeTlsClient : DefaultTlsClient
    {
        public ProbeTlsClient() : base(new BcTlsCrypto()) { }

        protected override ProtocolVersion[] GetSupportedVersions() =>
            [ProtocolVersion.TLSv13, ProtocolVersion.TLSv12];

        protected override IList<ServerName> GetSniServerNames() => [
            new ServerName(NameType.host_name, Encoding.ASCII.GetBytes(GameService.Server))
        ];

        public override TlsAuthentication GetAuthentication() => new ProbeAuthentication();
    }

    sealed class ProbeAuthentication : ServerOnlyTlsAuthentication
    {
        public override void NotifyServerCertificate(TlsServerCertificate serverCertificate) {
            var certificate = serverCertificate.Certificate;
            // An empty certificate list aborts the handshake with bad_certificate.
            if (certificate.IsEmpty)
                throw new TlsFatalAlert(AlertDescription.bad_certificate);
            var leafBytes = certificate.GetCertificateAt(0).GetEncoded();
            // A leaf matching the pinned hash is accepted without chain building; otherwise the
            // leaf must name dordelix.com and build a chain using the server-sent intermediates.
            if (Convert.ToHexString(SHA256.HashData(leafBytes)).Equals(CertificateSha256, StringComparison.OrdinalIgnoreCase))
                return;
            using var leaf = new X509Certificate2(leafBytes);
            using var chain = new X509Chain();
            // Index 0 is the leaf; later certificates are only offered as extra intermediates, and
            // Build otherwise uses the default chain policy.
            for (var i = 1; i < certificate.Length; ++i)
                chain.ChainPolicy.ExtraStore.Add(new X509Certificate2(certificate.GetCertificateAt(i).GetEncoded()));
            if (!leaf.GetNameInfo(X509NameType.DnsName, false).Equals(GameService.Server, StringComparison.OrdinalIgnoreCase)
                || !chain.Build(leaf))
                throw new TlsFatalAlert(AlertDescription.bad_certificate);
        }
    }
}
