/*
 * Checks a launcher news feed against fixed limits, selects the announcements live at a given
 * moment, and decides whether a game directory still needs the advertised release. Announcements
 * are considered newest first, and directories are matched in normalized form against recorded
 * verified updates.
 */
namespace DordeLix.Core;
public sealed record LauncherAnnouncement(string Id,string Title,string Message,DateTimeOffset PublishedAt,DateTimeOffset? ExpiresAt=null,string? Url=null);
public sealed record GameReleaseSummary(long Revision,string Version);
public sealed record VerifiedGameUpdate(string Directory,long Revision,string ManifestHash);
public sealed record LauncherNewsSnapshot(DriveGameIndex Index,DateTimeOffset CheckedAt);
public static class LauncherNews
{
    public static void Validate(DriveGameIndex index)
    {
        // A null announcement list makes the count comparison false, so a feed without
        // announcements passes.
        if(index.NewsRevision<0||index.Announcements?.Count>10)throw new InvalidDataException("Invalid launcher news feed.");
        if(index.GameRelease is{} r&&(r.Revision<=0||string.IsNullOrWhiteSpace(r.Version)||r.Version.Length>80||r.Version.Any(char.IsControl)))throw new InvalidDataException("Invalid game release notice.");
        var ids=new HashSet<string>(StringComparer.Ordinal);
        foreach(var n in index.Announcements??[])
        {
            // IDs must be 32-digit GUIDs with no hyphens and must be unique by ordinal comparison.
            // A null ExpiresAt makes both expiry comparisons false, so announcements without an
            // expiry are allowed. Only line breaks are permitted as control characters in
            // messages.
            if(n is null||!Guid.TryParseExact(n.Id,"N",out _)||!ids.Add(n.Id)||string.IsNullOrWhiteSpace(n.Title)||n.Title.Length>80||string.IsNullOrWhiteSpace(n.Message)||n.Message.Length>600||n.Title.Any(char.IsControl)||n.Message.Any(c=>char.IsControl(c)&&c!='\n'&&c!='\r')||n.PublishedAt==default||n.ExpiresAt<=n.PublishedAt||n.ExpiresAt>n.PublishedAt.AddDays(366))throw new InvalidDataException("Announcements need a title, plain-text message, unique ID and valid expiration (within one year).");
            if(!string.IsNullOrEmpty(n.Url)&&!SafeLink(n.Url))throw new InvalidDataException("Announcement links must use https://www.server-portal.example without a username, password or custom port.");
        }
    }
    /// <summary>
    /// Port 443 matches both an https URL with no port and one with an explicit :443.
    /// </summary>
    public static bool SafeLink(string value)=>value.Length<=500&&Uri.TryCreate(value,UriKind.Absolute,out var u)&&u.Scheme=="https"&&u.Port==443&&u.UserInfo.Length==0&&u.Host is "www.server-portal.example" or "server-portal.example";
    /// <summary>
    /// Expiry is exclusive: an announcement expiring exactly at now is already hidden.
    /// </summary>
    public static List<LauncherAnnouncement> Active(DriveGameIndex index,DateTimeOffset now)=>[.. (index.Announcements??[]).Where(n=>n.PublishedAt<=now&&(n.ExpiresAt is null||n.ExpiresAt>now)).OrderByDescending(n=>n.PublishedAt)];
    /// <summary>
    /// Trimming the trailing separator lets "C:\Game\" and "C:\Game" compare equal in NeedsUpdate.
    /// </summary>
    public static string Normalize(string game)=>Path.TrimEndingDirectorySeparator(Path.GetFullPath(PhysicalPaths.Resolve(game)));
    public static bool NeedsUpdate(DriveGameIndex index,string game,IEnumerable<VerifiedGameUpdate> checks)
    {
        if(index.GameRelease is not{} release)return false;
        var normalized=Normalize(game);
        // With release revision 5, a check at revision 6 clears the update. A check at revision 5
        // clears it only if its manifest hash equals the feed's hash. No matching check means an
        // update is needed.
        return!checks.Any(c=>string.Equals(c.Directory,normalized,StringComparison.OrdinalIgnoreCase)&&(c.Revision>release.Revision||(c.Revision==release.Revision&&c.ManifestHash==index.ManifestSha256)));
    }
}
