/*
 * Covers TexturePackService importing a local folder or downloading a pack. Each install is
 * recorded with per-file paths and hashes, and a per-profile config is written under the runtime's
 * pivot folder. Pack builds a folder of DAT files whose contents come from Data.Filled, so the
 * tests can recompute the expected hashes. A failed import must leave the earlier install and its
 * folder untouched, and a successful one must replace both.
 */
using System.IO.Compression;
using System.Net;
using DordeLix.Core;

namespace DordeLix.Tests;

public class TexturePackTests : IDisposable
{
    private readonly Scratch scratch = new();
    private readonly LauncherPaths paths;

    public TexturePackTests() => paths = new LauncherPaths(scratch.Dir("data"));
    public void Dispose() => scratch.Dispose();

    private string Pack(string name, params int[] sizes)
    {
        // File i is filled with seed i, so for sizes 100 and 200, ROM/1/1.DAT holds Filled(200,
        // 1).
        for (var i = 0; i < sizes.Length; i++) scratch.Write(Path.Combine(name, "ROM", "1", i + ".DAT"), Data.Filled(sizes[i], i));
        return Path.Combine(scratch.Root, name);
    }

    [Fact]
    public async Task ImportedFolderIsInstalledAndUsedByTheProfile()
    {
        using var packs = new TexturePackService(paths);
        var install = await packs.Import("xiview", Pack("mod", 100, 200));

        Assert.Equal(install.Directory, packs.Installed("xiview", true)!.Directory);
        Assert.Equal(["ROM/1/0.DAT", "ROM/1/1.DAT"], install.Files.Select(f => f.Path).Order());
        Assert.Equal(Data.Sha(Data.Filled(200, 1)), install.Files.Single(f => f.Path == "ROM/1/1.DAT").Sha256);
        var profile = new PlayerProfile { EnabledTexturePacks = { "xiview" } };
        var runtime = scratch.Dir("runtime");
        // PrepareProfile returns a config name, and the ini file with that name is written under
        // config/pivot in the runtime folder.
        var config = packs.PrepareProfile(profile, runtime);
        var ini = File.ReadAllText(Path.Combine(runtime, "config", "pivot", config + ".ini"));
        // The install folder's name is listed as entry 0, and the pack root is given as root_path.
        Assert.Contains("0=" + Path.GetFileName(install.Directory) + "\n", ini);
        Assert.Contains("root_path=" + packs.PackRoot + "\n", ini);

        // A new import replaces the install and its folder, even past a damaged old receipt.
        var second = await packs.Import("xiview", Pack("mod", 100, 200));
        // Only the new folder remains under PackRoot.
        Assert.Equal([second.Directory], Directory.GetDirectories(packs.PackRoot));
        Assert.Equal(second.Directory, packs.Installed("xiview", true)!.Directory);
        // A receipt that names no directory must not block the next import.
        File.WriteAllText(Path.Combine(paths.Textures, "xiview.json"), "{\"directory\":null}");
        var third = await packs.Import("xiview", Pack("mod", 100, 200));
        Assert.Equal(third.Directory, packs.Installed("xiview", true)!.Directory);
    }

    [Fact]
    public async Task FailedImportKeepsThePreviousInstall()
    {
        using var packs = new TexturePackService(paths);
        var first = await packs.Import("xiview", Pack("old", 100, 100));
        var changing = Pack("new", 50, 50);
        // A file that grows after the scan fails its size while it is copied.
        var grown = false;
        var watch = new Watch(p =>
        {
            if (grown || !p.Message.StartsWith("Installing")) return;
            grown = true;
            // The appended bytes make each file larger than the size recorded in the scan.
            foreach (var file in Directory.GetFiles(changing, "*.DAT", SearchOption.AllDirectories)) File.AppendAllText(file, "more");
        });

        await Assert.ThrowsAsync<InvalidDataException>(() => packs.Import("xiview", changing, watch));
        // A zero-length file makes the pack invalid.
        await Assert.ThrowsAsync<InvalidDataException>(() => packs.Import("xiview", Pack("empty", 10, 0)));
        Assert.Equal(first.Directory, packs.Installed("xiview", true)!.Directory);
        Assert.Equal([first.Directory], Directory.GetDirectories(packs.PackRoot));
    }

    [Fact]
    public async Task PackIsDownloadedByRangeFromItsIndex()
    {
        // XIView's approved layout: ten files, 16,527,312 bytes.
        var sizes = Enumerable.Repeat(1652731, 9).Append(1652733).ToArray();
        using var bundle = new MemoryStream();
        var files = new List<TextureRangeFile>();
        for (var i = 0; i < sizes.Length; i++)
        {
            var content = Data.Filled(sizes[i], i);
            // Each file is deflated on its own into one shared stream, so its offset and
            // compressed length are the stream lengths before and after it.
            var offset = bundle.Length;
            // leaveOpen keeps the bundle usable, and disposing the DeflateStream flushes its bytes
            // before the length is read.
            using (var deflate = new DeflateStream(bundle, CompressionLevel.Fastest, leaveOpen: true)) deflate.Write(content);
            files.Add(new($"ROM/2/{i}.DAT", offset, (int)(bundle.Length - offset), content.Length, Data.Sha(content)));
        }
        var bytes = bundle.ToArray();
        var author = new TextureBundle("https://drive.usercontent.google.com/download?id=pack-bundle-01", bytes.Length, Data.Sha(bytes));
        // For xiview, the index holds one range covering the whole bundle, with each file's slice
        // inside it.
        var index = new TextureRangeIndex(1, author.Sha256, new() { ["xiview"] = [new(0, bytes.Length, Data.Sha(bytes), files)] });
        var routes = new Routes().On(author.Url, request =>
        {
            // The route serves only the one requested range, and because To is inclusive the slice
            // end adds 1.
            var range = request.Headers.Range!.Ranges.Single();
            var response = Routes.Bytes(bytes[(int)range.From!.Value..((int)range.To!.Value + 1)]);
            response.StatusCode = HttpStatusCode.PartialContent;
            // Content-Range gives the slice and the total length, as a 206 reply requires.
            response.Content.Headers.ContentRange = new(range.From.Value, range.To.Value, bytes.Length);
            return response;
        });
        using var packs = new TexturePackService(paths, routes, author, rangeIndex: index);

        var install = await packs.Download("xiview");
        Assert.Equal(10, packs.Installed("xiview", true)!.Files.Count);
        // File 3 must come out as Filled(sizes[3], 3), compared through its stored hash.
        Assert.Equal(Data.Sha(Data.Filled(sizes[3], 3)), install.Files.Single(f => f.Path == "ROM/2/3.DAT").Sha256);
        // The prepared archive and the cached ranges go once the pack is in place.
        Assert.Empty(Directory.GetFiles(paths.Downloads));
    }
}
