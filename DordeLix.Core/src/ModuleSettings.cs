/*
 * Maps an addon id to the folder holding its saved settings, the file extensions that count and a
 * hint for the user, then lists and backs up those files. Files and Backup both go through Info.
 * Every path they touch is rejected if it or any ancestor is a reparse point, and Backup only
 * copies a file that Files currently lists.
 */
namespace DordeLix.Core;

public sealed record ModuleSettingsInfo(string Folder, string Hint, string[] Extensions);

public static class ModuleSettings
{
    /// <summary>
    /// Ids in this set share one layout: config/addons/&lt;id&gt; holding .lua files. Lookups
    /// ignore case.
    /// </summary>
    static readonly HashSet<string> Standard = new(StringComparer.OrdinalIgnoreCase)
    {
        "distance", "fps", "tparty", "chatmon", "recast", "imguistyle", "clock",
        "timestamp", "partybuffs", "statustimers", "ttimers", "deeps",
        "hitpoints", "xivbar", "zonename", "xicamera"
    };

    /// <summary>
    /// A hint from Info wins. The switch only covers ids for which Info returns null, such as
    /// pivot; unknown ids get an empty string.
    /// </summary>
    public static string Hint(string id) => Info(id)?.Hint ?? id switch
    {
        "simplelog" => "In-game configuration: /simplelog or /slog.",
        "mobdb" => "Configure MobDB using its in-game interface; settings.lua in the addon folder is program code.",
        "minimap" => "In-game configuration: /minimap.",
        "renamer" => "In-game list editor: /renamer editor.",
        "pivot" => "Manage visual packs here; the launcher generates their overlay settings automatically.",
        _ => ""
    };

    public static ModuleSettingsInfo? Info(string id)
    {
        if (Standard.Contains(id))
        {
            var folder = "addons/" + id;
            return new(folder, id switch
            {
                "zonename" => "Edit the saved file, then relaunch or use /zonename reload.",
                "tparty" or "recast" => "Appearance settings are stored in the generated character settings file.",
                "ttimers" => "In-game settings: /tt. Custom settings files can also be edited here.",
                "xivbar" => "In-game settings: /xivbar or /xb. The saved file also exposes advanced options.",
                "hitpoints" => "In-game settings: /hitpoints. Advanced settings are in the saved file.",
                "imguistyle" => "In-game style editor: /imguistyle.",
                "statustimers" => "In-game settings: /statustimers. Saved settings can also be edited here.",
                _ => "Saved character settings are created after the addon runs. In-game commands may also be available."
            }, [".lua"]);
        }
        // These ids are matched case-sensitively, unlike the set above. Pivot and unknown ids
        // yield null, which makes Files return an empty list.
        return id switch
        {
            "legacyac" => new("LegacyAC", "Gear-swap rules use CharacterName_JOB.xml. Create one with /la newxml Name before editing.", [".xml"]),
            "stylist" => new("stylist", "Appearance filters are stored in Stylist's generated XML files.", [".xml"]),
            "blusets" => new("addons/blusets", "Saved spell sets are text files created with /blusets save.", [".txt"]),
            "filters" => new("addons/filters", "Saved filter sets are created with /filters save.", [".txt", ".lua"]),
            "pivot" => null,
            _ => null
        };
    }

    public static List<string> Files(string runtime, string id)
    {
        var info = Info(id);
        if (info is null) return [];
        // The root is runtime/config plus the module folder, made a full path before it is checked
        // against runtime.
        var root = Path.GetFullPath(Path.Combine(runtime, "config", info.Folder));
        UpdateService.SafeChild(runtime, root);
        var files = new List<string>();
        // This counter is shared by every recursive call, so the 10,000 cap counts entries across
        // the whole tree rather than per directory.
        var visited = 0;
        void Walk(string directory)
        {
            Ordinary(directory);
            foreach (var path in Directory.EnumerateFileSystemEntries(directory))
            {
                if (++visited > 10_000) throw new InvalidDataException("Too many addon settings files.");
                Ordinary(path);
                UpdateService.SafeChild(root, path);
                // Directories recurse. A file is kept only when its extension, dot included and
                // compared ignoring case, is listed and no segment below the root is named
                // resources; root/resources/theme.lua is skipped.
                if (Directory.Exists(path)) Walk(path);
                else if (info.Extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase) &&
                         !Path.GetRelativePath(root, path).Split(Path.DirectorySeparatorChar).Any(
                             part => part.Equals("resources", StringComparison.OrdinalIgnoreCase)))
                    files.Add(path);
            }
        }
        if (Directory.Exists(root)) Walk(root);
        return files.OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public static string Backup(string runtime, string id, string file)
    {
        // The file must be one that Files lists right now, compared as a full path ignoring case.
        if (!Files(runtime, id).Contains(Path.GetFullPath(file), StringComparer.OrdinalIgnoreCase))
            throw new ArgumentException("Choose one of this module's saved settings files.");
        Ordinary(file);
        // The backup name appends .launcher-backup-, the local time as yyyyMMdd-HHmmss and six hex
        // characters. That whole suffix becomes the extension, so backups never appear in Files.
        var backup = file + ".launcher-backup-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") +
                     "-" + Guid.NewGuid().ToString("N")[..6];
        // With overwrite set to false, a name clash throws instead of replacing an older backup.
        File.Copy(file, backup, false);
        return backup;
    }

    static void Ordinary(string file)
    {
        var path = Path.GetFullPath(file);
        // Climbs through each ancestor until GetDirectoryName returns null at the root. Any
        // existing entry flagged as a reparse point is rejected; missing entries are skipped.
        while (path is not null)
        {
            if ((File.Exists(path) || Directory.Exists(path)) &&
                (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Settings links cannot follow symbolic links or junctions.");
            path = Path.GetDirectoryName(path);
        }
    }
}
