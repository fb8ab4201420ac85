/*
 * Resolves the launcher's data root once to its physical path and derives every data file and
 * folder location from that root. The versions and downloads folders are created up front.
 */
namespace DordeLix.Core;

public sealed class LauncherPaths
{
    public string Root { get; }
    public string Versions => Path.Combine(Root, "versions");
    public string Downloads => Path.Combine(Root, "downloads");
    public string Textures => Path.Combine(Root, "textures");
    public string SettingsFile => Path.Combine(Root, "profiles.json");
    public string ActiveFile => Path.Combine(Root, "active.json");
    public string LogFile => Path.Combine(Root, "launcher.log");

    /// <summary>
    /// Without a root, uses Games/DordeLix/PlayerData under the user profile. The folder must exist
    /// before Resolve, since Resolve opens it.
    /// </summary>
    public LauncherPaths(string? root = null)
    {
        var requested = Path.GetFullPath(root ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Games", "DordeLix", "PlayerData"));
        Directory.CreateDirectory(requested);
        // Root keeps the resolved form, so every derived path shares one physical base even when
        // the requested folder was reached through a link.
        Root = PhysicalPaths.Resolve(requested);
        // Only versions and downloads are created here; textures is not.
        Directory.CreateDirectory(Versions);
        Directory.CreateDirectory(Downloads);
    }

    /// <summary>
    /// Each call opens the log, appends one timestamped line and closes it, so no handle stays open
    /// between calls.
    /// </summary>
    public void Log(string message) => File.AppendAllText(LogFile,
        $"{DateTimeOffset.Now:u} {message}{Environment.NewLine}");
}
