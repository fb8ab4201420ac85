/*
 * Builds a signed game-update feed in memory and serves it through Routes. Loose stores each chunk
 * of a file as its own Drive file, and Bundled stores a whole file as one bundle listing its
 * pieces. Publish then writes the manifest, an index that points at the manifest and lists the
 * recorded chunks and bundles, an envelope carrying that index with its signature, and a signed
 * locator at the feed address. Loose and Bundled only add to the chunks and bundles fields, so an
 * index includes exactly what those calls recorded before Publish ran.
 */
using System.Security.Cryptography;
using DordeLix.Core;

namespace DordeLix.Tests;

/// <summary>
/// The server owner's game-update feed as a test publishes it: a signed locator on the update
/// feed, a signed Drive index, a signed manifest, and its chunks loose or in bundles on Drive.
/// </summary>
public sealed class GameFeed
{
    public const string Feed = "https://launcher-updates.example/";
    public Signer Signer { get; } = new();
    public Routes Routes { get; } = new();
    private readonly Dictionary<string, string> chunks = [];
    private readonly List<DriveGameBundle> bundles = [];

    /// <summary>
    /// No chunks are listed and nothing is hosted on Drive for this file, so the feed alone cannot
    /// deliver its bytes.
    /// </summary>
    public static GamePatchFile Original(string path, byte[] content) => new(path, content.Length, Data.Sha(content), []);

    public GamePatchFile Loose(string path, byte[] content, int chunkSize) => new(path, content.Length, Data.Sha(content),
        content.Chunk(chunkSize).Select(piece =>
        {
            var sha = Data.Sha(piece);
            // A chunk's Drive id is built from the first 16 hex characters of its hash, so
            // identical pieces share one entry and one route.
            chunks[sha] = "chunk-" + sha[..16];
            Routes.Drive(chunks[sha], piece);
            return new GamePatchChunk(sha, piece.Length);
        }).ToList());

    public GamePatchFile Bundled(string path, byte[] content, int chunkSize)
    {
        var pieces = content.Chunk(chunkSize).ToList();
        // The bundle maps each piece's hash to its length; ToDictionary throws if two pieces of
        // one file are byte-identical.
        var bundle = new DriveGameBundle("bundle-" + Data.Sha(content)[..16], Data.Sha(content), content.Length, pieces.ToDictionary(Data.Sha, p => (long)p.Length));
        bundles.Add(bundle);
        Routes.Drive(bundle.FileId, content);
        return new(path, content.Length, Data.Sha(content), pieces.Select(p => new GamePatchChunk(Data.Sha(p), p.Length)).ToList());
    }

    /// <summary>Publishes a release, with news in the same signed index, and returns the manifest's hash.</summary>
    public string Publish(long revision, string version, GamePatchFile[] files, List<LauncherAnnouncement>? news = null, GameReleaseSummary? notice = null, long newsRevision = 0)
    {
        var manifest = Signer.Json(new GamePatchManifest(1, revision, version, [.. files]));
        Routes.Drive("manifest-" + revision.ToString("D8"), manifest);
        // The index uses format 2 when any bundle was recorded, and otherwise format 1 with a null
        // bundle list.
        var index = Signer.Json(new DriveGameIndex(bundles.Count > 0 ? 2 : 1, "manifest-" + revision.ToString("D8"), Data.Sha(manifest), manifest.Length,
            Signer.Sign(manifest), new(chunks), bundles.Count > 0 ? [.. bundles] : null, news, notice, newsRevision));
        // The index travels as base64 next to its own signature, so both the envelope and the
        // manifest are signed separately.
        Routes.Drive("index-file-01", Signer.Json(new SignedDriveIndex(Convert.ToBase64String(index), Signer.Sign(index))));
        var locator = Signer.Json(new DriveFeedLocator(1, "index-file-01"));
        Routes.On(Feed + "game-drive.json", locator, "application/json").On(Feed + "game-drive.sig", Signer.Sign(locator));
        return Data.Sha(manifest);
    }

    public static byte[] Random(int length) => RandomNumberGenerator.GetBytes(length);
}
