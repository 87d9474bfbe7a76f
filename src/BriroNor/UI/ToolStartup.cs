/*
 * Shows a fixed-width splash with the product name and the tool's description as the main window,
 * then after 1.5 seconds swaps in the tool's window on the UI thread.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Threading;

namespace BriroNor.UI;

public static class ToolStartup
{
    /// <summary>Shows a small splash with the product's name, then the tool's window in its place.</summary>
    public static void ShowWithSplash(IClassicDesktopStyleApplicationLifetime desktop, Branding brand, Window window)
    {
        var splash = new Window
        {
            Width = 440,
            SizeToContent = SizeToContent.Height,
            SystemDecorations = SystemDecorations.BorderOnly,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            CanResize = false,
            Title = brand.FullProductName,
            Content = new StackPanel
            {
                Margin = new Thickness(28),
                Spacing = 12,
                Children =
                {
                    new TextBlock { Text = brand.FullProductName, FontSize = 24, FontWeight = FontWeight.SemiBold },
                    new TextBlock { Text = brand.Tool.Description, TextWrapping = TextWrapping.Wrap },
                },
            },
        };
        desktop.MainWindow = splash;
        DispatcherTimer.RunOnce(() =>
        {
            // The tool window becomes the main window and is shown before the splash closes, so
            // some window is always open and the closing splash is no longer the main one.
            desktop.MainWindow = window;
            window.Show();
            splash.Close();
        }, TimeSpan.FromSeconds(1.5));
    }
}
