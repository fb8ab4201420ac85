/*
 * Runs the patch service end to end against a GameFeed: reading the latest signed release,
 * planning changes for a game folder, staging chunks or repair-archive content, selecting, and
 * applying. Further tests cover rollback of a failed apply, recovery from an interrupted one, the
 * quick version check, manifest and bundle rules, and the limits on Drive downloads. Each test
 * gets its own scratch folder, game folder and helper folder. The patcher checks signatures with
 * the feed's public key and sends every request through the feed's routes. The call order the
 * tests follow is Latest, Plan, Stage, Select, then Apply.
 */
using System.IO.Compression;
using System.Text.Json;
using DordeLix.Core;

namespace DordeLix.Tests;

public class GamePatchTests : IDisposable
{
    private readonly Scratch scratch = new();
    private readonly GameFeed feed = new();
    private readonly string game;
    private readonly LauncherPaths helper;
    private readonly GamePatchService patcher;

    public GamePatchTests()
    {
        game = Data.Game(scratch);
        // The launcher and the elevated helper share this folder, as they do under %TEMP%.
        helper = new LauncherPaths(scratch.Dir("DordeLix-PatchHelper"));
        // Requests go to feed.Routes and signatures are checked with feed.Signer's key, so a test
        // must Publish before calling Latest.
        patcher = new GamePatchService(helper, feed.Signer.PublicKey, new Uri(GameFeed.Feed), feed.Routes);
    }

    public void Dispose() { patcher.Dispose(); scratch.Dispose(); }

    private string InGame(string path) => Path.Combine(game, path);

    [Fact]
    public async Task UpdateBringsTheGameFolderToTheSignedRelease()
    {
        var main = GameFeed.Random(5000);
        var dat = GameFeed.Random(3000);
        // ROM/1.DAT is given bytes that differ from the release, to show that an update does not
        // touch a file it cannot deliver.
        File.WriteAllBytes(InGame("ROM/1.DAT"), [9, 9]);
        // FFXiMain.dll is split into loose chunks of 2048, 2048 and 904 bytes, and 0.DAT into
        // bundle pieces of 1024, 1024 and 952 bytes; ROM/1.DAT has no chunks.
        var hash = feed.Publish(7, "2026.12", [feed.Loose("FFXiMain.dll", main, 2048), feed.Bundled("ROM/0/0.DAT", dat, 1024), GameFeed.Original("ROM/1.DAT", [1])]);

        var release = await patcher.Latest();
        var plan = await patcher.Plan(release!, game, repair: false);
        // An update leaves the file it does not deliver alone; a missing file has no hash before.
        Assert.Equal(["FFXiMain.dll", "ROM/0/0.DAT"], plan.Changes.Select(c => c.File.Path));
        // FFXiMain.dll starts with the bytes 1, 2, 3 written by Data.Game, and that is the hash
        // the plan records.
        Assert.Equal(Data.Sha([1, 2, 3]), plan.Changes[0].BeforeHash);
        Assert.Equal("", plan.Changes[1].BeforeHash);
        await patcher.Stage(plan, null, null);
        await patcher.Apply(patcher.Select(plan), game, elevated: false);

        Assert.Equal(main, File.ReadAllBytes(InGame("FFXiMain.dll")));
        Assert.Equal(dat, File.ReadAllBytes(InGame("ROM/0/0.DAT")));
        // ROM/1.DAT still holds 9, 9 even though the release lists the single byte 1.
        Assert.Equal([9, 9], File.ReadAllBytes(InGame("ROM/1.DAT")));
        Assert.Equal(new GamePatchReceipt(7, "2026.12", hash), JsonSerializer.Deserialize<GamePatchReceipt>(File.ReadAllBytes(InGame(".dordelix-game-release.json")), Json.Options));
        // Only the receipt and FFXiMain.dll sit at the top of the game folder, so no staged or
        // backup files remain there.
        Assert.Equal([".dordelix-game-release.json", "FFXiMain.dll"], Directory.GetFiles(game).Select(Path.GetFileName).Order());
        // Planning again finds nothing, even though ROM/1.DAT still differs, because an update
        // skips what it cannot deliver.
        Assert.Empty((await patcher.Plan(release!, game, false)).Changes);
    }

    [Fact]
    public async Task RepairRestoresAChunklessFileFromTheOriginalArchive()
    {
        var original = GameFeed.Random(4000);
        // The game copy is fresh random bytes, so its hash differs from the release.
        File.WriteAllBytes(InGame("ROM/2.DAT"), GameFeed.Random(4000));
        feed.Publish(3, "2026.11", [GameFeed.Original("ROM/2.DAT", original)]);
        var archive = Path.Combine(scratch.Root, "client.zip");
        using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create))
        using (var entry = zip.CreateEntry("SquareEnix/FINAL FANTASY XI/ROM/2.DAT").Open()) entry.Write(original);
        // The package path carries the game folder prefix, while the manifest path is relative to
        // the game folder.
        var package = new ClientPackage(1, "1", "https://drive.google.com/a", "https://drive.google.com/b", new FileInfo(archive).Length, Data.Sha(File.ReadAllBytes(archive)),
            original.Length, [new("FINAL FANTASY XI/ROM/2.DAT", original.Length, Data.Sha(original))]);

        var plan = await patcher.Plan((await patcher.Latest())!, game, repair: true);
        // Because the file has no chunks it is listed as unavailable, and the plan cannot apply
        // until repair content is staged.
        Assert.Equal(["ROM/2.DAT"], plan.Unavailable);
        Assert.False(plan.CanApply);
        // The repair archive is disposed as soon as staging has copied what the plan needs.
        using (var repair = new GameRepairArchive(archive, package)) await patcher.Stage(plan, repair, null);
        var selection = patcher.Select(plan);
        // A repair selection only runs in the repair helper mode.
        await Assert.ThrowsAsync<InvalidDataException>(() => patcher.Apply(selection, game, elevated: false));
        await patcher.Apply(selection, game, elevated: true);

        Assert.Equal(original, File.ReadAllBytes(InGame("ROM/2.DAT")));
    }

    [Fact]
    public async Task ApplyUndoesAPartWayFailureAndRefusesWhatChangedSinceTheCheck()
    {
        var main = GameFeed.Random(3000);
        var dat = GameFeed.Random(100);
        var receipt = InGame(GamePatchService.ReceiptName);
        File.WriteAllBytes(receipt, Signer.Json(new GamePatchReceipt(1, "2026.9", new string('b', 64))));
        var before = File.ReadAllBytes(receipt);
        // Apply order is 0.DAT (one 100-byte chunk, new), then FFXiMain.dll (three 1000-byte
        // chunks), then ROM/1.DAT (one byte).
        feed.Publish(2, "2026.10", [feed.Loose("ROM/0/0.DAT", dat, 1000), feed.Loose("FFXiMain.dll", main, 1000), feed.Loose("ROM/1.DAT", [5], 1)]);
        var release = (await patcher.Latest())!;
        // A folder where a file must go is a conflict, and the plan cannot apply.
        Directory.CreateDirectory(InGame("ROM/1.DAT"));
        var conflicted = await patcher.Plan(release, game, false);
        Assert.Equal(["ROM/1.DAT"], conflicted.Conflicts);
        Assert.False(conflicted.CanApply);
        Directory.Delete(InGame("ROM/1.DAT"));
        var plan = await patcher.Plan(release, game, false);
        await patcher.Stage(plan, null, null);

        // The last file cannot be written beside its target after the first two were.
        Directory.CreateDirectory(InGame("ROM/1.DAT.dordelix-new"));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => patcher.Apply(patcher.Select(plan), game, false));
        // FFXiMain.dll is back to its old bytes, 0.DAT did not exist before so it was removed
        // again, and the receipt is byte-identical.
        Assert.Equal([1, 2, 3], File.ReadAllBytes(InGame("FFXiMain.dll")));
        Assert.False(File.Exists(InGame("ROM/0/0.DAT")));
        Assert.Equal(before, File.ReadAllBytes(receipt));
        Assert.Equal([GamePatchService.ReceiptName, "FFXiMain.dll"], Directory.GetFiles(game).Select(Path.GetFileName).Order());

        // A game file that changed after the check no longer matches the selection.
        Directory.Delete(InGame("ROM/1.DAT.dordelix-new"));
        // 0.DAT now holds exactly the release bytes, but the plan recorded it as absent, with an
        // empty before hash, so Apply refuses it.
        File.WriteAllBytes(InGame("ROM/0/0.DAT"), dat);
        await Assert.ThrowsAsync<InvalidDataException>(() => patcher.Apply(patcher.Select(plan), game, false));
        Assert.Equal([1, 2, 3], File.ReadAllBytes(InGame("FFXiMain.dll")));
    }

    [Fact]
    public async Task RecoverUndoesAnInterruptedApply()
    {
        var before = File.ReadAllBytes(InGame("FFXiMain.dll"));
        var main = feed.Loose("FFXiMain.dll", GameFeed.Random(10), 10);
        var added = GameFeed.Original("ROM/0/0.DAT", [4]);
        // The state an apply leaves when it stops after replacing one file and adding another.
        File.Copy(InGame("FFXiMain.dll"), InGame("FFXiMain.dll.dordelix-backup"));
        File.WriteAllBytes(InGame("FFXiMain.dll"), [7, 7]);
        Directory.CreateDirectory(InGame("ROM/0"));
        File.WriteAllBytes(InGame("ROM/0/0.DAT"), [4]);
        // The journal records FFXiMain.dll with the hash of its old content, and 0.DAT with an
        // empty hash, meaning it did not exist before.
        File.WriteAllBytes(InGame(GamePatchService.JournalName), Signer.Json(new GamePatchJournal(new(1, "v", new string('a', 64)), [new(main, Data.Sha(before)), new(added, "")])));
        var release = new GamePatchRelease(new GamePatchManifest(1, 1, "v", [main]), [], "");

        // Planning is refused while an unfinished journal sits in the game folder.
        await Assert.ThrowsAsync<InvalidOperationException>(() => patcher.Plan(release, game, false));
        await patcher.Recover(game);

        Assert.Equal(before, File.ReadAllBytes(InGame("FFXiMain.dll")));
        // A journal entry with an empty before hash is undone by deleting the file.
        Assert.False(File.Exists(InGame("ROM/0/0.DAT")));
        // The backup and the journal are both gone once recovery finishes.
        Assert.Equal(["FFXiMain.dll"], Directory.GetFiles(game).Select(Path.GetFileName));
        // With the journal cleared, the same plan call now succeeds.
        await patcher.Plan(release, game, false);
    }

    [Fact]
    public async Task QuickVersionCheckComparesTheFingerprintFiles()
    {
        var versions = GameFeed.Random(64);
        File.WriteAllBytes(InGame("FFXiVersions.dll"), versions);
        File.WriteAllBytes(InGame("VTABLE.DAT"), [1]);
        feed.Publish(4, "2026.9", [GameFeed.Original("FFXiVersions.dll", versions), GameFeed.Original("VTABLE.DAT", [1]), GameFeed.Original("ROM/9.DAT", [2])]);
        var release = (await patcher.Latest())!;

        var status = await GameVersionCheck.Check(release, game);
        // Two files are checked, FFXiVersions.dll and VTABLE.DAT; ROM/9.DAT is absent from the
        // folder yet is not counted.
        Assert.Equal((true, 2, "2026.9"), (status.Matches, status.FilesChecked, status.Version));
        File.WriteAllBytes(InGame("VTABLE.DAT"), [3]);
        Assert.False((await GameVersionCheck.Check(release, game)).Matches);
        // Without fingerprint files only a full verify can tell.
        await Assert.ThrowsAsync<InvalidDataException>(() => GameVersionCheck.Check(release with { Manifest = release.Manifest with { Files = [GameFeed.Original("ROM/9.DAT", [2])] } }, game));
    }

    [Fact]
    public void ManifestAndBundleRulesRefuseWhatCouldHarmTheGameFolder()
    {
        // 64 lowercase hex characters, the form a valid hash takes here; the uppercase copy below
        // is refused.
        var hash = new string('a', 64);
        GamePatchManifest Verify(params GamePatchFile[] files)
        {
            var data = Signer.Json(new GamePatchManifest(1, 1, "v", [.. files]));
            return GamePatchManifest.Verify(data, feed.Signer.Sign(data), feed.Signer.PublicKey);
        }
        // The chunk sizes 1 and 2 add up to the file size of 3, and a repeated chunk hash is
        // accepted.
        Assert.Single(Verify(new GamePatchFile("ROM/1.DAT", 3, hash, [new(hash, 1), new(hash, 2)])).Files);
        // Refused in turn: a parent path, a reserved device name, a path under USER, an uppercase
        // hash, and chunks totalling 2 bytes for a 3-byte file.
        foreach (var bad in new GamePatchFile[] { new("../FFXiMain.dll", 1, hash, []), new("ROM/CON.DAT", 1, hash, []), new("USER/1.DAT", 1, hash, []), new("ROM/1.DAT", 3, hash.ToUpperInvariant(), []), new("ROM/1.DAT", 3, hash, [new(hash, 2)]) })
            Assert.Throws<InvalidDataException>(() => Verify(bad));
        // Two paths that differ only in letter case count as duplicates.
        Assert.Throws<InvalidDataException>(() => Verify(new GamePatchFile("ROM/1.DAT", 1, hash, []), new GamePatchFile("rom/1.dat", 1, hash, [])));
        var signed = Signer.Json(new GamePatchManifest(1, 1, "v", [new("ROM/1.DAT", 1, hash, [])]));
        // A signature made with a different key does not verify against the feed's public key.
        Assert.Throws<InvalidDataException>(() => GamePatchManifest.Verify(signed, new Signer().Sign(signed), feed.Signer.PublicKey));

        // Each chunk comes from one bundle, whose chunks make up all of its bytes.
        var bundle = new DriveGameBundle("bundle-file-01", hash, 2, new() { [hash] = 2 });
        // Catalogue maps each chunk hash to the bundle holding it.
        Assert.Same(bundle, GamePatchBundles.Catalogue([bundle])[hash]);
        // The same chunk listed in two bundles is refused.
        Assert.Throws<InvalidDataException>(() => GamePatchBundles.Catalogue([bundle, bundle with { FileId = "bundle-file-02" }]));
        // A bundle whose chunk lengths add up to 2 while it declares 3 bytes is refused.
        Assert.Throws<InvalidDataException>(() => GamePatchBundles.Catalogue([bundle with { Bytes = 3 }]));
    }

    [Fact]
    public async Task DriveDownloadsStayOnDriveAndRefuseConfirmationPages()
    {
        var routes = new Routes()
            .On(GameDriveFeed.DownloadUri("redirected-01").ToString(), _ => new HttpResponseMessage(System.Net.HttpStatusCode.Found) { Headers = { Location = new Uri("https://files.elsewhere.example/x") } })
            .On(GameDriveFeed.DownloadUri("html-page-01").ToString(), "<html>confirm</html>", "text/html")
            .Drive("large-file-01", new byte[101]);
        using var http = new HttpClient(routes);

        // A redirect to a host outside Drive gives InvalidDataException, an HTML page gives
        // IOException, and 101 bytes against a limit of 100 gives InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => GameDriveFeed.ReadPublic(http, "redirected-01", 100));
        await Assert.ThrowsAsync<IOException>(() => GameDriveFeed.ReadPublic(http, "html-page-01", 100));
        await Assert.ThrowsAsync<InvalidDataException>(() => GameDriveFeed.ReadPublic(http, "large-file-01", 100));
    }
}
