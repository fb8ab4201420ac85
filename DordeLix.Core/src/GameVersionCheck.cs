/*
 * Decides whether a game directory already matches a patch release by comparing a few known
 * version-marker files against the release manifest's recorded sizes and SHA-256 hashes. The
 * directory first passes the GameService, GameClientService and GamePatchService checks, and the
 * result reports the normalized path, manifest hash, version, match flag and number of files
 * compared.
 */
namespace DordeLix.Core;
using System.Security.Cryptography;
public sealed record GameVersionStatus(string Directory, string ManifestHash, string Version, bool Matches, int FilesChecked);
public static class GameVersionCheck
{
    static readonly HashSet<string> Names=new(StringComparer.OrdinalIgnoreCase){"FFXiVersions.dll","VTABLE.DAT","patch.ver","patch.txt","version.dat"};
    public static async Task<GameVersionStatus> Check(GamePatchRelease release,string directory,CancellationToken ct=default)
    {
        var game=GameService.ValidateGameDirectory(directory);GameClientService.NoLinks(game);GamePatchService.RequireRecovered(game);
        var files=release.Manifest.Files.Where(f=>Names.Contains(f.Path)).ToList();
        // A release with no marker files, or whose marker files total more than 33554432 bytes (32
        // MiB), is rejected instead of being hashed.
        if(files.Count==0||files.Sum(f=>f.Bytes)>33554432L)throw new InvalidDataException("This release has no usable quick version fingerprint. Use Verify / repair game files.");
        var matches=true;
        // A missing file or a size mismatch short-circuits before hashing, and the loop does not
        // stop at the first mismatch.
        foreach(var file in files){var path=GamePatchService.Target(game,file.Path);if(!File.Exists(path)||new FileInfo(path).Length!=file.Bytes||await GamePatchService.FileHash(path,ct)!=file.Sha256)matches=false;}
        return new(LauncherNews.Normalize(game),release.Hash,release.Manifest.Version,matches,files.Count);
    }
}
