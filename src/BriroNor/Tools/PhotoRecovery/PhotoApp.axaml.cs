/*
 * Starts the photo recovery desktop app: once the XAML is loaded, it applies the tool's branding,
 * builds the view model, lets the command line preselect a drive or one existing image file, and
 * shows the main window through a splash screen.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using BriroNor.Tools.PhotoRecovery.ViewModels;
using BriroNor.Tools.PhotoRecovery.Views;
using BriroNor.UI;

namespace BriroNor.Tools.PhotoRecovery;

public class PhotoApp : Avalonia.Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        var brand = Branding.Load(PhotoTool.Info);
        BrandTheme.Apply(this, brand);
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Args can be null, so an empty array keeps the length checks below valid.
            var args = desktop.Args ?? [];
            var viewModel = new PhotoRecoveryViewModel(brand, null);
            if (args.Length >= 2 && args[0] == "--drive")
                // "--drive <root>" opens the app on that drive
                viewModel.SelectDrive(args[1]);
            else if (args.Length == 1 && System.IO.File.Exists(args[0]))
                // an image file opens the app on it
                viewModel.AddImageFile(args[0]);
            ToolStartup.ShowWithSplash(desktop, brand, new PhotoRecoveryWindow { DataContext = viewModel });
        }
        base.OnFrameworkInitializationCompleted();
    }
}
