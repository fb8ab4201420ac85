using Microsoft.Win32;
using System.ComponentModel;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Diagnostics;
using System.Runtime.Versioning;

namespace DordeLix.Core;

/// <summary>
/// Registers an installed client with Windows: checks component files, writes install paths and
/// default settings, runs regsvr32 on each component, and rolls registry changes back if any step
/// fails.
/// </summary>
public static class ClientRegistration
{
    /// <summary>
    /// The Windows implementation opens this key in the 32-bit registry view, so on 64-bit Windows
    /// it lands under WOW6432Node.
    /// </summary>
    public const string SettingsKey = @"SOFTWARE\PlayOnlineUS\SquareEnix\FinalFantasyXI";
    /// <summary>
    /// Every name here must exist under SettingsKey before IsReady reports success, so adding an
    /// entry makes existing installs report not ready until defaults are written again.
    /// </summary>
    public static IReadOnlyDictionary<string, int> DisplayDefaults { get; } = new Dictionary<string, int>
    {
        ["0000"] = 1, ["0001"] = 1920, ["0002"] = 1080, ["0003"] = 1920, ["0004"] = 1080,
        ["0007"] = 1, ["0011"] = 1, ["0017"] = 1, ["0018"] = 1, ["0019"] = 1, ["0021"] = 1,
        ["0022"] = 0, ["0023"] = 0, ["0028"] = 0, ["0029"] = 20, ["0030"] = 0, ["0034"] = 1,
        ["0035"] = 1, ["0036"] = 2, ["0037"] = 1280, ["0038"] = 720, ["0040"] = 0,
        ["0041"] = 0, ["0043"] = 0, ["0044"] = 1
    };
    /// <summary>
    /// Paths are relative to the SquareEnix root. Each must also appear in the package file list,
    /// because VerifyComponents looks each one up with Single.
    /// </summary>
    public static readonly string[] ComponentFiles = ["PlayOnlineViewer/viewer/com/polcore.dll", "PlayOnlineViewer/viewer/com/app.dll", "FINAL FANTASY XI/FFXi.dll", "FINAL FANTASY XI/FFXiMain.dll", "FINAL FANTASY XI/FFXiVersions.dll"];

    /// <summary>
    /// Only writes values that are absent, so settings a player already changed are never
    /// overwritten.
    /// </summary>
    public static void InitializeDefaults(IClientRegistryStore registry, GameDirectories selected)
    {
        void Missing(string key, string name, object value, RegistryValueKind kind) { if (registry.Read(key, name) is null) registry.Write(key, name, value, kind); }
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        Missing(@"SOFTWARE\PlayOnlineUS", "CommonFilesFolder", selected.Common, RegistryValueKind.String);
        foreach (var id in new[] { "0001", "1000" }) Missing(@"SOFTWARE\PlayOnlineUS\Interface", id, "0", RegistryValueKind.String);
        const string viewer = @"SOFTWARE\PlayOnlineUS\SquareEnix\PlayOnlineViewer";
        Missing(viewer, "FirstBootPlayMovie", 0, RegistryValueKind.DWord);
        foreach (var item in new Dictionary<string, int>{["Language"]=1,["FullScreen"]=0,["PlayAudio"]=1,["PlayOpeningMovie"]=0,["ResetSettings"]=0,["UseGameController"]=1,["WindowW"]=646,["WindowH"]=485,["WindowX"]=0,["WindowY"]=0}) Missing(viewer + @"\Settings", item.Key, item.Value, RegistryValueKind.DWord);
        foreach (var item in DisplayDefaults) Missing(SettingsKey, item.Key, item.Value, RegistryValueKind.DWord);
    }
    public static bool Same(string one, string two)
    {
        // Quotes are stripped because registered COM paths may be quoted. The trailing separator
        // is trimmed so "X\" and "X" compare equal.
        one = Path.TrimEndingDirectorySeparator(Path.GetFullPath(one.Trim('"')));
        two = Path.TrimEndingDirectorySeparator(Path.GetFullPath(two.Trim('"')));
        if (one.Equals(two, StringComparison.OrdinalIgnoreCase)) return true;
        // The physical path is compared only after the textual forms differ, so links or junctions
        // pointing to one folder still match. Resolution failures count as different rather than
        // throwing.
        try { return PhysicalPaths.Resolve(one).Equals(PhysicalPaths.Resolve(two), StringComparison.OrdinalIgnoreCase); } catch (Exception ex) when (ex is IOException or Win32Exception or UnauthorizedAccessException) { return false; }
    }
    /// <summary>
    /// A null registration never matches. Only the game and PlayOnline folders are compared, not
    /// the common folder.
    /// </summary>
    public static bool PathsMatch(GameDirectories selected, GameDirectories? registered) => registered is not null && Same(selected.Ffxi, registered.Ffxi) && Same(selected.PlayOnline, registered.PlayOnline);
    /// <summary>
    /// Candidates are tried in order: standard root, the parent of the last game directory, the
    /// client install directory, then the per-user legacy root. The first that validates wins, and
    /// null means none did.
    /// </summary>
    public static string? FindRepairDirectory(LauncherSettings settings, string? standardRoot = null, string? legacyRoot = null)
    {
        string? previous = null;
        try { if (!string.IsNullOrWhiteSpace(settings.GameDirectory)) previous = Path.GetDirectoryName(Path.GetFullPath(settings.GameDirectory)); } catch (Exception ex) when (ex is ArgumentException || ex is IOException) { }
        foreach (var c in new[] { standardRoot ?? GameService.DefaultInstallDirectory, previous, settings.ClientInstallDirectory, legacyRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Games", "DordeLix", "Client", "SquareEnix") })
            if (!string.IsNullOrWhiteSpace(c)) { try { return Path.GetDirectoryName(GameService.ValidateInstallDirectory(c).Ffxi); } catch (Exception ex) when (ex is ArgumentException || ex is IOException || ex is UnauthorizedAccessException || ex is Win32Exception) { } }
        return null;
    }
    public static async Task VerifyComponents(string root, ClientPackage package, GamePatchRelease? approvedGame = null, string? publicKey = null)
    {
        // Links are rejected before any file is read, so hashes are taken of files actually inside
        // the root.
        GameClientService.NoLinks(root);
        GameService.ValidateInstallDirectory(root);
        GamePatchService.RequireRecovered(Path.Combine(root, "FINAL FANTASY XI"));
        // A supplied update without a key throws, rather than falling back to archive-only
        // checking.
        GamePatchManifest? approved = approvedGame == null ? null : GamePatchManifest.Verify(approvedGame.Data, approvedGame.Signature, publicKey ?? throw new InvalidDataException("The registration update verification key is missing."));
        foreach (string name in ComponentFiles)
        {
            // Single throws if the package lists a component zero times or more than once.
            ClientFile entry = package.Files.Single(f => f.Path.Equals(name, StringComparison.OrdinalIgnoreCase));
            string path = Path.Combine(root, name);
            GameClientService.NoLinks(path);
            if (!File.Exists(path)) throw new InvalidDataException($"Registration file is missing: {name}. Use Updates > Verify / repair game files before trying registration again.");
            long length = new FileInfo(path).Length;
            await using var stream = File.OpenRead(path);
            string hash = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(stream));
            if (length != entry.Bytes || !hash.Equals(entry.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                // Only FINAL FANTASY XI files are covered by game updates. The manifest paths have
                // that 17-character prefix removed, for example "FINAL FANTASY XI/FFXi.dll"
                // becomes "FFXi.dll".
                GamePatchFile? current = name.StartsWith("FINAL FANTASY XI/", StringComparison.Ordinal)
                    ? approved?.Files.SingleOrDefault(f => f.Path.Equals(name[17..], StringComparison.OrdinalIgnoreCase))
                    : null;
                if (current == null || length != current.Bytes || !hash.Equals(current.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException($"Registration file does not match the original archive{(approved == null ? "" : " or the current signed game update")}: {name}. Use Updates > Verify / repair game files if it is damaged or modified. Your files and registry have been kept.");
            }
        }
    }

    public static async Task<GamePatchRelease?> VerifyRepairComponents(string root, ClientPackage package, string publicKey, Func<CancellationToken, Task<GamePatchRelease?>> currentGameRelease, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        GamePatchRelease? approvedGame;
        // The signed release is fetched only when the archive check fails. A null return means the
        // archive hashes matched.
        try { await VerifyComponents(root, package); approvedGame = null; }
        catch (InvalidDataException)
        {
            ct.ThrowIfCancellationRequested();
            approvedGame = await currentGameRelease(ct);
            await VerifyComponents(root, package, approvedGame, publicKey);
        }
        ct.ThrowIfCancellationRequested();
        return approvedGame;
    }

    public static async Task Execute(string root, ClientPackage package, IClientRegistrationTarget target, Func<bool>? gameRunning = null, GamePatchRelease? approvedGame = null, string? publicKey = null)
    {
        // Running state is checked before and after the slow hash pass, because the game could
        // open in between and the registry must not change under it.
        if ((gameRunning ?? GameService.IsRunning)()) throw new InvalidOperationException("Close all FFXI windows before registering the game.");
        await VerifyComponents(root, package, approvedGame, publicKey);
        if ((gameRunning ?? GameService.IsRunning)()) throw new InvalidOperationException("FFXI opened while checking registration. Close it and retry; the registry has not been changed.");
        var selected = GameService.ValidateInstallDirectory(root);
        target.CheckConflicts(selected);
        List<string> started = new();
        try
        {
            target.WritePaths(selected);
            // Only components that were not already registered to this path are recorded, so
            // rollback never unregisters a registration that existed before.
            foreach (var c in ComponentFiles) { var path = Path.Combine(root, c); if (!target.ComponentAlreadyRegistered(path)) started.Add(path); await target.Component(path, false); }
            target.InitializeDefaults(selected);
            target.VerifyResult(selected);
        }
        catch
        {
            // Unregistering runs in reverse order and is best-effort, so path restore is still
            // attempted. Only a restore failure replaces the original exception.
            foreach (var p in started.AsEnumerable().Reverse()) { try { await target.Component(p, true); } catch { } }
            try { target.RestorePaths(); } catch (Exception ex) { throw new IOException("Windows registration failed and could not be fully restored. Keep the game closed and restore the saved registration backup before retrying.", ex); }
            throw;
        }
    }
    public static async Task Register(string root, ClientPackage package, bool replaceExisting = false, GamePatchRelease? approvedGame = null, string? publicKey = null)
    {
        if (!OperatingSystem.IsWindows() || !new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
            throw new UnauthorizedAccessException("Windows administrator approval is required to register the game.");
        using WindowsRegistrationTarget target = new(replaceExisting);
        // When replaceExisting made a backup, its location is appended to any failure so the user
        // can find it.
        try { await Execute(root, package, target, null, approvedGame, publicKey); }
        catch (Exception first) when (target.BackupDirectory is not null)
        {
            throw new IOException(first.Message + "\n\nPrevious registration backup: " + target.BackupDirectory, first);
        }
        // Paths and readiness are checked again after Execute succeeds, because Execute's own
        // check runs before the finally-free return and the state could still differ afterwards.
        if (!PathsMatch(GameService.ValidateInstallDirectory(root), GameService.RegisteredGameDirectories()))
            throw new IOException("Windows did not retain the selected client paths. The game files are still installed.");
        if (!IsReady(root))
            throw new IOException("Windows game settings or component registration are incomplete. Use Repair Windows registration; the installed game has been kept.");
    }

    public static bool IsReady(string root)
    {
        if (!OperatingSystem.IsWindows()) return false;
        if (!PathsMatch(GameService.ValidateInstallDirectory(root), GameService.RegisteredGameDirectories())) return false;
        // Uses the same 32-bit view the writer uses. A different view would look for the values in
        // another place.
        using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
        using var settings = machine.OpenSubKey(SettingsKey); if (settings is null) return false;
        foreach (var name in DisplayDefaults.Keys) if (settings.GetValue(name) is null) return false;
        using var target = new WindowsRegistrationTarget();
        foreach (var name in ComponentFiles) if (!target.ComponentAlreadyRegistered(Path.Combine(root, name))) return false;
        return true;
    }

    [SupportedOSPlatform("windows")]
    private sealed class WindowsRegistrationTarget : IClientRegistrationTarget, IClientRegistryStore, IDisposable
    {
        private readonly RegistryKey machine;
        /// <summary>
        /// The previous list holds one entry per Set call, with the old value, or null when absent.
        /// The created list holds keys that did not exist, so rollback can delete them if they are
        /// left empty.
        /// </summary>
        private readonly List<(string Path, string Name, object? Value, RegistryValueKind Kind)> previous = [];
        private readonly List<string> created = [];
        private RegistrationReplacement? replacement;
        private bool replacementStarted;
        private readonly bool replaceExisting;
        public string? BackupDirectory { get; private set; }
        public WindowsRegistrationTarget(bool replaceExisting = false) { this.replaceExisting = replaceExisting; machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32); }
        public void CheckConflicts(GameDirectories selected)
        {
            // In replace mode the old registration is backed up and cleared instead of refused.
            if (replaceExisting) return;
            foreach (var product in new[] { "PlayOnlineUS", "PlayOnlineEU", "PlayOnline" })
            {
                using var install = machine.OpenSubKey($@"SOFTWARE\{product}\InstallFolder");
                foreach (var item in new[] { ("0001", selected.Ffxi), ("1000", selected.PlayOnline) })
                {
                    object? registered = install?.GetValue(item.Item1);
                    if (registered is not null && (registered is not string registeredPath || !Same(registeredPath, item.Item2)))
                        throw new InvalidOperationException($"Windows already registers {item.Item1} at {registered}. The selected location is {item.Item2}. Use Registry fix > Finish / repair Windows registration to make the selected installation active.");
                }
            }
            using var classes = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry32);
            using var clsids = classes.OpenSubKey(@"CLSID");
            if (clsids is null) return;
            foreach (var component in ClientComCatalog.Classes)
            {
                using var key = clsids.OpenSubKey($@"{component.Id}\InprocServer32");
                // The expected path is the selected root joined with the component file that has
                // the same file name. Single throws if the catalog names a file not in
                // ComponentFiles.
                if (key?.GetValue("") is string registered && !Same(registered, ComponentFiles.Select(p => Path.Combine(Path.GetDirectoryName(selected.Ffxi)!, p)).Single(p => Path.GetFileName(p).Equals(component.File, StringComparison.OrdinalIgnoreCase))))
                    throw new InvalidOperationException($"Windows registers {component.File} at {registered}. Use Registry fix > Finish / repair Windows registration to register the selected installation.");
            }
        }
        public bool ComponentAlreadyRegistered(string path)
        {
            using var classes = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry32);
            var matches = ClientComCatalog.Classes.Where(c => c.File.Equals(Path.GetFileName(path), StringComparison.OrdinalIgnoreCase)).ToList();
            // A file with no catalog classes is never treated as registered, so Execute always
            // registers it and tracks it for rollback.
            if (matches.Count == 0) return false;
            foreach (var component in matches)
            {
                using var key = classes.OpenSubKey($@"CLSID\{component.Id}\InprocServer32");
                if (key?.GetValue("") is not string registered || !Same(registered, path)) return false;
            }
            return true;
        }
        public object? Read(string path, string name) { using var key = machine.OpenSubKey(path); return key?.GetValue(name); }
        public void Write(string path, string name, object value, RegistryValueKind kind) => Set(path, name, value, kind);
        public void InitializeDefaults(GameDirectories selected) => ClientRegistration.InitializeDefaults(this, selected);
        private void Set(string path, string name, object? value, RegistryValueKind kind)
        {
            // The old value is read before the write. A missing value keeps the new kind, so
            // rollback deletes it rather than restoring a value.
            using (var existing = machine.OpenSubKey(path)) { if (existing is null) created.Add(path); previous.Add((path, name, existing?.GetValue(name), existing?.GetValue(name) is null ? kind : existing.GetValueKind(name))); }
            using var key = machine.CreateSubKey(path, true);
            key.SetValue(name, value!, kind);
        }
        public void WritePaths(GameDirectories selected)
        {
            if (replaceExisting)
            {
                replacement = new(new WindowsRegistrationTreeStore());
                BackupDirectory = replacement.SaveBackup();
                replacementStarted = true;
                replacement.Clear();
            }
            // The game path is stored with a trailing separator and the PlayOnline path without
            // one.
            Set(@"SOFTWARE\PlayOnlineUS\InstallFolder", "0001", selected.Ffxi + Path.DirectorySeparatorChar, RegistryValueKind.String);
            Set(@"SOFTWARE\PlayOnlineUS\InstallFolder", "1000", selected.PlayOnline, RegistryValueKind.String);
        }
        public void RestorePaths()
        {
            // Values are restored in reverse, so a value set twice ends at its earliest saved
            // value.
            foreach (var item in previous.AsEnumerable().Reverse())
            {
                using var key = machine.OpenSubKey(item.Path, true);
                if (item.Value is null) { key?.DeleteValue(item.Name, false); continue; }
                key?.SetValue(item.Name, item.Value, item.Kind);
            }
            foreach (var path in created.Distinct().Reverse())
            {
                using var key = machine.OpenSubKey(path);
                // A key that was created is deleted only when it is still empty. The key handle is
                // closed first.
                if (key is { ValueCount: 0, SubKeyCount: 0 }) { key.Close(); machine.DeleteSubKey(path, false); }
            }
            // The backed-up tree is restored last, after the per-value undo.
            if (replacementStarted) replacement!.Restore();
        }
        public void VerifyResult(GameDirectories selected) { if (!IsReady(Path.GetDirectoryName(selected.Ffxi)!)) throw new IOException("The selected game registration did not pass verification. The previous registration will be restored."); }
        public async Task Component(string path, bool unregister)
        {
            // On 64-bit Windows the SysWOW64 regsvr32 is used, so 32-bit components register in
            // the 32-bit view.
            var psi = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), Environment.Is64BitOperatingSystem ? "SysWOW64" : "System32", "regsvr32.exe")) { WorkingDirectory = Path.GetDirectoryName(path)!, UseShellExecute = false, CreateNoWindow = true };
            psi.ArgumentList.Add("/s"); if (unregister) psi.ArgumentList.Add("/u"); psi.ArgumentList.Add(path);
            using var process = Process.Start(psi) ?? throw new IOException("Windows could not start component registration.");
            using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(2));
            try { await process.WaitForExitAsync(timeout.Token); }
            catch (OperationCanceledException) { try { process.Kill(); await process.WaitForExitAsync(); } catch { } throw new IOException("Windows component registration timed out. The game files have been retained."); }
            if (process.ExitCode != 0) throw new IOException($"Windows could not register {Path.GetFileName(path)} (code {process.ExitCode}). The game files have been retained.");
        }
        public void Dispose() => machine.Dispose();
    }
}
