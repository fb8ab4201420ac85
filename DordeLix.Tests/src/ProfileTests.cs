/*
 * Checks how profiles are stored and turned into launch files. ProfileStore saves profiles with a
 * backup of the previous file and rejects an invalid username or game option before writing.
 * GameService builds the script and boot text from the module catalog and a profile.
 * ModuleSettings lists and copies per-addon settings files, and FreshInstallUpdateGate keeps a new
 * game folder pending in the stored settings until a verification callback succeeds. Catalog is
 * shared with RuntimeTests, which publishes it as a release's module list.
 */
using DordeLix.Core;

namespace DordeLix.Tests;

/// <summary>Profiles, the launch files made from them, addon settings files and the fresh-install gate.</summary>
public class ProfileTests : IDisposable
{
    private readonly Scratch scratch = new();
    private readonly LauncherPaths paths;

    public ProfileTests() => paths = new LauncherPaths(scratch.Dir("data"));
    public void Dispose() => scratch.Dispose();

    /// <summary>
    /// There are four modules: one required plugin, two addons where legacyac depends on distance,
    /// and one polplugin. The script expectation below relies on this exact set and order.
    /// </summary>
    internal static List<ModuleInfo> Catalog() =>
    [
        new() { Id = "addons-runtime", Name = "Addons", Kind = "plugin", LoadName = "addons", Required = true },
        new() { Id = "distance", Name = "Distance", LoadName = "distance" },
        new() { Id = "legacyac", Name = "LegacyAC", LoadName = "LegacyAC", Dependencies = ["distance"] },
        new() { Id = "pivot", Name = "Pivot", Kind = "polplugin", LoadName = "pivot" },
    ];

    [Fact]
    public void ProfilesAreSavedWithABackupAndLoadedIgnoringCase()
    {
        var store = new ProfileStore(paths);
        var settings = store.Load();
        settings.Profiles.Add(new PlayerProfile { Username = "Wanderer" });
        settings.Profiles[0].EnabledModules.Add("distance");
        settings.Profiles[0].EnabledTexturePacks.Add("xiview");
        store.Save(settings);
        // This is captured after the first save, so the second save's .bak file can be compared
        // with it.
        var previous = File.ReadAllBytes(paths.SettingsFile);
        settings.Profiles[0].Username = "Adventurer";
        store.Save(settings);

        var loaded = store.Load().Profiles.Single();
        Assert.Equal("Adventurer", loaded.Username);
        // The values were stored in lower case but are looked up in other casing, so the loaded
        // sets must compare without regard to case.
        Assert.Contains("DISTANCE", loaded.EnabledModules);
        Assert.Contains("XiView", loaded.EnabledTexturePacks);
        Assert.Equal(previous, File.ReadAllBytes(paths.SettingsFile + ".bak"));

        // A damaged file is refused and kept as it is; a bad profile is never written.
        File.WriteAllText(paths.SettingsFile, "{\"schema\":1,\"profiles\":[{\"id\":\"x\"}]}");
        // The stored profile lacks its other fields, so Load throws instead of filling in
        // defaults.
        Assert.Throws<InvalidDataException>(store.Load);
        settings.Profiles[0].Username = "no spaces allowed";
        // The username holds spaces, so Save throws before writing; the last assertion proves this
        // by finding the damaged text unchanged.
        Assert.Throws<ArgumentException>(() => store.Save(settings));
        settings.Profiles[0].Username = "Adventurer";
        // The username is valid again, so this option value alone must cause the second refusal.
        settings.Profiles[0].GameOptions["0017"] = 2;
        Assert.Throws<ArgumentException>(() => store.Save(settings));
        Assert.Equal("{\"schema\":1,\"profiles\":[{\"id\":\"x\"}]}", File.ReadAllText(paths.SettingsFile));
    }

    [Fact]
    public void LaunchFilesCarryTheProfileModulesOptionsPathsAndPivot()
    {
        var profile = new PlayerProfile { Username = "Adventurer", Width = 2560, Height = 1440, Borderless = false, GameOptions = { ["0017"] = 1 } };
        // Selecting only legacyac pulls in distance, which it depends on, and the required addons
        // plugin. They appear in catalog order, and the unselected pivot is absent.
        var script = GameService.BuildScript(Catalog(), ["legacyac"]);
        // The final empty element shows that the script ends with a newline.
        Assert.Equal(["# Managed by DordeLix Launcher. Optional modules are off until selected.", "/load addons", "/wait 2", "/addon load distance", "/addon load LegacyAC", "/bind insert /ashita", "/alias /ac /la", ""],
            script.Split(Environment.NewLine));

        var selected = ModuleSelection.Resolve(Catalog(), ["pivot"]);
        // This config name is tied to the profile id and must reach the polplugin args section of
        // the boot text.
        var pivot = "cxi-" + profile.Id;
        var boot = GameService.BuildBoot(profile, "cxi-" + new string('a', 32) + ".txt", selected, "my \"pass\"", "123456",
            new GameDirectories("/games/SquareEnix/FINAL FANTASY XI", "/games/SquareEnix/PlayOnlineViewer", "/games/Common"), pivot);
        // Quotes inside the password are escaped with backslashes, and each value is wrapped in
        // quotes.
        Assert.Contains("command = --server dordelix.com --user \"Adventurer\" --pass \"my \\\"pass\\\"\" --otp \"123456\"\r\n", boot);
        Assert.Contains("script = cxi-" + new string('a', 32) + ".txt\r\n", boot);
        Assert.Contains("sandbox = 1\r\npivot = 1\r\n", boot);
        // Some sections of the boot text end lines with \r\n and others with \n, and each
        // assertion matches its section's ending exactly.
        Assert.Contains("0011 = -1\n0017 = 1\n0018 = -1", boot);
        Assert.Contains("0001 = 2560\r\n0002 = 1440\r\n", boot);
        Assert.Contains("0034 = 1\r\n", boot);
        Assert.Contains("ffxi = /games/SquareEnix/FINAL FANTASY XI\ntetra = /games/SquareEnix/TetraMaster\n", boot);
        Assert.Contains("[ashita.polplugins.args]\npivot = " + pivot + "\n", boot);

        // A Pivot config needs Pivot loaded; a code must be six digits.
        Assert.Throws<ArgumentException>(() => GameService.BuildBoot(profile, "cxi-" + new string('a', 32) + ".txt", ModuleSelection.Resolve(Catalog(), []), "pass", "", null, pivot));
        // The code has five digits, so it is refused.
        Assert.Throws<ArgumentException>(() => GameService.BuildBoot(profile, "cxi-" + new string('a', 32) + ".txt", selected, "pass", "12345"));
    }

    [Fact]
    public void AddonSettingsFilesAreListedAndBackedUp()
    {
        var runtime = scratch.Dir("runtime");
        var settings = scratch.Write("runtime/config/addons/distance/Adventurer/settings.lua", "return {}"u8.ToArray());
        var resource = scratch.Write("runtime/config/addons/distance/resources/font.lua", [1]);
        scratch.Write("runtime/config/addons/distance/notes.txt", [1]);

        // Only the file under the per-name folder counts; the resources file and the top-level
        // notes are left out.
        Assert.Equal([settings], ModuleSettings.Files(runtime, "distance"));
        Assert.Empty(ModuleSettings.Files(runtime, "unknown"));
        var backup = ModuleSettings.Backup(runtime, "distance", settings);
        // A backup name adds a numeric date-time stamp and six hex characters after the original
        // file name.
        Assert.Matches(@"settings\.lua\.launcher-backup-\d{8}-\d{6}-[a-f0-9]{6}$", backup);
        Assert.Equal("return {}", File.ReadAllText(backup));
        // A file under resources is not a settings file, so backing it up is refused.
        Assert.Throws<ArgumentException>(() => ModuleSettings.Backup(runtime, "distance", resource));
    }

    [Fact]
    public async Task FreshInstallWaitsUntilItsUpdatesAreVerified()
    {
        var store = new ProfileStore(paths);
        var settings = store.Load();
        var gate = new FreshInstallUpdateGate(store, settings);
        var game = Data.Game(scratch);
        gate.Begin(game);
        // Begin saves the pending entry at once, so a fresh Load already sees it.
        Assert.Single(store.Load().PendingFreshInstallUpdates);
        // The same folder with a trailing slash is still matched, and the message is the gate's
        // fixed RetryMessage.
        Assert.Equal(FreshInstallUpdateGate.RetryMessage, Assert.Throws<InvalidOperationException>(() => gate.RequireReady(game + "/")).Message);

        // A failed check keeps the install waiting.
        await Assert.ThrowsAsync<InvalidDataException>(() => gate.Verify(game, () => throw new InvalidDataException("files differ")));
        // The exception from the check reaches the caller, and the folder stays pending.
        Assert.True(gate.IsPending(game));
        await gate.Verify(game, () => Task.CompletedTask);
        gate.RequireReady(game);
        // Success removes the entry from the stored settings, not only from memory.
        Assert.Empty(store.Load().PendingFreshInstallUpdates);
    }
}
