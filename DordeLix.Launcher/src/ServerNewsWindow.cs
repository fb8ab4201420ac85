/*
 * Builds a scrollable window in code that lists server announcements. Each notice becomes a
 * bordered card with its title, message, posting time, optional expiry and optional website link.
 * The offline flag only changes the subtitle text. The Gold brush and the Link style are looked up
 * in application resources, so FindResource throws if either is missing.
 */
#nullable enable
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DordeLix.Core;

namespace DordeLix.Launcher;

public sealed class ServerNewsWindow : Window
{
    public ServerNewsWindow(List<LauncherAnnouncement> notices, bool offline)
    {
        Title = "DordeLix · Server news";
        Width = 640;
        Height = 560;
        MinWidth = 380;
        MinHeight = 300;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(9, 20, 38));
        Foreground = Brushes.WhiteSmoke;
        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock { Text = "Server announcements", FontSize = 24, FontWeight = FontWeights.SemiBold, Foreground = (Brush)Application.Current.FindResource("Gold") });
        panel.Children.Add(new TextBlock { Text = offline ? "Last verified announcements · currently offline. Expiration dates still apply." : "Signed server notices · checks at startup and about every five minutes.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 18) });
        // An empty list gets a placeholder line, and the loop below then adds nothing.
        if (notices.Count == 0)
            panel.Children.Add(new TextBlock { Text = "No active announcements." });
        foreach (var notice in notices)
        {
            var item = new StackPanel();
            item.Children.Add(new TextBlock { Text = notice.Title, FontSize = 18, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            item.Children.Add(new TextBlock { Text = notice.Message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 8) });
            // Both times are shown in local time with the short general "g" pattern, and the Until
            // part appears only when ExpiresAt has a value.
            item.Children.Add(new TextBlock
            {
                Text = "Posted " + notice.PublishedAt.ToLocalTime().ToString("g") + (notice.ExpiresAt is { } until ? " · Until " + until.ToLocalTime().ToString("g") : ""),
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                Foreground = Brushes.LightSteelBlue
            });
            // A link button is added only for a non-empty URL that LauncherNews.SafeLink accepts;
            // UseShellExecute hands the URL to the operating system's default handler.
            if (!string.IsNullOrEmpty(notice.Url) && LauncherNews.SafeLink(notice.Url))
            {
                var link = new Button { Content = "Read more on the website ↗", Style = (Style)Application.Current.FindResource("Link"), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 0) };
                link.Click += (_, _) => Process.Start(new ProcessStartInfo(notice.Url) { UseShellExecute = true });
                item.Children.Add(link);
            }
            panel.Children.Add(new Border { Child = item, Padding = new Thickness(18), Margin = new Thickness(0, 0, 0, 14), BorderThickness = new Thickness(1), BorderBrush = Brushes.SlateGray, CornerRadius = new CornerRadius(5) });
        }
        // The ScrollViewer lets a long list scroll within the window's minimum size.
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }
}
