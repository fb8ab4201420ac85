#nullable enable
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using DordeLix.Core;
using Microsoft.Win32;

namespace DordeLix.Launcher;

/// <summary>The pages that edit the selected profile: Addons, Game settings and Visual packs.</summary>
public sealed partial class MainWindow
{
    private readonly StackPanel addonList = new(), optionList = new(), packList = new();
    private readonly List<ModuleRow> moduleRows = [];
    /// <summary>
    /// This is replaced on each ShowAddons, and ModuleChanged resolves dependencies against
    /// whichever catalog was loaded last.
    /// </summary>
    private List<ModuleInfo> catalog = [];
    private List<GameOptionRow> optionRows = [];
    private readonly TextBox width = new() { Width = 80 }, height = new() { Width = 80 }, menuWidth = new() { Width = 80 }, menuHeight = new() { Width = 80 };
    private readonly CheckBox borderless = Check("Borderless window");

    private static TextBlock Note(string text) => new() { Text = text, TextWrapping = TextWrapping.Wrap, Foreground = Brushes.LightSteelBlue, Margin = new Thickness(0, 2, 0, 2) };

    private UIElement AddonsPage()
    {
        var page = new StackPanel();
        page.Children.Add(Heading("Addons and plugins"));
        page.Children.Add(Note("Optional modules load with the selected profile. Enabling one also enables what it needs; required modules are always on."));
        page.Children.Add(addonList);
        return page;
    }

    /// <summary>The modules that load for the profile: its choice, what they need, and Pivot for visual packs.</summary>
    private HashSet<string> Effective() => ModuleSelection.Resolve(catalog, TexturePackService.EffectiveModules(Profile)).Select(m => m.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Every row is rebuilt, so this reruns after a visual pack is turned on or off to update
    /// Pivot's lock.
    /// </summary>
    private void ShowAddons()
    {
        addonList.Children.Clear();
        moduleRows.Clear();
        ActiveInstall? active;
        try
        {
            active = Updates.Active();
            // An active install uses its installed manifest; with no active install, the bundled
            // manifest supplies the list.
            catalog = (active is null ? Updates.BundledManifest() : Updates.InstalledManifest()!).Modules;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException or FormatException or JsonException or System.Security.Cryptography.CryptographicException)
        {
            addonList.Children.Add(Note("The addon list is unavailable: " + ex.Message));
            return;
        }
        var enabled = Effective();
        var packsOn = Profile.EnabledTexturePacks.Count > 0;
        foreach (var module in catalog)
        {
            // Pivot stays on while a visual pack is on, since the packs load through it.
            var row = new ModuleRow(module, enabled.Contains(module.Id), ModuleChanged, !(packsOn && module.Id == "pivot"));
            moduleRows.Add(row);
            var box = new CheckBox { IsEnabled = row.CanToggle, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 3, 10, 0) };
            box.SetBinding(ToggleButton.IsCheckedProperty, new Binding(nameof(ModuleRow.Enabled)) { Source = row, Mode = BindingMode.TwoWay });
            var text = new StackPanel();
            text.Children.Add(new TextBlock { Text = $"{row.Name}   {row.KindLabel}   {row.Badge}   {row.Version}", FontWeight = FontWeights.SemiBold });
            text.Children.Add(new TextBlock { Text = row.Description, TextWrapping = TextWrapping.Wrap });
            if (row.SettingsHint.Length > 0) text.Children.Add(Note(row.SettingsHint));
            if (row.HasSettings && active is not null)
            {
                try
                {
                    foreach (var file in ModuleSettings.Files(active.Directory, module.Id))
                    {
                        var open = new Button { Content = Path.GetRelativePath(active.Directory, file), Style = (Style)Application.Current.FindResource("Link"), HorizontalAlignment = HorizontalAlignment.Left };
                        // A backup is made before the file is handed to its editor.
                        open.Click += (_, _) =>
                        {
                            // If the backup throws, the file is not opened.
                            status.Text = "Backed up as " + Path.GetFileName(ModuleSettings.Backup(active.Directory, module.Id, file));
                            Open(file);
                        };
                        text.Children.Add(open);
                    }
                }
                catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException) { text.Children.Add(Note(ex.Message)); }
            }
            var line = new DockPanel { Margin = new Thickness(0, 6, 0, 6) };
            DockPanel.SetDock(box, Dock.Left);
            line.Children.Add(box);
            line.Children.Add(text);
            addonList.Children.Add(line);
        }
    }

    /// <summary>
    /// Dependencies pulled in by a module are stored as chosen, so turning that module off later
    /// leaves them on. For example, enabling A, which needs B, stores A and B, and unchecking A
    /// keeps B. Required modules are never stored because they are always on.
    /// </summary>
    private void ModuleChanged(ModuleRow row, bool on)
    {
        var chosen = new HashSet<string>(Profile.EnabledModules, StringComparer.OrdinalIgnoreCase);
        if (on) chosen.Add(row.Module.Id); else chosen.Remove(row.Module.Id);
        Profile.EnabledModules = new(ModuleSelection.Resolve(catalog, chosen).Where(m => !m.Required).Select(m => m.Id), StringComparer.OrdinalIgnoreCase);
        Save();
        var enabled = Effective();
        // Every row is refreshed because one change can switch dependents as well.
        foreach (var item in moduleRows) item.SetEnabled(enabled.Contains(item.Module.Id));
    }

    private UIElement GameSettingsPage()
    {
        var page = new StackPanel();
        page.Children.Add(Heading("Resolution"));
        page.Children.Add(Row(new TextBlock { Text = "Game", Width = 110 }, width, new TextBlock { Text = "×" }, height));
        page.Children.Add(Row(new TextBlock { Text = "Menu", Width = 110 }, menuWidth, new TextBlock { Text = "×" }, menuHeight));
        page.Children.Add(borderless);
        page.Children.Add(Heading("FFXI options"));
        page.Children.Add(optionList);
        var save = new Button { Content = "Save game settings", Padding = new Thickness(14, 5, 14, 5), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 12, 0, 0) };
        save.Click += (_, _) => SaveGameSettings();
        page.Children.Add(save);
        return page;
    }

    private void ShowGameSettings()
    {
        width.Text = Profile.Width.ToString(); height.Text = Profile.Height.ToString();
        menuWidth.Text = Profile.MenuWidth.ToString(); menuHeight.Text = Profile.MenuHeight.ToString();
        borderless.IsChecked = Profile.Borderless;
        optionList.Children.Clear();
        // -1 stands for an option the profile does not set.
        optionRows = GameOptions.Catalog.Select(option => new GameOptionRow(option, Profile.GameOptions.GetValueOrDefault(option.Key, -1))).ToList();
        foreach (var row in optionRows)
        {
            var choice = new ComboBox { ItemsSource = row.Choices, DisplayMemberPath = nameof(GameOptionChoice.Label), SelectedValuePath = nameof(GameOptionChoice.Value), Width = 220 };
            choice.SetBinding(Selector.SelectedValueProperty, new Binding(nameof(GameOptionRow.Value)) { Source = row, Mode = BindingMode.TwoWay });
            optionList.Children.Add(Row(new TextBlock { Text = row.Label, Width = 230, VerticalAlignment = VerticalAlignment.Center }, choice));
            optionList.Children.Add(Note(row.Help));
        }
    }

    /// <summary>
    /// Options left at -1 keep the game's own value and are not stored; ProfileStore.Save reports
    /// values it does not support.
    /// </summary>
    private void SaveGameSettings()
    {
        static int Number(TextBox box) => int.TryParse(box.Text.Trim(), out var value) ? value : throw new ArgumentException("Choose a supported screen resolution.");
        // All four boxes are parsed before any profile field changes, so one bad entry leaves the
        // profile untouched.
        var sizes = new[] { width, height, menuWidth, menuHeight }.Select(Number).ToArray();
        (Profile.Width, Profile.Height, Profile.MenuWidth, Profile.MenuHeight) = (sizes[0], sizes[1], sizes[2], sizes[3]);
        Profile.Borderless = borderless.IsChecked == true;
        Profile.GameOptions = optionRows.Where(row => row.Value != -1).ToDictionary(row => row.Option.Key, row => row.Value);
        Save();
        status.Text = "Game settings saved for " + Profile.Name + ".";
    }

    private UIElement VisualPacksPage()
    {
        var page = new StackPanel();
        page.Children.Add(Heading("Visual packs"));
        page.Children.Add(Note("HD texture packs load through Pivot. Download one, or import a folder you extracted yourself, then turn it on for this profile."));
        page.Children.Add(packList);
        page.Children.Add(Row(
            Action("Clear download cache", (progress, _) => { packs.ClearDownloadCache(); progress.Report(new UpdateProgress("The visual pack download cache is cleared.", 100)); return Task.CompletedTask; }),
            Link("Author page ↗", TexturePackService.AuthorPage),
            Link("Author's Drive download ↗", TexturePackService.AuthorDrivePage)));
        return page;
    }

    private string PackState(TexturePackDefinition definition)
    {
        try
        {
            var install = packs.Installed(definition.Id);
            // Sizes are shown in whole MiB; for example, 524,288,000 bytes shows as "500 MiB".
            return install is null ? "Not installed." : $"Installed · {install.Files.Count} files · {install.Bytes / 1048576d:F0} MiB · {install.Source}{(install.PatchVersion.Length > 0 ? " · " + install.PatchVersion : "")}";
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException or ArgumentException or OverflowException) { return ex.Message; }
    }

    private void ShowVisualPacks()
    {
        packList.Children.Clear();
        foreach (var definition in TexturePackService.Catalog)
        {
            var use = Check("Use with this profile");
            use.IsChecked = Profile.EnabledTexturePacks.Contains(definition.Id);
            use.Checked += (_, _) =>
            {
                // An already enabled pack is neither added nor saved again.
                if (Profile.EnabledTexturePacks.Contains(definition.Id)) return;
                // Only a complete pack can be turned on.
                try { _ = packs.Installed(definition.Id, true) ?? throw new InvalidOperationException($"{definition.Name} is not installed. Download or import it first."); }
                catch { use.IsChecked = false; throw; }
                Profile.EnabledTexturePacks.Add(definition.Id);
                Save();
                // The addon rows are rebuilt because Pivot's lock depends on whether any pack is
                // on.
                ShowAddons();
            };
            use.Unchecked += (_, _) => { if (!Profile.EnabledTexturePacks.Remove(definition.Id)) return; Save(); ShowAddons(); };
            packList.Children.Add(Heading(definition.Name));
            packList.Children.Add(new TextBlock { Text = PackState(definition), TextWrapping = TextWrapping.Wrap });
            packList.Children.Add(use);
            packList.Children.Add(Row(
                Action("Download", async (progress, ct) => { await packs.Download(definition.Id, progress, ct, GameService.IsRunning); ShowVisualPacks(); }),
                Action("Import folder", async (progress, ct) =>
                {
                    var dialog = new OpenFolderDialog { Title = $"Choose the extracted {definition.Name} folder" };
                    // Closing the dialog without a choice leaves the pack as it was.
                    if (dialog.ShowDialog(this) != true) return;
                    await packs.Import(definition.Id, dialog.FolderName, progress, ct, GameService.IsRunning);
                    ShowVisualPacks();
                })));
        }
    }
}
