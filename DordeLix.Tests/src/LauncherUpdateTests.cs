/*
 * Tests the launcher self-update path. Publish signs a release record and serves it with its
 * signature through the in-process Routes handler. Check reads the record back, and IsNewer
 * compares it with the running version. Download fetches the installer; the tests expect it to
 * follow a redirect to a separate download host and to refuse an old release, any other host,
 * wrong bytes or a wrong size.
 */
using System.Net;
using DordeLix.Core;

namespace DordeLix.Tests;

public class LauncherUpdateTests : IDisposable
{
    private const string Installer = "https://downloads.launcher-files.example/DordeLix-Setup.exe";
    private readonly Scratch scratch = new();
    private readonly Signer signer = new();
    private readonly Routes routes = new();
    private readonly LauncherUpdateService service;
    /// <summary>
    /// These are the installer bytes the published release describes, so Download must return a
    /// file holding exactly these bytes.
    /// </summary>
    private readonly byte[] setup = GameFeed.Random(4096);

    public LauncherUpdateTests() => service = new LauncherUpdateService(new LauncherPaths(scratch.Dir("data")), signer.PublicKey, new Uri(GameFeed.Feed), routes);
    public void Dispose() { service.Dispose(); scratch.Dispose(); }

    private LauncherRelease Publish(string version)
    {
        // The size and SHA-256 in the release come from setup, so any served body other than these
        // 4096 bytes should fail.
        var release = new LauncherRelease(1, version, Installer, setup.Length, Data.Sha(setup), "Fixes for " + version);
        var json = Signer.Json(release);
        routes.On(GameFeed.Feed + "launcher.json", json).On(GameFeed.Feed + "launcher.sig", signer.Sign(json));
        return release;
    }

    private static HttpResponseMessage Redirect(string to) => new(HttpStatusCode.Found) { Headers = { Location = new Uri(to) } };

    [Fact]
    public async Task ANewerReleaseIsCheckedAndItsInstallerDownloaded()
    {
        Publish("0.2.0");
        // The installer address answers 302 to a download host, which then serves the real bytes.
        routes.On(Installer, _ => Redirect("https://drive.usercontent.google.com/download?id=setup-file-01")).On("https://drive.usercontent.google.com/download?id=setup-file-01", setup);

        var release = await service.Check();
        Assert.Equal("0.2.0", release.Version);
        Assert.True(LauncherUpdateService.IsNewer(release, LauncherUpdateService.CurrentVersion));
        var file = await service.Download(release);
        Assert.Equal(setup, File.ReadAllBytes(file));
    }

    [Fact]
    public async Task InstallersThatAreOldOffHostOrAlteredAreRefused()
    {
        // The running version is 0.1.24, so the same release is not newer.
        var same = Publish("0.1.24");
        Assert.False(LauncherUpdateService.IsNewer(await service.Check(), LauncherUpdateService.CurrentVersion));
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.Download(same));

        var release = Publish("0.3.0");
        // On re-registers the same address, which replaces its earlier answer because Routes keys
        // its table by URI string.
        routes.On(Installer, _ => Redirect("https://files.elsewhere.example/setup.exe"));
        await Assert.ThrowsAsync<InvalidDataException>(() => service.Download(release));
        // This body has the same length but different bytes, so only the hash check can catch it.
        routes.On(Installer, GameFeed.Random(4096));
        await Assert.ThrowsAsync<InvalidDataException>(() => service.Download(release));
        // This body is 5000 bytes against the expected 4096, so the size check fails.
        routes.On(Installer, GameFeed.Random(5000));
        await Assert.ThrowsAsync<InvalidDataException>(() => service.Download(release));
        // None of the refused downloads may leave a file behind.
        Assert.Empty(Directory.GetFiles(Path.Combine(scratch.Root, "data", "downloads")));
    }
}
