/*
 * Builds the Updates page and its actions. These check and install the runtime package and its
 * addons, and check the loader tool against that runtime. They check for and install a newer
 * launcher, and update, repair, recover or version-check the game files. Every button goes through
 * Action and Run, so each handler gets the shared progress line and cancel token. A game update
 * runs in order: fetch the latest signed release, plan against the game folder, and stage as the
 * player, with a client archive when files cannot come from patches. The elevated helper then
 * applies the staged files, and RecordGame marks the folder verified. InstallLauncher depends on
 * CheckLauncher having stored a newer release in newLauncher.
 */
#nullable enable
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using DordeLix.Core;

namespace DordeLix.Launcher;

/// <summary>The Updates page: Ashita runtime and addons, xiloader, the launcher itself, and game updates.</summary>
public sealed partial class MainWindow
{
    private readonly TextBlock runtimeState = new() { TextWrapping = TextWrapping.Wrap }, toolState = new(), launcherState = new() { TextWrapping = TextWrapping.Wrap }, gameState = new() { TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// The constructor's Loaded handler reads UpdateOnStartup; PlayGame reads UpdateOnSignIn.
    /// </summary>
    private readonly CheckBox updateOnStartup = Check("Check for updates when the launcher opens"), updateOnSignIn = Check("Check for updates before playing");
    /// <summary>
    /// Stays disabled until CheckLauncher finds a newer release. UpdatesPage sets it while the
    /// constructor runs, before any click can reach CheckLauncher.
    /// </summary>
    private Button? installLauncher;
    /// <summary>
    /// The newer release found by the last check, or null when the running version is the latest or
    /// no check ran.
    /// </summary>
    private LauncherRelease? newLauncher;

    private UIElement UpdatesPage()
    {
        var page = new StackPanel();
        updateOnStartup.IsChecked = settings.UpdateOnStartup;
        updateOnSignIn.IsChecked = settings.UpdateOnSignIn;
        // Each click saves at once; comparing with true turns a null IsChecked into off.
        updateOnStartup.Click += (_, _) => { settings.UpdateOnStartup = updateOnStartup.IsChecked == true; Save(); };
        updateOnSignIn.Click += (_, _) => { settings.UpdateOnSignIn = updateOnSignIn.IsChecked == true; Save(); };
        // RuntimeState turns read failures into text, so the page builds even when the installed
        // runtime data is unreadable.
        runtimeState.Text = RuntimeState();
        page.Children.Add(Heading("Ashita and addons"));
        page.Children.Add(runtimeState);
        page.Children.Add(Row(Action("Check for updates", CheckRuntime)));
        page.Children.Add(updateOnStartup);
        page.Children.Add(updateOnSignIn);

        page.Children.Add(Heading("Tools"));
        page.Children.Add(toolState);
        page.Children.Add(Row(Action("Check tool updates", CheckTools)));

        page.Children.Add(Heading("Launcher"));
        launcherState.Text = "Running version " + LauncherUpdateService.CurrentLabel + ".";
        installLauncher = Action("Download and install", InstallLauncher);
        installLauncher.IsEnabled = false;
        page.Children.Add(launcherState);
        page.Children.Add(Row(Action("Check launcher update", CheckLauncher), installLauncher));

        page.Children.Add(Heading("Game"));
        page.Children.Add(gameState);
        page.Children.Add(Row(Action("Check & install game updates", (progress, ct) => GameUpdate(false, progress, ct)), Action("Verify / repair game files", (progress, ct) => GameUpdate(true, progress, ct))));
        page.Children.Add(Row(Action("Recover interrupted update", RecoverGame), Action("Check game version", CheckGameVersion)));
        return page;
    }

    private string RuntimeState()
    {
        // Active is null when nothing is installed yet; the listed read failures become the status
        // text instead of propagating.
        try { return Updates.Active() is { } active ? $"Installed: {active.Version} (revision {active.Revision})." : "Not installed yet. Choose Check for updates."; }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or System.Text.Json.JsonException) { return ex.Message; }
    }

    private async Task CheckRuntime(IProgress<UpdateProgress> progress, CancellationToken ct)
    {
        // Gets both whether the game is running now and the IsRunning method itself, for checks
        // made later in the install.
        await Updates.EnsureInstalled(GameService.IsRunning(), progress, ct, GameService.IsRunning);
        // A check that fell back to the last verified package adds the offline note. ShowAddons
        // then redraws the addons against what is now installed.
        runtimeState.Text = RuntimeState() + (Updates.LastCheckVerified ? "" : " The release channel was offline, so the last verified package was used.");
        ShowAddons();
    }

    private async Task CheckTools(IProgress<UpdateProgress> progress, CancellationToken ct)
    {
        // The loader is checked against the active runtime and its installed manifest, so tools
        // need the runtime first.
        var active = Updates.Active() ?? throw new InvalidOperationException("Install Ashita first: choose Check for updates.");
        var loader = await loaders.EnsureCompatible(active, Updates.InstalledManifest()!, GameService.IsRunning(), progress, ct, GameService.IsRunning);
        // FromAuthor picks the source label shown beside the loader version.
        toolState.Text = $"xiloader {loader.Version} ({(loader.FromAuthor ? "official release" : "bundled with Ashita")}) · server protocol {loader.Protocol}";
    }

    private async Task CheckLauncher(IProgress<UpdateProgress> progress, CancellationToken ct)
    {
        var release = await LauncherUpdates.Check(ct);
        // An equal or older release clears newLauncher, which disables the install button and
        // makes InstallLauncher throw.
        newLauncher = LauncherUpdateService.IsNewer(release, LauncherUpdateService.CurrentVersion) ? release : null;
        installLauncher!.IsEnabled = newLauncher is not null;
        launcherState.Text = newLauncher is null
            ? $"Running version {LauncherUpdateService.CurrentLabel}, the latest."
            : $"Running version {LauncherUpdateService.CurrentLabel}. Version {release.Version} is available.\n{release.Notes}";
        progress.Report(new UpdateProgress("Launcher update check complete.", 100));
    }

    /// <summary>The installer replaces this launcher, so the launcher closes once it starts.</summary>
    private async Task InstallLauncher(IProgress<UpdateProgress> progress, CancellationToken ct)
    {
        // Downloads the release stored by the last check; without one it throws the "check first"
        // message before downloading.
        var installer = await LauncherUpdates.Download(newLauncher ?? throw new InvalidOperationException("Choose Check launcher update first."), progress, ct);
        // The installer gets this launcher's folder, then the application shuts down without
        // waiting for it.
        Process.Start(LauncherUpdateService.InstallerStartInfo(installer, AppContext.BaseDirectory));
        Application.Current.Shutdown();
    }

    /// <summary>
    /// Resolved on every call, so a Locate game made between actions is picked up.
    /// </summary>
    private string Game() => GameFolder() ?? throw new InvalidOperationException("Choose your FFXI folder with Locate game, or install the client using the Setup guide.");

    /// <summary>
    /// Plans and stages as the player, then the elevated helper plans again from signed data and
    /// applies. A repair may need the original client archive for files updates do not deliver.
    /// </summary>
    private async Task GameUpdate(bool repair, IProgress<UpdateProgress> progress, CancellationToken ct)
    {
        // Resolved once, so the plan, the helper and the record all use the same folder.
        var game = Game();
        progress.Report(new UpdateProgress("Checking the signed game release…"));
        var release = await Patcher.Latest(ct);
        // No published release is a normal result: it is reported at 100, and nothing is planned
        // or recorded.
        if (release is null) { gameState.Text = "No game update has been published."; progress.Report(new UpdateProgress(gameState.Text, 100)); return; }
        var plan = await Patcher.Plan(release, game, repair, ct);
        // Conflicts stop the update before anything is staged. At most 20 are listed, so 35
        // conflicts show 20 lines.
        if (plan.Conflicts.Count > 0)
            throw new InvalidOperationException("A folder or link stands where these game files must go. Move it away and try again:\n" + string.Join("\n", plan.Conflicts.Take(20)));
        // A plan without changes skips staging and the helper, going straight to RecordGame.
        if (plan.Changes.Count > 0)
        {
            GameClientService? client = null;
            GameRepairArchive? archive = null;
            var downloaded = false;
            try
            {
                // The archive is needed only when the plan has files that patches cannot supply.
                if (plan.Unavailable.Count > 0)
                {
                    client = new GameClientService(paths, ClientPackage.Load(Bundles));
                    var answer = MessageBox.Show(this, $"{plan.Unavailable.Count} damaged or missing files can only come from the original client archive.\n\nYes: choose an archive you downloaded.\nNo: download it now ({client.Package.ArchiveBytes / 1073741824d:F1} GiB).",
                        "DordeLix game repair", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                    // Cancel, or Yes followed by closing the file dialog, returns without staging;
                    // the finally block still disposes the client.
                    if (answer == MessageBoxResult.Cancel) return;
                    string? file = null;
                    // file is assigned only on Yes. No leaves it null, so PrepareArchive downloads
                    // the archive and downloaded becomes true.
                    if (answer == MessageBoxResult.Yes && (file = ChooseArchive()) is null) return;
                    downloaded = file is null;
                    archive = new GameRepairArchive(await client.PrepareArchive(file, progress, ct), client.Package);
                }
                await Patcher.Stage(plan, archive, progress, ct);
                // Set to null after disposing, so the finally block does not dispose it a second
                // time.
                archive?.Dispose();
                archive = null;
                progress.Report(new UpdateProgress("Waiting for the Windows administrator prompt…"));
                // The repair flag picks the helper verb, followed by the value Select returns for
                // this plan; the game folder is passed as its own argument.
                var code = await Helper((repair ? "--repair-game-update=" : "--apply-game-update=") + Patcher.Select(plan), "--game-directory=" + game);
                // A downloaded archive is removed whether the helper succeeded or not; the
                // player's own file is kept.
                if (downloaded) client!.CleanupDownloadedArchive();
                if (code != 0) throw new InvalidOperationException("The game update did not finish; the helper showed why. Your game files were kept or restored.");
            }
            finally { archive?.Dispose(); client?.Dispose(); }
        }
        // Reached after a successful apply or when there was nothing to change, so a folder that
        // is already current is recorded too.
        await RecordGame(game, release, ct);
        gameState.Text = $"The game matches release {release.Manifest.Version}.";
        progress.Report(new UpdateProgress(gameState.Text, 100));
    }

    /// <summary>
    /// A fresh install may be played once a new update plan for it has no changes.
    /// </summary>
    private async Task RecordGame(string game, GamePatchRelease release, CancellationToken ct)
    {
        // Records this release as verified for the folder; ShowNewsNotice later compares the news
        // against that record.
        News.RecordVerified(game, release);
        await freshInstalls.Verify(game, async () =>
        {
            // A plain update plan, not a repair plan, with any change left fails with the gate's
            // retry message.
            if ((await Patcher.Plan(release, game, false, ct)).Changes.Count > 0) throw new InvalidOperationException(FreshInstallUpdateGate.RetryMessage);
        }, ct);
        ShowNewsNotice();
    }

    private async Task RecoverGame(IProgress<UpdateProgress> progress, CancellationToken ct)
    {
        // No planning or staging here; the helper handles recovery alone. The token is not passed,
        // so Cancel cannot stop it.
        var code = await Helper("--recover-game-update", "--game-directory=" + Game());
        gameState.Text = code == 0 ? "No interrupted update is left in the game folder." : "Recovery did not finish; the helper showed why.";
        // A failure reports -1 rather than 100, leaving the progress line without a finished mark.
        progress.Report(new UpdateProgress(gameState.Text, code == 0 ? 100 : -1));
    }

    private async Task CheckGameVersion(IProgress<UpdateProgress> progress, CancellationToken ct)
    {
        // Here a missing release is an error, unlike GameUpdate, which reports it as a normal
        // result.
        var release = await Patcher.Latest(ct) ?? throw new InvalidOperationException("No game update has been published.");
        var result = await GameVersionCheck.Check(release, Game(), ct);
        // Matches decides which text is shown; FilesChecked is the count Check reports for the
        // version files it compared.
        gameState.Text = result.Matches
            ? $"The game's version files match release {result.Version} ({result.FilesChecked} checked)."
            : $"The game's version files differ from release {result.Version}. Choose Check & install game updates.";
        progress.Report(new UpdateProgress(gameState.Text, 100));
    }
}
