using System.Security.Cryptography;
namespace DordeLix.Core;
public sealed record GamePatchRelease(GamePatchManifest Manifest, byte[] Data, string Signature, Dictionary<string, string>? DriveChunks = null, List<DriveGameBundle>? DriveBundles = null)
{
    /// <summary>
    /// Hash is recomputed over the full Data on every read, never cached; it is lowercase hex of
    /// SHA-256, so 32 bytes give 64 characters.
    /// </summary>
    public string Hash => Convert.ToHexString(SHA256.HashData(Data)).ToLowerInvariant();
}
public sealed record GamePatchChange(GamePatchFile File, string BeforeHash);
public sealed record GamePatchPlan(GamePatchRelease Release, string Directory, List<GamePatchChange> Changes, List<string> Conflicts, List<string> Unavailable)
{
    /// <summary>
    /// A plan applies only with at least one change and no conflicts or unavailable files.
    /// </summary>
    public bool CanApply => Changes.Count > 0 && Conflicts.Count == 0 && Unavailable.Count == 0;
    public bool Repair { get; init; }
}
public sealed record GamePatchReceipt(long Revision, string Version, string ManifestHash);
public sealed record GamePatchJournal(GamePatchReceipt Release, List<GamePatchChange> Changes, bool Repair = false);
public sealed record GamePatchSelection(List<string> Paths, bool Repair);
/// <summary>
/// One downloadable piece of a game file, named by its lowercase SHA-256.
/// </summary>
public sealed record GamePatchChunk(string Sha256, long Bytes);
/// <summary>
/// Path is relative to the FINAL FANTASY XI folder with '/' separators. The content is the chunks in
/// order; a file without chunks is not delivered by updates and only comes from the original archive.
/// </summary>
public sealed record GamePatchFile(string Path, long Bytes, string Sha256, List<GamePatchChunk> Chunks);
public sealed record GamePatchManifest(int Schema, long Revision, string Version, List<GamePatchFile> Files)
{
    /// <summary>
    /// The size cap and the signature are checked before any JSON is parsed.
    /// </summary>
    public static GamePatchManifest Verify(byte[] data, string signature, string publicKey)
    {
        if (data.Length > 8 * 1024 * 1024) throw new InvalidDataException("The game update manifest exceeds its limit.");
        GameDriveFeed.VerifySignature(data, signature, publicKey);
        var manifest = System.Text.Json.JsonSerializer.Deserialize<GamePatchManifest>(data, Json.Options);
        if (manifest is null || manifest.Schema != 1 || manifest.Revision <= 0 || string.IsNullOrWhiteSpace(manifest.Version) || manifest.Version.Length > 80
            || manifest.Files is null || manifest.Files.Count is < 1 or > 100_000)
            throw new InvalidDataException("Invalid game update manifest.");
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in manifest.Files)
        {
            // Chunk sizes must add up to the file's size, so joined chunks are the whole file.
            if (file?.Path is null || !names.Add(SafePath(file.Path)) || file.Bytes is < 0 or > 2L * 1024 * 1024 * 1024 || !Hash(file.Sha256) || file.Chunks is null
                || file.Chunks.Any(c => c is null || !Hash(c.Sha256) || c.Bytes is < 1 or > 64 * 1024 * 1024)
                || (file.Chunks.Count > 0 && file.Chunks.Sum(c => c.Bytes) != file.Bytes))
                throw new InvalidDataException("Invalid game update file list.");
        }
        return manifest;
    }
    public static bool Hash(string? value) => value is not null && System.Text.RegularExpressions.Regex.IsMatch(value, "^[a-f0-9]{64}$");
    /// <summary>
    /// The client package's path rules apply as if the path were under FINAL FANTASY XI/.
    /// </summary>
    public static string SafePath(string path)
    {
        ClientPackage.RelativePath("FINAL FANTASY XI/" + path);
        return path;
    }
}
public static class GamePatchBundles
{
    /// <summary>
    /// Maps each chunk hash to the bundle that carries it; a bundle's bytes are its chunks in the
    /// order listed.
    /// </summary>
    public static Dictionary<string, DriveGameBundle> Catalogue(List<DriveGameBundle>? bundles)
    {
        var catalogue = new Dictionary<string, DriveGameBundle>();
        foreach (var bundle in bundles ?? [])
        {
            if (bundle is null || !GameDriveFeed.FileId(bundle.FileId) || !GamePatchManifest.Hash(bundle.Sha256) || bundle.Bytes is < 1 or > 256 * 1024 * 1024
                || bundle.Chunks is null || bundle.Chunks.Count == 0 || bundle.Chunks.Any(c => !GamePatchManifest.Hash(c.Key) || c.Value < 1)
                || bundle.Chunks.Sum(c => c.Value) != bundle.Bytes)
                throw new InvalidDataException("Invalid game update bundle.");
            // A chunk listed in two bundles is refused, so every chunk has exactly one source.
            foreach (var chunk in bundle.Chunks.Keys)
                if (!catalogue.TryAdd(chunk, bundle)) throw new InvalidDataException("Invalid game update bundle.");
        }
        return catalogue;
    }
}
