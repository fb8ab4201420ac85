/*
 * Builds two pages. The Setup page installs the game client from a downloaded or chosen zip
 * archive, or records a game folder the player picks. The Registry fix page finishes or replaces
 * the Windows registration of the installed client. Installing and registering both run through
 * Helper, which starts this launcher elevated, and the results go into the shared settings.
 * ShowGame and ShowRegistry then rewrite the status text. ShowRegistry also stores repairRoot, and
 * Register refreshes it just before reading it, so the folder registered is the one the page
 * shows. An install or a locate refreshes both pages so they agree.
 */
#nullable enable
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using DordeLix.Core;
using Microsoft.Win32;

namespace DordeLix.Launcher;

/// <summary>The Setup page (client install, locate game) and the Registry fix page.</summary>
public sealed partial class MainWindow
{
    /// <summary>
    /// InstallClient reads and trims this text when the button is clicked, so edits made after the
    /// page opened are used.
    /// </summary>
    private readonly TextBox installFolder = new() { MinWidth = 420 };
    /// <summary>
    /// These blocks outlive the page builders: ShowGame and ShowRegistry rewrite them after every
    /// install, locate and registration.
    /// </summary>
    private readonly TextBlock packageState = new() { TextWrapping = TextWrapping.Wrap }, gameInUse = new() { TextWrapping = TextWrapping.Wrap }, registryState = new() { TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// The client folder found by the last ShowRegistry, or null when none was found; Register
    /// refuses to run on null.
    /// </summary>
    private string? repairRoot;

    private UIElement SetupPage()
    {
        var page = new StackPanel();
        try
        {
            // The size line divides by 1073741824 (2^30), so an archive of 2147483648 bytes shows
            // as 2.0 GiB. Only the load failures listed below are caught; they replace the size
            // line with the message and the page still builds, while any other exception type
            // propagates.
            var package = ClientPackage.Load(Bundles);
            packageState.Text = $"FINAL FANTASY XI client {package.Version} · download {package.ArchiveBytes / 1073741824d:F1} GiB · installed {package.InstalledBytes / 1073741824d:F1} GiB";
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or FormatException or System.Text.Json.JsonException or ArgumentException or System.Security.Cryptography.CryptographicException)
        { packageState.Text = "The client package is unavailable: " + ex.Message; }
        // A non-empty saved folder wins; an empty string means none was chosen yet, so the default
        // install folder is offered.
        installFolder.Text = settings.ClientInstallDirectory.Length > 0 ? settings.ClientInstallDirectory : GameService.DefaultInstallDirectory;
        var downloadPage = new Button { Content = "Open download page ↗", Style = (Style)Application.Current.FindResource("Link"), VerticalAlignment = VerticalAlignment.Center };
        // The package is loaded again on each click rather than reused from above, so a package
        // that failed at page build fails again here instead of opening nothing.
        downloadPage.Click += (_, _) => Open(ClientPackage.Load(Bundles).WebUrl);
        page.Children.Add(Heading("Install the game"));
        page.Children.Add(packageState);
        page.Children.Add(Row(new TextBlock { Text = "Install folder", VerticalAlignment = VerticalAlignment.Center }, installFolder));
        // Both buttons go through Action, so only one long action runs at a time. Null tells
        // InstallClient to download the archive; canceling the file dialog ends the second action
        // without installing.
        page.Children.Add(Row(
            Action("Download and install", (progress, ct) => InstallClient(null, progress, ct)),
            Action("Install downloaded archive", async (progress, ct) => { if (ChooseArchive() is { } file) await InstallClient(file, progress, ct); })));
        page.Children.Add(Row(downloadPage, Link("Official download page ↗", GameClientService.OfficialDownloadPage)));

        var locate = new Button { Content = "Locate game", Padding = new Thickness(14, 5, 14, 5) };
        locate.Click += (_, _) => LocateGame();
        page.Children.Add(Heading("Installed game"));
        page.Children.Add(gameInUse);
        page.Children.Add(Row(locate));
        // Fills gameInUse before the page is returned, so the tab opens with current text.
        ShowGame();
        return page;
    }

    private string? ChooseArchive()
    {
        var dialog = new OpenFileDialog { Title = "Choose the downloaded client archive", Filter = "Client archive (*.zip)|*.zip" };
        // ShowDialog returns bool?; only true means a file was picked, so false and null both give
        // null.
        return dialog.ShowDialog(this) == true ? dialog.FileName : null;
    }

    /// <summary>
    /// Verifies the archive as the player, then installs it through the elevated helper. A
    /// downloaded archive is removed afterwards; the player's own file is kept.
    /// </summary>
    private async Task InstallClient(string? file, IProgress<UpdateProgress> progress, CancellationToken ct)
    {
        // The Destination result is both the helper's target and the folder recorded in settings
        // below, so the two cannot differ.
        var destination = GameClientService.Destination(installFolder.Text.Trim());
        using var client = new GameClientService(paths, ClientPackage.Load(Bundles));
        // With file null the archive is downloaded. Its path is what the elevated helper receives,
        // since that separate process can only reach a file on disk.
        var archive = await client.PrepareArchive(file, progress, ct);
        progress.Report(new UpdateProgress("Waiting for the Windows administrator prompt…"));
        // A non-zero exit code is not fatal by itself; the check below decides whether the install
        // counts.
        var code = await Helper("--install-client=" + destination, "--client-archive=" + archive);
        // The installer keeps a finished client whose Windows registration failed; the destination
        // was new, so a client there is this install and is recorded for Registry fix.
        if (code != 0)
        {
            // The install counts when ValidateInstallDirectory accepts the destination. Only its
            // listed failures become the "not installed" message, which stops the method before
            // any setting changes.
            try { GameService.ValidateInstallDirectory(destination); }
            catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException or Win32Exception)
            { throw new InvalidOperationException("The game was not installed; the installer showed why. Your archive was kept."); }
        }
        // The game and PlayOnline folders are fixed subfolders of the destination, so the recorded
        // folders always match what the helper installed.
        settings.ClientInstallDirectory = destination;
        settings.GameDirectory = Path.Combine(destination, "FINAL FANTASY XI");
        settings.PlayOnlineDirectory = Path.Combine(destination, "PlayOnlineViewer");
        // Begin saves the settings; the new game waits for its approved updates before play.
        freshInstalls.Begin(settings.GameDirectory);
        // Only a downloaded archive is deleted, and only when the install counted, since any throw
        // above skips this line.
        if (file is null) client.CleanupDownloadedArchive();
        ShowGame();
        ShowRegistry();
        // 100 marks success; -1, the value Run sets when an action starts, reports an install
        // whose registration is still owed.
        progress.Report(code == 0 ? new UpdateProgress("FINAL FANTASY XI is installed. Open Updates and choose Check & install game updates before playing.", 100)
            : new UpdateProgress("FINAL FANTASY XI is installed, but its Windows registration did not finish. Open Registry fix and choose Finish / repair Windows registration.", -1));
    }

    /// <summary>
    /// Wired to a plain Click, not through Run, so it is not blocked by a running action and its
    /// validation errors do not reach the status line.
    /// </summary>
    private void LocateGame()
    {
        var dialog = new OpenFolderDialog { Title = "Select the FINAL FANTASY XI folder" };
        if (dialog.ShowDialog(this) != true) return;
        var game = GameService.ValidateGameDirectory(dialog.FolderName);
        // A null result asks the player for the folder; canceling either dialog returns before
        // anything is saved.
        var playOnline = GameService.FindPlayOnlineDirectory(game, settings.PlayOnlineDirectory);
        if (playOnline is null)
        {
            var second = new OpenFolderDialog { Title = "Select the PlayOnlineViewer folder" };
            if (second.ShowDialog(this) != true) return;
            playOnline = second.FolderName;
        }
        // The pair is validated together, and the returned folders are saved rather than the raw
        // dialog text.
        var directories = GameService.ValidateGameDirectories(game, playOnline);
        settings.GameDirectory = directories.Ffxi;
        settings.PlayOnlineDirectory = directories.PlayOnline;
        Save();
        ShowGame();
        ShowRegistry();
        // Rechecks the news notice against the newly chosen folder.
        ShowNewsNotice();
    }

    private void ShowGame()
    {
        // Any of the listed failures from GameFolder becomes the text itself, so a bad saved
        // folder does not stop the page from building.
        try { gameInUse.Text = GameFolder() is { } game ? "The launcher uses " + game : "No game folder was found. Install the game above, or choose Locate game."; }
        catch (Exception ex) when (ex is ArgumentException or IOException or Win32Exception) { gameInUse.Text = ex.Message; }
    }

    /// <summary>
    /// Neither action uses the cancel token, so Cancel does not stop a registration once the helper
    /// has started. Register(true) asks for confirmation first.
    /// </summary>
    private UIElement RegistryPage()
    {
        var page = new StackPanel();
        page.Children.Add(Heading("Windows registration"));
        page.Children.Add(Note("FFXI and PlayOnline must be registered with Windows before the game starts. A launcher-installed client is registered as it installs; finish or repair that here."));
        page.Children.Add(registryState);
        page.Children.Add(Row(Action("Finish / repair Windows registration", (progress, _) => Register(false, progress)), Action("Replace existing registration", (progress, _) => Register(true, progress))));
        ShowRegistry();
        return page;
    }

    private void ShowRegistry()
    {
        // repairRoot is set before the try, so it stays valid for Register even when IsReady
        // throws and only the message is shown.
        repairRoot = ClientRegistration.FindRepairDirectory(settings);
        try
        {
            registryState.Text = repairRoot is null
                ? "No installed client was found. Install it in Setup, or choose Locate game."
                : "Installed client: " + repairRoot + "\n" + (ClientRegistration.IsReady(repairRoot) ? "Windows registration is ready." : "Windows registration needs finishing: choose Finish / repair Windows registration.");
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException or Win32Exception) { registryState.Text = ex.Message; }
    }

    private async Task Register(bool replace, IProgress<UpdateProgress> progress)
    {
        // Refreshes repairRoot first, so the folder registered reflects the settings and disk as
        // they are now.
        ShowRegistry();
        var root = repairRoot ?? throw new InvalidOperationException("No installed client was found. Install it in Setup, or choose Locate game.");
        // This folder is only named in the confirmation text; the helper is given no path for it.
        var backups = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DordeLix", "RegistrationBackups");
        // Only replacing asks; any answer but Yes returns before the helper starts.
        if (replace && MessageBox.Show(this, "This clears the FFXI and PlayOnline registration Windows holds now and registers " + root + " instead.\n\nA backup of the current registration is saved first in a new folder under " + backups + ".\n\nReplace the registration?",
                "DordeLix registry fix", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        progress.Report(new UpdateProgress("Waiting for the Windows administrator prompt…"));
        // Replacing is the same register call with --replace-registration added.
        var code = replace ? await Helper("--register-client=" + root, "--replace-registration") : await Helper("--register-client=" + root);
        // Redraws after either outcome, so a failed helper run still shows the current readiness.
        ShowRegistry();
        progress.Report(code == 0 ? new UpdateProgress("Windows registration is complete.", 100) : new UpdateProgress("Windows registration did not finish; the helper showed why."));
    }
}
