/*
 * Builds the launcher window: a tab per page, and a bottom bar whose ring, status text and Cancel
 * button every long action shares. The constructor loads the saved settings and creates the
 * services that need no release key. It builds every page and selects the tab named by the page
 * argument. Services that need the key are created by the lazy properties on first use. Run allows
 * one action at a time through the busy token source, and Helper reruns the launcher elevated for
 * administrator work. The Play page edits profiles, signs in and launches the game, and a
 * five-minute timer refreshes server status and news.
 */
#nullable enable
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using DordeLix.Core;

namespace DordeLix.Launcher;

/// <summary>
/// The launcher's main window: one tab per page, and a status line shared by every long action.
/// It owns the Core services and joins them to the pages.
/// </summary>
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// The release's signed data beside the executable, and the update feed; every page reads them
    /// from here.
    /// </summary>
    private static readonly string Bundles = Path.Combine(AppContext.BaseDirectory, "Bundles");
    /// <summary>
    /// Every lazily made service is given this same feed address.
    /// </summary>
    private static readonly Uri Feed = new("https://launcher-updates.example/");
    /// <summary>
    /// Shown with "unknown" each when the status request fails, so the server section keeps its
    /// shape offline.
    /// </summary>
    private static readonly string[] ServiceNames = ["Lobby", "Map", "World", "Search", "Auction house"];
    private static readonly Brush Back = new SolidColorBrush(Color.FromRgb(9, 20, 38));

    private readonly LauncherPaths paths;
    private readonly ProfileStore store;
    private readonly LauncherSettings settings;
    private readonly FreshInstallUpdateGate freshInstalls;
    private readonly XiloaderUpdateService loaders;
    private readonly TexturePackService packs;
    /// <summary>
    /// Made with the window, unlike the key-dependent services, and disposed on close with them.
    /// </summary>
    private readonly AccountClient account = new();
    // Services that need the release key are made on first use, so the window opens without it
    // and an action that needs it fails with the missing file's message.
    private UpdateService? updates;
    private LauncherUpdateService? launcherUpdates;
    private LauncherNewsService? news;
    private GamePatchService? patcher;

    private readonly TextBlock status = new() { Text = "Ready.", VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(10, 0, 10, 0) };
    private readonly UpdateProgressRing ring = new() { Width = 38, Height = 38 };
    private readonly Button cancel = new() { Content = "Cancel", IsEnabled = false, Padding = new Thickness(14, 4, 14, 4), VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Not null exactly while an action runs. Run checks it to refuse a second action, and Cancel
    /// and the Closed handler cancel through it.
    /// </summary>
    private CancellationTokenSource? busy;
    /// <summary>
    /// Started on Loaded and stopped on Closed.
    /// </summary>
    private readonly DispatcherTimer refresh = new() { Interval = TimeSpan.FromMinutes(5) };

    private readonly ComboBox profileList = new() { DisplayMemberPath = nameof(PlayerProfile.Name), MinWidth = 220 };
    /// <summary>
    /// MaxLength limits the code box to six characters; digits are not enforced here.
    /// </summary>
    private readonly TextBox profileName = new() { MinWidth = 220 }, username = new() { MinWidth = 220 }, otp = new() { Width = 90, MaxLength = 6 };
    private readonly PasswordBox password = new() { MinWidth = 220, MaxLength = 32 };
    private readonly CheckBox remember = Check("Remember password"), safeMode = Check("Safe mode (no optional addons or visual packs)");
    private readonly TextBlock accountState = new() { Text = "Not signed in." }, serviceState = new(), newsState = new() { TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// The last news index read, or the cached copy when the feed failed; null when neither was
    /// available.
    /// </summary>
    private DriveGameIndex? newsIndex;
    /// <summary>
    /// True when the last news read failed, which switches the notice to the offline message.
    /// </summary>
    private bool newsOffline;

    /// <summary>
    /// ??= creates each service once. The Closed handler disposes only the services that were
    /// created, since the rest stay null.
    /// </summary>
    private UpdateService Updates => updates ??= new(paths, Bundles, Key(), Feed);
    private LauncherUpdateService LauncherUpdates => launcherUpdates ??= new(paths, Key(), Feed);
    private LauncherNewsService News => news ??= new(paths, Key(), Feed);
    /// <summary>The elevated helper uses the same folder, so it finds what the launcher staged.</summary>
    private GamePatchService Patcher => patcher ??= new(new LauncherPaths(Path.Combine(Path.GetTempPath(), "DordeLix-PatchHelper")), Key(), Feed);
    private static string Key() => File.ReadAllText(Path.Combine(Bundles, "release-public.pem"));
    /// <summary>
    /// Falls back to the first profile when the saved id matches none. This relies on at least one
    /// profile, which the constructor and the Delete button both keep.
    /// </summary>
    private PlayerProfile Profile => settings.Profiles.FirstOrDefault(p => p.Id == settings.SelectedProfileId) ?? settings.Profiles[0];

    public MainWindow(LauncherPaths paths, string page)
    {
        this.paths = paths;
        store = new ProfileStore(paths);
        settings = store.Load();
        // A first start has no profiles file, so it begins with one new profile.
        if (settings.Profiles.Count == 0) settings.Profiles.Add(new PlayerProfile());
        freshInstalls = new FreshInstallUpdateGate(store, settings);
        loaders = new XiloaderUpdateService(paths);
        var ranges = Path.Combine(Bundles, "visual-pack-ranges.json");
        // The ranges file is optional; when it is absent, null is passed.
        packs = new TexturePackService(paths, null, null, Bundles, TexturePackService.XiViewHdPatch,
            File.Exists(ranges) ? TextureArchiveSource.Load(ranges) : null);

        Title = "DordeLix Launcher";
        Background = Back;
        Foreground = Brushes.WhiteSmoke;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // The work area is in device-independent units at the system dpi; Fit takes physical pixels.
        var dpi = VisualTreeHelper.GetDpi(this);
        // At 150% scaling, a 1280 by 680 work area becomes 1920 by 1020 pixels before Fit.
        var size = LauncherWindowLayout.Fit(SystemParameters.WorkArea.Width * dpi.DpiScaleX, SystemParameters.WorkArea.Height * dpi.DpiScaleY, dpi.PixelsPerInchX);
        Width = size.Width; Height = size.Height; MinWidth = size.MinWidth; MinHeight = size.MinHeight;

        var tabs = new TabControl { Background = Back, Foreground = Brushes.WhiteSmoke, Margin = new Thickness(10) };
        // The page builders run in tab order before any tab is chosen; the Setup and Registry fix
        // builders already fill their status text while building.
        foreach (var (name, content) in new (string, UIElement)[] { ("Play", PlayPage()), ("Addons", AddonsPage()), ("Visual packs", VisualPacksPage()), ("Game settings", GameSettingsPage()), ("Updates", UpdatesPage()), ("Setup", SetupPage()), ("Registry fix", RegistryPage()) })
            tabs.Items.Add(new TabItem { Header = name, Content = new ScrollViewer { Content = content, Padding = new Thickness(18), VerticalScrollBarVisibility = ScrollBarVisibility.Auto } });
        // The header match ignores case, so "updates" selects the Updates tab; an unknown or empty
        // name selects Play.
        tabs.SelectedItem = tabs.Items.Cast<TabItem>().FirstOrDefault(t => string.Equals((string)t.Header, page, StringComparison.OrdinalIgnoreCase)) ?? tabs.Items[0];
        // This only requests cancellation; Run shows "Canceled" once the action throws
        // OperationCanceledException.
        cancel.Click += (_, _) => { busy?.Cancel(); cancel.IsEnabled = false; status.Text = "Canceling…"; };
        var bar = new DockPanel { Margin = new Thickness(14, 0, 14, 12) };
        DockPanel.SetDock(ring, Dock.Left);
        DockPanel.SetDock(cancel, Dock.Right);
        // The ring and Cancel are docked first, so status, as the last child, fills the space
        // between them.
        bar.Children.Add(ring); bar.Children.Add(cancel); bar.Children.Add(status);
        var root = new DockPanel();
        DockPanel.SetDock(bar, Dock.Bottom);
        // The bar is added before the tabs, so it takes the bottom edge and the tabs fill the
        // rest.
        root.Children.Add(bar); root.Children.Add(tabs);
        Content = root;
        // Runs once every page exists, because it fills controls on several pages.
        ShowProfile();

        // Timer ticks call RefreshServer directly, not through Run, so they also run during a long
        // action.
        refresh.Tick += async (_, _) => await RefreshServer();
        Loaded += async (_, _) =>
        {
            refresh.Start();
            await packs.CleanupCompletedArchive();
            await RefreshServer();
            // The startup check goes through Run, so it holds the status line and blocks other
            // actions like a clicked one.
            if (settings.UpdateOnStartup) await Run(CheckRuntime);
        };
        Closed += (_, _) =>
        {
            refresh.Stop();
            busy?.Cancel();
            // Services that were never created are null and are skipped.
            foreach (var service in new IDisposable?[] { updates, loaders, launcherUpdates, news, packs, account, patcher }) service?.Dispose();
        };
    }

    /// <summary>
    /// Runs one long action at a time on the status line. Errors are thrown on to App's handler,
    /// which shows them and keeps the window open.
    /// </summary>
    private async Task Run(Func<IProgress<UpdateProgress>, CancellationToken, Task> action)
    {
        // A second action is refused with a message, not queued.
        if (busy is not null) { status.Text = "Another action is still running. Wait for it to finish or cancel it."; return; }
        busy = new CancellationTokenSource();
        ring.Value = -1; ring.IsWorking = true; cancel.IsEnabled = true;
        // Progress made on the UI thread posts reports back to it, so services may report from any
        // thread.
        var progress = new Progress<UpdateProgress>(p => { status.Text = p.Message; ring.Value = p.Percent; });
        try { await action(progress, busy.Token); }
        catch (OperationCanceledException) when (busy.IsCancellationRequested) { status.Text = "Canceled. Your files have been kept."; }
        catch (Exception ex) { status.Text = ex.Message; throw; }
        finally { busy.Dispose(); busy = null; ring.IsWorking = false; cancel.IsEnabled = false; }
    }

    /// <summary>
    /// Starts this launcher elevated with helper arguments and returns its exit code.
    /// </summary>
    private static async Task<int> Helper(params string[] arguments)
    {
        // Each argument is quoted and the arguments are joined with spaces. The runas verb needs
        // UseShellExecute to raise the administrator prompt.
        var start = new ProcessStartInfo(Environment.ProcessPath!, string.Join(" ", arguments.Select(GameService.QuoteArgument))) { UseShellExecute = true, Verb = "runas" };
        try
        {
            using var process = Process.Start(start) ?? throw new InvalidOperationException("Windows did not start the launcher helper.");
            // No token is passed, so Cancel does not stop the wait for the helper.
            await process.WaitForExitAsync();
            return process.ExitCode;
        }
        catch (Win32Exception exception) when (exception.NativeErrorCode == 1223) { throw new InvalidOperationException("Canceled at the Windows administrator prompt. You can try again."); }
    }

    private static CheckBox Check(string text) => new() { Content = text, Foreground = Brushes.WhiteSmoke, Margin = new Thickness(0, 6, 0, 6) };
    private static TextBlock Heading(string text) => new() { Text = text, FontSize = 18, FontWeight = FontWeights.SemiBold, Foreground = (Brush)Application.Current.FindResource("Gold"), Margin = new Thickness(0, 16, 0, 8) };
    private static StackPanel Row(params UIElement[] items)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4) };
        // Row overwrites each element's margin, so a check box's 0,6,0,6 margin becomes 0,0,10,0
        // inside a row.
        foreach (var item in items) { if (item is FrameworkElement element) element.Margin = new Thickness(0, 0, 10, 0); row.Children.Add(item); }
        return row;
    }
    private Button Action(string text, Func<IProgress<UpdateProgress>, CancellationToken, Task> action)
    {
        var button = new Button { Content = text, Padding = new Thickness(14, 5, 14, 5) };
        button.Click += async (_, _) => await Run(action);
        return button;
    }
    private static Button Link(string text, string url)
    {
        var button = new Button { Content = text, Style = (Style)Application.Current.FindResource("Link"), VerticalAlignment = VerticalAlignment.Center };
        button.Click += (_, _) => Open(url);
        return button;
    }
    /// <summary>
    /// Shell execute opens a web address in the default browser.
    /// </summary>
    private static void Open(string target) => Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
    private void Save() => store.Save(settings);

    /// <summary>
    /// The game folder the launcher uses: the chosen or standard one, else the registered install.
    /// </summary>
    private string? GameFolder() => GameService.ResolveGameSelection(settings).GameDirectory ?? GameService.DetectGame();

    private UIElement PlayPage()
    {
        var page = new StackPanel();
        var add = new Button { Content = "New", Padding = new Thickness(12, 3, 12, 3) };
        var remove = new Button { Content = "Delete", Padding = new Thickness(12, 3, 12, 3) };
        // Other code calls Items.Refresh after renames and list changes so the list redraws.
        profileList.ItemsSource = settings.Profiles;
        // The boxes show the chosen profile before the save, which may refuse another profile's value.
        profileList.SelectionChanged += (_, _) =>
        {
            // Also returns when ShowProfile sets SelectedItem to the profile already selected, so
            // that update does not trigger another save.
            if (profileList.SelectedItem is not PlayerProfile chosen || chosen.Id == settings.SelectedProfileId) return;
            settings.SelectedProfileId = chosen.Id;
            ShowProfile();
            Save();
        };
        add.Click += (_, _) =>
        {
            // The name counts existing profiles, so with two profiles the new one is "Adventurer
            // 3"; names can repeat after a deletion.
            var profile = new PlayerProfile { Name = "Adventurer " + (settings.Profiles.Count + 1) };
            settings.Profiles.Add(profile);
            settings.SelectedProfileId = profile.Id;
            ShowProfile();
            Save();
        };
        // The last profile stays, so there is always one to play with.
        remove.Click += (_, _) =>
        {
            if (settings.Profiles.Count < 2) return;
            if (MessageBox.Show(this, $"Delete the profile {Profile.Name}?", "DordeLix", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            settings.Profiles.Remove(Profile);
            // After a deletion the first remaining profile becomes the selected one.
            settings.SelectedProfileId = settings.Profiles[0].Id;
            ShowProfile();
            Save();
        };
        // A rename is saved on focus loss only when the name changed, then the list redraws to
        // show it.
        profileName.LostFocus += (_, _) => { if (profileName.Text != Profile.Name) { Profile.Name = profileName.Text; Save(); profileList.Items.Refresh(); } };
        // The username is saved trimmed.
        username.LostFocus += (_, _) => { if (username.Text != Profile.Username) { Profile.Username = username.Text.Trim(); Save(); } };
        // Ticking saves at once only if a password is typed; otherwise Password() saves it on its
        // next use.
        remember.Checked += (_, _) => { if (password.Password.Length > 0) Remember(password.Password); };
        // Unticking deletes the saved password and saves, but only when one was saved.
        remember.Unchecked += (_, _) => { if (Profile.ProtectedPassword is null) return; Profile.ProtectedPassword = null; Save(); };
        page.Children.Add(Heading("Profile"));
        page.Children.Add(Row(profileList, add, remove));
        page.Children.Add(Row(new TextBlock { Text = "Name", Width = 130 }, profileName));
        page.Children.Add(Row(new TextBlock { Text = "Game username", Width = 130 }, username));
        page.Children.Add(Row(new TextBlock { Text = "Password", Width = 130 }, password, remember));
        page.Children.Add(Row(new TextBlock { Text = "Authenticator code", Width = 130 }, otp, new TextBlock { Text = "optional, six digits", Foreground = Brushes.LightSteelBlue }));
        page.Children.Add(safeMode);
        var play = Action("Play", PlayGame);
        play.FontSize = 18;
        play.Padding = new Thickness(40, 8, 40, 8);
        play.HorizontalAlignment = HorizontalAlignment.Left;
        page.Children.Add(play);

        page.Children.Add(Heading("Account"));
        page.Children.Add(accountState);
        page.Children.Add(Row(
            Action("Sign in", async (_, ct) =>
            {
                // Password() may save the typed password here when Remember is ticked.
                var identity = await account.SignIn(Profile.Username, Password(), otp.Text.Trim(), ct);
                accountState.Text = $"Signed in as {identity.Username} · {identity.CharacterCount} character{(identity.CharacterCount == 1 ? "" : "s")}";
            }),
            Action("Sign out", async (_, ct) => { await account.SignOut(ct); accountState.Text = "Not signed in."; }),
            Link("Account website ↗", AccountClient.Website.ToString())));

        page.Children.Add(Heading("Server"));
        page.Children.Add(serviceState);
        var newsButton = new Button { Content = "Server news", Padding = new Thickness(14, 5, 14, 5), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 6) };
        // The modal news window gets the announcements active now, or an empty list when no index
        // was read.
        newsButton.Click += (_, _) => new ServerNewsWindow(newsIndex is null ? [] : LauncherNews.Active(newsIndex, DateTimeOffset.Now), newsOffline) { Owner = this }.ShowDialog();
        page.Children.Add(newsButton);
        page.Children.Add(newsState);
        return page;
    }

    /// <summary>Fills every page from the selected profile.</summary>
    private void ShowProfile()
    {
        // Writes the resolved id back, so a stale saved id is replaced by the first profile's id.
        settings.SelectedProfileId = Profile.Id;
        profileList.Items.Refresh();
        profileList.SelectedItem = Profile;
        profileName.Text = Profile.Name;
        username.Text = Profile.Username;
        // Cleared on every profile switch, so a typed password is never sent for another profile.
        password.Clear();
        remember.IsChecked = Profile.ProtectedPassword is not null;
        ShowAddons();
        ShowGameSettings();
        ShowVisualPacks();
    }

    private void Remember(string value)
    {
        Profile.ProtectedPassword = PasswordVault.Protect(value);
        Save();
    }

    /// <summary>
    /// The typed password, saved when Remember is ticked; else the saved one.
    /// </summary>
    private string Password()
    {
        if (password.Password.Length > 0)
        {
            if (remember.IsChecked == true) Remember(password.Password);
            return password.Password;
        }
        // A saved password is unprotected only when nothing is typed; with neither, the action
        // stops with a prompt.
        return Profile.ProtectedPassword is { } saved ? PasswordVault.Unprotect(saved) : throw new InvalidOperationException("Enter your game password.");
    }

    private async Task PlayGame(IProgress<UpdateProgress> progress, CancellationToken ct)
    {
        var profile = Profile;
        var selection = GameService.ResolveGameSelection(settings);
        // A fresh install is held at its gate until verified; when no folder is found, the gate is
        // skipped.
        if ((selection.GameDirectory ?? GameService.DetectGame()) is { } game) freshInstalls.RequireReady(game);
        // Read before any update, so a missing password stops play before any download starts.
        var secret = Password();
        if (settings.UpdateOnSignIn) await Updates.EnsureInstalled(GameService.IsRunning(), progress, ct, GameService.IsRunning);
        var active = Updates.Active() ?? throw new InvalidOperationException("Install Ashita first: open Updates and choose Check for updates.");
        var manifest = Updates.InstalledManifest()!;
        var loader = await loaders.EnsureCompatible(active, manifest, GameService.IsRunning(), progress, ct, GameService.IsRunning);
        // Clears leftover launch files in the runtime folder before a new launch writes its own.
        GameService.CleanStaleLaunchFiles(active.Directory);
        progress.Report(new UpdateProgress("Starting FFXI through Ashita…"));
        await GameService.Launch(active, manifest, profile, secret, safeMode.IsChecked == true, otp.Text.Trim(), selection.CustomPaths, packs, loader);
        progress.Report(new UpdateProgress("FFXI is running. Have fun!", 100));
    }

    /// <summary>
    /// Server status and news, at start and about every five minutes; neither failure stops the
    /// launcher.
    /// </summary>
    private async Task RefreshServer()
    {
        // Any listed failure shows every service as unknown, so one failed request does not stop
        // the refresh.
        try { serviceState.Text = string.Join("\n", (await account.Status()).Select(s => s.Name + ": " + s.State)); }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or InvalidDataException or System.Text.Json.JsonException or TaskCanceledException)
        { serviceState.Text = string.Join("\n", ServiceNames.Select(name => name + ": unknown")); }
        // Any failure except running out of memory falls back to the cached index; if that read
        // throws IOException, no news is kept.
        try { newsIndex = (await News.Read()).Index; newsOffline = false; }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            try { newsIndex = News.Cached(); } catch (IOException) { newsIndex = null; }
            newsOffline = true;
        }
        ShowNewsNotice();
    }

    /// <summary>Says when the signed news names a game release this game folder has not verified.</summary>
    private void ShowNewsNotice()
    {
        try
        {
            // The update notice needs news, a game folder and a release this folder has not
            // verified; otherwise the offline note or empty text is shown.
            newsState.Text = newsIndex is not null && GameFolder() is { } game && LauncherNews.NeedsUpdate(newsIndex, game, News.Verified(game))
                ? "A game update is waiting: open Updates and choose Check & install game updates."
                : newsOffline ? "Server news is offline; showing the last verified announcements." : "";
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or InvalidDataException or Win32Exception) { newsState.Text = ex.Message; }
    }
}
