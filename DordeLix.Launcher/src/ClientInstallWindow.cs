/*
 * Shows a fixed-size progress window that installs the game client from an archive into a
 * destination folder and then registers it. App creates the window, shows it and awaits Install,
 * whose 0 or 1 becomes the process exit code. The Cancel button and window closing share one
 * cancellation source, and two flags coordinate them: registering stops cancellation once files
 * are in place, and finished lets the window close only after Install ends.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DordeLix.Core;

namespace DordeLix.Launcher;

public sealed class ClientInstallWindow : Window
{
    private readonly string destination, archive;
    private readonly ClientPackage package;
    /// <summary>
    /// Shared by the Cancel button, the Closing handler and the install call; Install's finally
    /// disposes it.
    /// </summary>
    private readonly CancellationTokenSource cancel = new();
    private readonly TextBlock state = new() { Text="Verifying the approved game archive…", TextWrapping=TextWrapping.Wrap, Margin=new Thickness(0,14,0,14) };
    private readonly ProgressBar progress = new() { Height=12, IsIndeterminate=true };
    private readonly Button cancelButton = new() { Content="Cancel", HorizontalAlignment=HorizontalAlignment.Right, Margin=new Thickness(0,18,0,0), Padding=new Thickness(18,7,18,7) };
    /// <summary>
    /// finished gates closing; registering stops closing from cancelling during registration.
    /// </summary>
    private bool finished, registering;

    public ClientInstallWindow(string destination, string archive, ClientPackage package)
    {
        this.destination = destination; this.archive = archive; this.package = package;
        Title = "DordeLix game installation";
        Width = 660; Height = 300; ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new SolidColorBrush(Color.FromRgb(11,24,43)); Foreground = Brushes.WhiteSmoke;
        Content = new StackPanel
        {
            Margin=new Thickness(25), Children=
            {
                new TextBlock{Text="Installing FINAL FANTASY XI", FontSize=22}, new TextBlock{Text=destination, Foreground=Brushes.LightGoldenrodYellow, TextWrapping=TextWrapping.Wrap, Margin=new Thickness(0,10,0,0)},
                state, progress, cancelButton
            }
        };
        // Disabling the button stops repeat clicks while cleanup runs.
        cancelButton.Click += (_,_) => { cancel.Cancel(); cancelButton.IsEnabled=false; state.Text="Canceling and cleaning up incomplete files…"; };
        // Closing the window cancels installation, but never while the
        // final registration/initialization steps are running.
        Closing += (_, e) => { if (!finished) { e.Cancel = true; if (!registering) { cancel.Cancel(); state.Text="Canceling and cleaning up incomplete files…"; } } };
    }

    public async Task<int> Install()
    {
        // A fresh GUID subfolder per run keeps working files from separate runs apart.
        var temp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "DordeLix-ClientHelper", Guid.NewGuid().ToString("N"));
        try
        {
            // The archive is checked before the service is created or any file is written.
            GameClientService.NoLinks(archive);
            using var service = new GameClientService(new LauncherPaths(temp), package);
            // A negative percent switches the bar to indeterminate; e.g. -1 shows a moving bar,
            // while 40 shows 40%.
            var ui = new Progress<UpdateProgress>(p => { state.Text=p.Message; progress.IsIndeterminate=p.Percent<0; if (p.Percent>=0) progress.Value=p.Percent; });
            await service.Install(destination, archive, ui, cancel.Token, GameService.IsRunning);
            // Installation has finished, so prevent the now-meaningless Cancel
            // button from racing our final registry/configuration operations.
            registering = true; cancelButton.IsEnabled=false; progress.IsIndeterminate=true;
            state.Text="Registering FFXI and PlayOnline and initializing missing 1080p settings…";
            // Any exception here also lands in the catch, but the installed files stay in place,
            // as its message says.
            await ClientRegistration.Register(destination, package);
            return 0;
        }
        catch (Exception ex)
        {
            // Cancellation gets its own message; every other failure shows the exception text plus
            // recovery advice.
            MessageBox.Show(this, ex is OperationCanceledException ? "Installation canceled. Incomplete files were cleaned up; your downloaded archive is kept." : ex.Message + "\n\nYour archive and any completed game installation have been kept. If game files are installed, return to Registry fix → Finish / repair Windows registration.", "DordeLix game installation", MessageBoxButton.OK, MessageBoxImage.Warning);
            return 1;
        }
        finally { finished=true; cancel.Dispose(); }
    }
}
