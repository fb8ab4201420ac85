/*
 * Routes process start-up by command-line switches into one of four modes: a client install, a
 * game-update helper (apply, repair or recover), a client registration helper, or the normal
 * interactive launcher. The switches are checked in that order, so the first mode whose switch is
 * present wins. Each helper mode demands an exact argument count, does its work, shuts down with 0
 * on success or 1 after a warning box, and returns before the per-user mutex is created. Only the
 * interactive mode takes that mutex, which OnExit releases, and adds a handler that turns
 * unhandled UI exceptions into warnings.
 */
using System;
using System.Linq;
using System.Security.Principal;
using System.Windows;

namespace DordeLix.Launcher;

public partial class App : Application
{
    /// <summary>
    /// Owned for the life of the interactive launcher so a second launcher for the same user sees
    /// isNew false; it stays null in every helper mode.
    /// </summary>
    private System.Threading.Mutex? instance;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The value after the 17-character prefix is the destination, e.g.
        // "--install-client=D:\Game" yields "D:\Game".
        var installer = e.Args.SingleOrDefault(a => a.StartsWith("--install-client=", StringComparison.Ordinal));
        if (installer is not null)
        {
            try
            {
                // Exactly two arguments are allowed: this switch and the archive switch.
                if (e.Args.Length != 2)
                    throw new ArgumentException("Invalid client installation arguments.");
                var principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
                if (!principal.IsInRole(WindowsBuiltInRole.Administrator))
                    throw new UnauthorizedAccessException("Windows administrator approval is required to install the game.");
                // Single throws if the archive switch is absent, and the catch below reports it;
                // [17..] strips "--client-archive=".
                var archive = e.Args.Single(a => a.StartsWith("--client-archive=", StringComparison.Ordinal))[17..];
                var package = DordeLix.Core.ClientPackage.Load(System.IO.Path.Combine(AppContext.BaseDirectory, "Bundles"));
                var window = new ClientInstallWindow(installer[17..], archive, package);
                MainWindow = window;
                // Keeps the process alive when the install window closes, so the Shutdown call
                // below decides the exit code.
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                window.Show();
                // Install returns 0 after a successful install and registration and 1 after any
                // failure or cancellation.
                var result = await window.Install();
                window.Close();
                Shutdown(result);
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "DordeLix game installation", MessageBoxButton.OK, MessageBoxImage.Warning); Shutdown(1); }
            return;
        }
        var updater = e.Args.SingleOrDefault(a => a.StartsWith("--apply-game-update=", StringComparison.Ordinal));
        var repair = e.Args.SingleOrDefault(a => a.StartsWith("--repair-game-update=", StringComparison.Ordinal));
        if (updater is not null || repair is not null || e.Args.Contains("--recover-game-update"))
        {
            try
            {
                // Requires the game-directory switch plus exactly one of apply, repair or recover;
                // for example, passing both apply and recover counts 2 and is rejected.
                if (e.Args.Length != 2 || new[] { updater is not null, repair is not null, e.Args.Contains("--recover-game-update") }.Count(x => x) != 1)
                    throw new ArgumentException("Invalid game-update helper arguments.");
                // [17..] strips "--game-directory=", leaving the folder path.
                var game = e.Args.Single(a => a.StartsWith("--game-directory=", StringComparison.Ordinal))[17..];
                var principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
                if (!principal.IsInRole(WindowsBuiltInRole.Administrator))
                    throw new UnauthorizedAccessException("Windows administrator approval is required for game updates.");
                var clientBundles = System.IO.Path.Combine(AppContext.BaseDirectory, "Bundles");
                var clientKey = System.IO.File.ReadAllText(System.IO.Path.Combine(clientBundles, "release-public.pem"));
                // The patcher keeps its working files in its own temp folder, apart from the
                // user's launcher data.
                using var patcher = new DordeLix.Core.GamePatchService(new DordeLix.Core.LauncherPaths(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "DordeLix-PatchHelper")), clientKey, new Uri("https://launcher-updates.example/"));
                // The slices strip the 20-character apply prefix or the 21-character repair
                // prefix; only repair passes elevated: true.
                if (updater is not null) await patcher.Apply(updater[20..], game, elevated: false);
                else if (repair is not null) await patcher.Apply(repair[21..], game, elevated: true);
                else await patcher.Recover(game);
                Shutdown(0);
            }
            catch (Exception ex) { MessageBox.Show(ex.Message + "\n\nRecovery backups have been kept. Keep the game closed until any interrupted update has been recovered.", "DordeLix game update", MessageBoxButton.OK, MessageBoxImage.Warning); Shutdown(1); }
            return;
        }
        var register = e.Args.SingleOrDefault(a => a.StartsWith("--register-client=", StringComparison.Ordinal));
        if (register is not null)
        {
            try
            {
                // Two arguments when --replace-registration is present, otherwise the register
                // switch alone.
                if (e.Args.Length != (e.Args.Contains("--replace-registration") ? 2 : 1))
                    throw new ArgumentException("Invalid client registration arguments.");
                // Called before any bundle or key is read.
                DordeLix.Core.GamePatchService.RequireClosed();
                var bundles = System.IO.Path.Combine(AppContext.BaseDirectory, "Bundles");
                var package = DordeLix.Core.ClientPackage.Load(bundles);
                var key = System.IO.File.ReadAllText(System.IO.Path.Combine(bundles, "release-public.pem"));
                using var patcher = new DordeLix.Core.GamePatchService(new DordeLix.Core.LauncherPaths(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "DordeLix-RegistrationHelper")), key, new Uri("https://launcher-updates.example/"));
                // [18..] strips "--register-client="; Register runs only if this verification does
                // not throw, and it receives the result.
                var update = await DordeLix.Core.ClientRegistration.VerifyRepairComponents(register[18..], package, key, patcher.Latest);
                await DordeLix.Core.ClientRegistration.Register(register[18..], package, e.Args.Contains("--replace-registration"), update, key);
                Shutdown(0);
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "DordeLix game registration", MessageBoxButton.OK, MessageBoxImage.Warning); Shutdown(1); }
            return;
        }
        // "Local\" scopes the mutex to the current session and the user name separates users;
        // initiallyOwned true makes the first launcher its owner.
        instance = new System.Threading.Mutex(true, "Local\\DordeLix-Launcher-" + Environment.UserName, out var isNew);
        if (!isNew) { MessageBox.Show("DordeLix Launcher is already open.", "DordeLix"); Shutdown(); return; }
        DispatcherUnhandledException += (_, args) =>
        {
            MessageBox.Show("The launcher could not complete that action. Your game and saved profiles have been kept.\n\n" + args.Exception.Message, "DordeLix", MessageBoxButton.OK, MessageBoxImage.Warning);
            // Marking the exception handled keeps the launcher running instead of crashing.
            args.Handled = true;
        };
        try
        {
            // Without --data-root=, root is null and goes to LauncherPaths as null; [12..] strips
            // the prefix.
            var root = e.Args.FirstOrDefault(a => a.StartsWith("--data-root=", StringComparison.Ordinal))?[12..];
            var paths = new DordeLix.Core.LauncherPaths(root);
            // [7..] strips "--page=", and the first page defaults to "Play".
            var page = e.Args.FirstOrDefault(a => a.StartsWith("--page=", StringComparison.Ordinal))?[7..] ?? "Play";
            var window = new MainWindow(paths, page);
            MainWindow = window;
            window.Show();
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "DordeLix setup", MessageBoxButton.OK, MessageBoxImage.Warning); Shutdown(1); }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Null in helper modes, so only the interactive launcher disposes a mutex here.
        instance?.Dispose();
        base.OnExit(e);
    }
}
