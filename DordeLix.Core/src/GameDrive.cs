/*
 * Records for a signed drive feed: a locator names the index file, a signed index pairs a payload
 * with its signature, and the game index describes the manifest, chunks and optional extras.
 */
namespace DordeLix.Core;

public sealed record DriveFeedLocator(int Schema, string IndexFileId);
public sealed record SignedDriveIndex(string Payload, string Signature);

public sealed record DriveGameIndex(
    int Schema,
    string ManifestFileId,
    string ManifestSha256,
    int ManifestBytes,
    string ManifestSignature,
    Dictionary<string, string> Chunks,
    List<DriveGameBundle>? Bundles = null,
    List<LauncherAnnouncement>? Announcements = null,
    GameReleaseSummary? GameRelease = null,
    long NewsRevision = 0);
