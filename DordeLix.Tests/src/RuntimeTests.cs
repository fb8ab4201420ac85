/*
 * Exercises the runtime release channel. Package builds a zip whose bytes repeat each time, and
 * Publish signs a manifest naming it, then serves the manifest, signature and zip through Routes.
 * UpdateService installs a release into a revision-named folder and records which one is active.
 * It refuses older, wrongly signed or game-running updates and can install from the bundles folder
 * when the feed answers nothing. XiloaderUpdateService then picks the loader for a server's
 * protocol from the installed manifest and checks its hash again each time the executable is
 * requested.
 */
using System.IO.Compression;
using System.Text;
using DordeLix.Core;

namespace DordeLix.Tests;

/// <summary>The Ashita runtime from the signed release channel, and the xiloader it runs.</summary>
public class RuntimeTests : IDisposable
{
    private readonly Scratch scratch = new();
    private readonly Signer signer = new();
    private readonly Routes routes = new();
    private readonly LauncherPaths paths;
    /// <summary>
    /// This folder is where the offline install finds channel.json, channel.sig and ashita.zip.
    /// </summary>
    private readonly string bundles;
    private readonly UpdateService updates;
    /// <summary>
    /// Every manifest carries the hash of these loader bytes, so changing the extracted file must
    /// fail verification.
    /// </summary>
    private readonly byte[] loader = Encoding.ASCII.GetBytes("MZ approved loader");

    public RuntimeTests()
    {
        paths = new LauncherPaths(scratch.Dir("data"));
        bundles = scratch.Dir("Bundles");
        updates = new UpdateService(paths, bundles, signer.PublicKey, new Uri(GameFeed.Feed), routes);
    }

    public void Dispose() { updates.Dispose(); scratch.Dispose(); }

    private byte[] Package(long revision)
    {
        using var output = new MemoryStream();
        using (var zip = new ZipArchive(output, ZipArchiveMode.Create))
            foreach (var (name, content) in new[] { ("Ashita-cli.exe", Encoding.ASCII.GetBytes("r" + revision)), ("Ashita.dll", [1]), ("plugins/addons.dll", [2]), ("bootloader/xiloader.exe", loader) })
            {
                // A fixed time keeps the archive, and so its hash, the same each time it is made.
                var entry = zip.CreateEntry("Ashita-4/" + name);
                entry.LastWriteTime = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
                using var stream = entry.Open();
                stream.Write(content);
            }
        // The bytes are read only after the archive is disposed, because ZipArchive writes its
        // central directory on dispose.
        return output.ToArray();
    }

    /// <summary>Publishes a release on the channel, signed by the release key unless another is given.</summary>
    private (byte[] Json, string Signature) Publish(long revision, Signer? by = null)
    {
        // The manifest carries this package's hash and size, so the served zip must be exactly
        // this build.
        var package = Package(revision);
        var release = Signer.Json(new ReleaseManifest
        {
            Revision = revision, Version = "4.1." + revision, XiloaderVersion = "1.2.3", XiloaderProtocol = "1.2.x", XiloaderSha256 = Data.Sha(loader),
            Packages = [new() { Id = "ashita", Url = $"https://cdn.example/ashita-{revision}.zip", Sha256 = Data.Sha(package), Bytes = package.Length, StripPrefix = "Ashita-4/" }],
            Modules = ProfileTests.Catalog(),
        });
        // Signing with a different Signer gives a signature the service's public key cannot
        // verify.
        var signature = (by ?? signer).Sign(release);
        // Publishing again replaces both channel routes, so the feed offers the release from the
        // latest call.
        routes.On(GameFeed.Feed + "channel.json", release).On(GameFeed.Feed + "channel.sig", signature).On($"https://cdn.example/ashita-{revision}.zip", package);
        return (release, signature);
    }

    [Fact]
    public async Task InstallsOfflineFromTheBundleThenSwitchesToTheNewerRelease()
    {
        // The bundled channel and its package install with the feed unreachable.
        var (json, signature) = Publish(1);
        File.WriteAllBytes(Path.Combine(bundles, "channel.json"), json);
        File.WriteAllText(Path.Combine(bundles, "channel.sig"), signature);
        File.WriteAllBytes(Path.Combine(bundles, "ashita.zip"), Package(1));
        // An empty Routes answers 404 to every request, so only the bundle can supply the release.
        using (var offline = new UpdateService(paths, bundles, signer.PublicKey, new Uri(GameFeed.Feed), new Routes()))
        {
            Assert.Equal(1, (await offline.EnsureInstalled(false)).Revision);
            // The release came from the bundle, so LastCheckVerified stays false; the online
            // install below sets it to true.
            Assert.False(offline.LastCheckVerified);
        }
        // The other service reads the same paths, so the install is shared through the data
        // folder.
        var first = updates.Active()!;
        Assert.Matches(@"r1-[a-f0-9]{8}$", first.Directory);
        // A user file placed in the first install must be carried into the next one.
        scratch.Write(Path.Combine(first.Directory, "config/addons/distance/settings.lua"), [7]);

        Publish(2);
        Assert.Equal(2, (await updates.EnsureInstalled(false)).Revision);
        Assert.True(updates.LastCheckVerified);
        var second = updates.Active()!;
        Assert.Matches(@"r2-[a-f0-9]{8}$", second.Directory);
        Assert.Equal("r2", File.ReadAllText(Path.Combine(second.Directory, "Ashita-cli.exe")));
        Assert.Equal([7], File.ReadAllBytes(Path.Combine(second.Directory, "config/addons/distance/settings.lua")));
        Assert.Equal(2, updates.InstalledManifest()!.Revision);
        // The record of the previously active install is kept beside ActiveFile and still names
        // the first folder.
        Assert.Contains(first.Directory, File.ReadAllText(paths.ActiveFile + ".previous"));

        // An install that lost Ashita-cli.exe is repaired by Check for updates, even offline.
        File.Delete(Path.Combine(second.Directory, "Ashita-cli.exe"));
        // Active checks the folder's files and throws rather than return the broken install.
        Assert.Throws<InvalidDataException>(() => updates.Active());
        using (var offline = new UpdateService(paths, bundles, signer.PublicKey, new Uri(GameFeed.Feed), new Routes()))
            Assert.Equal(2, (await offline.EnsureInstalled(false)).Revision);
        var repaired = updates.Active()!;
        // Repair installs into a new folder instead of patching the damaged one, and it still
        // copies the user file.
        Assert.NotEqual(second.Directory, repaired.Directory);
        Assert.Equal([7], File.ReadAllBytes(Path.Combine(repaired.Directory, "config/addons/distance/settings.lua")));
    }

    [Fact]
    public async Task RefusesAnOlderUnsignedOrUnsafeReleaseAndKeepsTheInstall()
    {
        Publish(2);
        await updates.EnsureInstalled(false);
        var active = updates.Active();

        Publish(1);
        // Revision 1 is below the installed revision 2, so it is refused as a rollback.
        Assert.StartsWith("An older update was rejected.", (await Assert.ThrowsAsync<InvalidDataException>(() => updates.EnsureInstalled(false))).Message);
        Publish(3, new Signer());
        Assert.StartsWith("The update signature could not be verified.", (await Assert.ThrowsAsync<InvalidDataException>(() => updates.EnsureInstalled(false))).Message);
        Publish(3);
        // A valid newer release is refused while the game runs, and after all three refusals the
        // active install is unchanged.
        await Assert.ThrowsAsync<InvalidOperationException>(() => updates.EnsureInstalled(gameRunning: true));
        Assert.Equal(active, updates.Active());
    }

    [Fact]
    public void ServerLoaderRequirementIsParsed()
    {
        // Quoted and bare versions both parse, and a leading zero is dropped, so 02.10.x becomes
        // 2.10.x.
        Assert.Equal("1.2.x", XiloaderUpdateService.ParseRequirement("{\"error_message\":\"This server requires version '1.2.x'.\"}"u8));
        Assert.Equal("2.10.x", XiloaderUpdateService.ParseRequirement("{\"error_message\":\"Please update to version 02.10.x.\"}"u8));
        // The parser refuses 0.9.x, and it refuses a body with no error_message.
        Assert.Throws<InvalidDataException>(() => XiloaderUpdateService.ParseRequirement("{\"error_message\":\"This server requires version '0.9.x'.\"}"u8));
        Assert.Throws<InvalidDataException>(() => XiloaderUpdateService.ParseRequirement("{\"message\":\"hello\"}"u8));
    }

    [Fact]
    public async Task TheBundledLoaderServesAServerOfItsProtocol()
    {
        Publish(1);
        await updates.EnsureInstalled(false);
        var active = updates.Active()!;
        // This callback supplies the server's required protocol, here 1.2.x, which matches the
        // manifest's XiloaderProtocol.
        using var loaders = new XiloaderUpdateService(paths, routes, _ => Task.FromResult("1.2.x"));

        var selection = await loaders.EnsureCompatible(active, updates.InstalledManifest()!, false);
        // FromAuthor is false because the bundled loader already serves 1.2.x.
        Assert.False(selection.FromAuthor);
        Assert.Equal(("1.2.3", "1.2.x"), (selection.Version, selection.Protocol));
        Assert.Equal(Path.Combine(active.Directory, "bootloader/xiloader.exe"), selection.VerifiedExecutable());
        // The loader is checked again at launch, and another protocol needs the game closed first.
        File.AppendAllText(selection.VerifiedExecutable(), "changed");
        Assert.Throws<InvalidDataException>(selection.VerifiedExecutable);
        using var newer = new XiloaderUpdateService(paths, routes, _ => Task.FromResult("1.3.x"));
        // A server needing 1.3.x calls for a different loader, which is refused while the game
        // runs.
        await Assert.ThrowsAsync<InvalidOperationException>(() => newer.EnsureCompatible(active, updates.InstalledManifest()!, gameRunning: true));
    }
}
