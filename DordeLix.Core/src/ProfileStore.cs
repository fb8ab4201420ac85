/*
 * Loads and saves the launcher's profiles as JSON. Load rejects a file outside fixed limits but
 * leaves it on disk. Save validates first, keeps one .bak copy of the previous file and then
 * replaces the file atomically.
 */
using System.Text.Json;

namespace DordeLix.Core;

public sealed class ProfileStore(LauncherPaths paths)
{
    public LauncherSettings Load()
    {
        // A missing file means fresh default settings, not an error.
        if (!File.Exists(paths.SettingsFile)) return new();
        try
        {
            var content = File.ReadAllBytes(paths.SettingsFile);
            var settings = JsonSerializer.Deserialize<LauncherSettings>(content, Json.Options) ?? throw new JsonException();
            // Only schema 1 is accepted, with at most 50 profiles and at most 100 pending update
            // paths, each fully qualified.
            if (settings.Schema != 1 || settings.Profiles.Count > 50)
                throw new JsonException();
            if (settings.PendingFreshInstallUpdates is null ||
                settings.PendingFreshInstallUpdates.Count > 100 ||
                settings.PendingFreshInstallUpdates.Any(x => string.IsNullOrWhiteSpace(x) || !Path.IsPathFullyQualified(x)))
                throw new JsonException();
            // An empty list gets one default profile, so the returned list is never empty.
            if (settings.Profiles.Count == 0) settings.Profiles.Add(new());
            foreach (var profile in settings.Profiles)
            {
                ProfileValidation.Validate(profile, allowEmptyUsername: true);
                // Both sets are rebuilt with a case-insensitive comparer, whatever comparer
                // deserialisation produced.
                profile.EnabledModules = new(profile.EnabledModules, StringComparer.OrdinalIgnoreCase);
                profile.EnabledTexturePacks = new(profile.EnabledTexturePacks, StringComparer.OrdinalIgnoreCase);
            }
            return settings;
        }
        catch (Exception error) when (error is JsonException or ArgumentException or InvalidDataException)
        {
            throw new InvalidDataException("Saved profiles need attention. Your profiles.json has been kept; open the data folder and restore a backup or rename that file.", error);
        }
    }

    public void Save(LauncherSettings settings)
    {
        // Validation runs before any file is touched, so an invalid profile leaves both
        // profiles.json and its backup unchanged.
        foreach (var profile in settings.Profiles) ProfileValidation.Validate(profile, allowEmptyUsername: true);
        // The previous file overwrites any older .bak before the new content replaces it.
        if (File.Exists(paths.SettingsFile)) File.Copy(paths.SettingsFile, paths.SettingsFile + ".bak", true);
        AtomicFile.Write(paths.SettingsFile, JsonSerializer.SerializeToUtf8Bytes(settings, Json.Options));
    }
}
