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
