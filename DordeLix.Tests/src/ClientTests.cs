// RegistrationReplacement and RegistrationValue are marked for Windows; here they only work on a test store.
#pragma warning disable CA1416
using System.IO.Compression;
using System.Text;
using DordeLix.Core;
using Microsoft.Win32;

namespace DordeLix.Tests;

/// <summary>The game client's install from its signed package, and its Windows registration.</summary>
public class ClientTests : IDisposable
{
    private readonly Scratch scratch = new();
    private readonly Signer signer = new();
    /// <summary>
    /// Six entries: four under the game folder and two under the viewer's com folder. Each file's
    /// bytes are the UTF-8 text "content of " followed by its own path, so no two files share
    /// content or a hash.
    /// </summary>
    private readonly Dictionary<string, byte[]> files = new[]
    {
        "FINAL FANTASY XI/FFXi.dll", "FINAL FANTASY XI/FFXiMain.dll", "FINAL FANTASY XI/FFXiVersions.dll", "FINAL FANTASY XI/ROM/0/0.DAT",
        "PlayOnlineViewer/viewer/com/polcore.dll", "PlayOnlineViewer/viewer/com/app.dll",
    }.ToDictionary(path => path, path => Encoding.UTF8.GetBytes("content of " + path));

    public void Dispose() => scratch.Dispose();

    /// <summary>
    /// Every entry is written under a SquareEnix/ prefix, which the package paths leave out. Each
    /// entry stream is closed by its own using before the next CreateEntry, because an archive in
    /// create mode allows only one open entry at a time.
    /// </summary>
    private string Zip(string name, Dictionary<string, byte[]> content)
    {
        var file = Path.Combine(scratch.Root, name);
        using var zip = ZipFile.Open(file, ZipArchiveMode.Create);
        foreach (var (path, bytes) in content)
            using (var entry = zip.CreateEntry("SquareEnix/" + path).Open()) entry.Write(bytes);
        return file;
    }

    /// <summary>
    /// Approves exactly this archive: its length and the hash of the whole file, the total of the
    /// uncompressed sizes, and a size and hash for each file in files, with paths lacking the
    /// SquareEnix/ prefix.
    /// </summary>
    private ClientPackage Package(string archive) => new(1, "2026.1", "https://drive.usercontent.google.com/download?id=client-archive-01", "https://drive.google.com/file/d/client/view",
        new FileInfo(archive).Length, Data.Sha(File.ReadAllBytes(archive)), files.Values.Sum(f => (long)f.Length), files.Select(f => new ClientFile(f.Key, f.Value.Length, Data.Sha(f.Value))).ToList());

    /// <summary>Signs the package into a Bundles folder as the release does.</summary>
    private string Sign(ClientPackage package)
    {
        using var packed = new MemoryStream();
        // The gzip stream is disposed in its own using before packed.ToArray() runs, because
        // GZipStream writes its final block only on dispose.
        using (var gzip = new GZipStream(packed, CompressionLevel.Optimal)) gzip.Write(Signer.Json(package));
        var bundles = scratch.Dir("Bundles");
        scratch.Write("Bundles/client/client.json.gz", packed.ToArray());
        // The signature covers the gzip bytes exactly as they were written to client.json.gz.
        File.WriteAllText(Path.Combine(bundles, "client", "client.json.sig"), signer.Sign(packed.ToArray()));
        // Load is given only this folder, which holds the key, the signature and the package.
        File.WriteAllText(Path.Combine(bundles, "release-public.pem"), signer.PublicKey);
        return bundles;
    }

    [Fact]
    public async Task ClientInstallsFromTheArchiveItsSignedPackageApproves()
    {
        var archive = Zip("client.zip", files);
        var package = ClientPackage.Load(Sign(Package(archive)));
        using var client = new GameClientService(new LauncherPaths(scratch.Dir("data")), package);
        var destination = Path.Combine(scratch.Root, "Games", "SquareEnix");

        var install = await client.Install(destination, archive, null, default, () => false);
        // The install record carries the package version, the approved archive hash and the
        // destination folder.
        Assert.Equal(new ClientInstall("2026.1", package.ArchiveSha256, destination), install);
        Assert.Equal(files["FINAL FANTASY XI/ROM/0/0.DAT"], File.ReadAllBytes(Path.Combine(destination, "FINAL FANTASY XI", "ROM", "0", "0.DAT")));
        // The game folder sits directly under the destination, so the SquareEnix/ entry prefix was
        // stripped on extraction rather than nested again.
        Assert.Equal(Path.Combine(destination, "FINAL FANTASY XI"), GameService.ValidateInstallDirectory(destination).Ffxi);
        // The source archive is left in place after the install.
        Assert.True(File.Exists(archive));
        // A tampered package is refused before anything is read from it.
        File.WriteAllText(Path.Combine(scratch.Root, "Bundles", "client", "client.json.sig"), new Signer().Sign([1]));
        // A signature made with a fresh key pair fails against the public key still stored beside
        // the bundle.
        Assert.Throws<InvalidDataException>(() => ClientPackage.Load(Path.Combine(scratch.Root, "Bundles")));
    }

    [Fact]
    public async Task AnArchiveBeyondThePackageIsRefusedAndLeavesNothing()
    {
        // This package approves the unaltered archive; each pass of the loop below swaps in the
        // size and hash of the archive under test.
        var package = Package(Zip("client.zip", files));
        var parent = scratch.Dir("Games");
        // One entry is added that no package file names.
        var extra = Zip("extra.zip", new(files) { ["FINAL FANTASY XI/extra.dll"] = [1] });
        // Reversing the bytes keeps the length, so only the per-file hash can catch the change.
        var altered = Zip("altered.zip", new(files) { ["FINAL FANTASY XI/FFXi.dll"] = Enumerable.Reverse(files["FINAL FANTASY XI/FFXi.dll"]).ToArray() });

        foreach (var (archive, message) in new[] { (extra, "The client ZIP contains unexpected or duplicate files."), (altered, "An extracted game file failed verification.") })
        {
            // Each archive matches its own approved size and hash, so only its contents differ.
            using var client = new GameClientService(new LauncherPaths(scratch.Dir("data")), package with { ArchiveBytes = new FileInfo(archive).Length, ArchiveSha256 = Data.Sha(File.ReadAllBytes(archive)) });
            // The message is compared exactly, which tells the entry-set check apart from the
            // extracted-file hash check.
            Assert.Equal(message, (await Assert.ThrowsAsync<InvalidDataException>(() => client.Install(Path.Combine(parent, "SquareEnix"), archive, null, default, () => false))).Message);
            // The Games folder has to be empty afterwards, so even the partly written SquareEnix
            // folder is removed.
            Assert.Empty(Directory.GetFileSystemEntries(parent));
        }
    }

    /// <summary>
    /// Records each call, in order, as a short string. Component throws IOException only when
    /// registering the file named by failing, and unregister calls never throw.
    /// ComponentAlreadyRegistered is true only for the file named by registered.
    /// </summary>
    private sealed class Target(string? failing = null, string? registered = null) : IClientRegistrationTarget
    {
        public List<string> Calls { get; } = [];
        public void CheckConflicts(GameDirectories selected) => Calls.Add("check");
        public void WritePaths(GameDirectories selected) => Calls.Add("paths " + Path.GetFileName(selected.PlayOnline));
        public void RestorePaths() => Calls.Add("restore");
        public Task Component(string path, bool unregister)
        {
            Calls.Add((unregister ? "unregister " : "register ") + Path.GetFileName(path));
            return !unregister && Path.GetFileName(path) == failing ? throw new IOException("Windows could not register " + failing) : Task.CompletedTask;
        }
        public bool ComponentAlreadyRegistered(string path) => Path.GetFileName(path) == registered;
        public void InitializeDefaults(GameDirectories selected) => Calls.Add("defaults");
        public void VerifyResult(GameDirectories selected) => Calls.Add("verify");
    }

    /// <summary>
    /// Writes the six files loosely under SquareEnix in scratch, as an extracted install would
    /// leave them, and returns that folder.
    /// </summary>
    private string Installed()
    {
        foreach (var (path, bytes) in files) scratch.Write(Path.Combine("SquareEnix", path), bytes);
        return Path.Combine(scratch.Root, "SquareEnix");
    }

    [Fact]
    public void ALocatedGameIsUsedWithItsPlayOnlineFolder()
    {
        var root = Installed();
        var settings = new LauncherSettings { GameDirectory = Path.Combine(root, "FINAL FANTASY XI") };
        // Given the game folder, the search returns the sibling PlayOnlineViewer folder under the
        // same root.
        settings.PlayOnlineDirectory = GameService.FindPlayOnlineDirectory(settings.GameDirectory)!;
        Assert.Equal(Path.Combine(root, "PlayOnlineViewer"), settings.PlayOnlineDirectory);

        // The second argument names a folder that does not exist, and the selection comes back as
        // custom paths built from the settings.
        var selection = GameService.ResolveGameSelection(settings, Path.Combine(scratch.Root, "missing"));
        Assert.Equal(new GameDirectories(settings.GameDirectory, settings.PlayOnlineDirectory, Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86)), selection.CustomPaths);
        Assert.False(selection.IsDefault);
        // Passing the game folder for both paths is refused.
        Assert.Throws<ArgumentException>(() => GameService.ValidateGameDirectories(settings.GameDirectory, settings.GameDirectory));
        // Registry fix finds the same client from the settings.
        Assert.Equal(root, ClientRegistration.FindRepairDirectory(settings, Path.Combine(scratch.Root, "missing"), Path.Combine(scratch.Root, "missing")));
    }

    [Fact]
    public async Task RegistrationRunsEveryStepAndRollsBackWhatItStarted()
    {
        var root = Installed();
        var package = Package(Zip("client.zip", files));
        var target = new Target();
        await ClientRegistration.Execute(root, package, target, () => false);
        // Only the five .dll files are registered, the viewer's two first and then the game's
        // three; 0.DAT never appears, and the defaults and verify steps come last.
        Assert.Equal(["check", "paths PlayOnlineViewer", "register polcore.dll", "register app.dll", "register FFXi.dll", "register FFXiMain.dll", "register FFXiVersions.dll", "defaults", "verify"], target.Calls);

        // app.dll was registered before, so the rollback leaves it registered.
        var failing = new Target("FFXi.dll", "app.dll");
        await Assert.ThrowsAsync<IOException>(() => ClientRegistration.Execute(root, package, failing, () => false));
        // Rollback goes in reverse order: FFXi.dll, whose register call threw, comes first, then
        // polcore.dll. app.dll is skipped because it was registered beforehand. The saved paths
        // are restored last.
        Assert.Equal(["unregister FFXi.dll", "unregister polcore.dll", "restore"], failing.Calls[^3..]);

        // A modified component or a running game stops it before Windows is touched.
        var untouched = new Target();
        // A true from the final callback is refused with InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => ClientRegistration.Execute(root, package, untouched, () => true));
        File.WriteAllText(Path.Combine(root, "FINAL FANTASY XI", "FFXi.dll"), "modified");
        // Once FFXi.dll no longer matches its package hash, the refusal is InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => ClientRegistration.Execute(root, package, untouched, () => false));
        // Neither refusal made any call on the target.
        Assert.Empty(untouched.Calls);
    }

    /// <summary>
    /// Keeps registry trees in a dictionary keyed by hive and path. Read gives null for an absent
    /// key. DeleteValue removes matching names from a key's own values, leaves its children alone,
    /// and does nothing when the key is absent.
    /// </summary>
    private sealed class Trees : IRegistrationTreeStore
    {
        public Dictionary<(RegistryHive, string), RegistrationTree> Keys { get; } = [];
        public RegistrationTree? Read(RegistryHive hive, string path) => Keys.GetValueOrDefault((hive, path));
        public void Write(RegistryHive hive, string path, RegistrationTree tree) => Keys[(hive, path)] = tree;
        public void DeleteValue(RegistryHive hive, string path, string name)
        {
            if (Keys.TryGetValue((hive, path), out var tree)) Keys[(hive, path)] = tree with { Values = tree.Values.Where(v => v.Name != name).ToList() };
        }
        public void Delete(RegistryHive hive, string path) => Keys.Remove((hive, path));
    }

    [Fact]
    public void ReplacementClearsTheRegistrationAndRestoresItsSnapshot()
    {
        const string install = @"SOFTWARE\PlayOnlineUS\InstallFolder", component = @"SOFTWARE\Classes\CLSID\{1027DC46-750D-4B1F-8834-1D25B8BEBAB8}";
        var store = new Trees();
        // The install key holds two path strings and the DWORD 20.
        store.Keys[(RegistryHive.LocalMachine, install)] = new([RegistrationValue.Capture("0001", @"C:\Old\FINAL FANTASY XI\", RegistryValueKind.String), RegistrationValue.Capture("1000", @"C:\Old\PlayOnlineViewer", RegistryValueKind.String), RegistrationValue.Capture("0002", 20, RegistryValueKind.DWord)], []);
        // The component key holds an unnamed string value and an InprocServer32 child whose
        // unnamed value is an expandable string.
        store.Keys[(RegistryHive.CurrentUser, component)] = new([RegistrationValue.Capture("", "FFXiMain.GameMain", RegistryValueKind.String)], new() { ["InprocServer32"] = new([RegistrationValue.Capture("", @"C:\Old\FFXiMain.dll", RegistryValueKind.ExpandString)], []) });
        var replacement = new RegistrationReplacement(store);

        // Clear removes the path values 0001 and 1000 but keeps 0002, and deletes the component
        // key along with its child.
        replacement.Clear();
        Assert.Equal(["0002"], store.Keys[(RegistryHive.LocalMachine, install)].Values.Select(v => v.Name));
        Assert.False(store.Keys.ContainsKey((RegistryHive.CurrentUser, component)));

        var reg = replacement.ExportReg();
        Assert.StartsWith("Windows Registry Editor Version 5.00\r\n", reg);
        // 20 is written as eight hex digits, 00000014.
        Assert.Contains("\"0002\"=dword:00000014\r\n", reg);
        // Strings are exported as hex(1): their UTF-16LE bytes plus a terminating null, each byte
        // as two lowercase hex digits joined by commas.
        Assert.Contains("\"0001\"=hex(1):" + string.Join(",", Encoding.Unicode.GetBytes(@"C:\Old\FINAL FANTASY XI\" + "\0").Select(b => b.ToString("x2"))) + "\r\n", reg);
        // A deletion line for the same install path under HKEY_CURRENT_USER is part of the export.
        Assert.Contains("[-HKEY_CURRENT_USER\\" + install + "]\r\n", reg);
        // The unnamed expandable value is written with @ as its name and hex(2) as its type.
        Assert.Contains("@=hex(2):", reg);

        // A key made after the snapshot is removed again; every captured key comes back whole.
        store.Keys[(RegistryHive.LocalMachine, @"SOFTWARE\PlayOnlineEU\InstallFolder")] = new([], []);
        replacement.Restore();
        // Only the two captured keys remain, so the key created after the snapshot is gone.
        Assert.Equal(new[] { (RegistryHive.LocalMachine, install), (RegistryHive.CurrentUser, component) }.Order(), store.Keys.Keys.Order());
        // The restored values come back in their captured order.
        Assert.Equal(["0001", "1000", "0002"], store.Keys[(RegistryHive.LocalMachine, install)].Values.Select(v => v.Name));
        // RestoreValue gives back the original path string of the expandable value.
        Assert.Equal(@"C:\Old\FFXiMain.dll", store.Keys[(RegistryHive.CurrentUser, component)].Children["InprocServer32"].Values[0].RestoreValue());
    }
}
