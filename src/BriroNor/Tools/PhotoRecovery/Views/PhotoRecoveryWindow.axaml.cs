/*
 * Builds the window's item templates in code and routes the picker, dialog and relaunch buttons to
 * the view model. It also passes the photo grid's measured width back to the view model whenever
 * the grid's bounds change. Every handler reaches the view model through the DataContext cast, so
 * DataContext must be a PhotoRecoveryViewModel before any button fires or the window closes.
 */
using System;
using System.Diagnostics;
using System.IO;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using BriroNor.Tools.PhotoRecovery.ViewModels;
using BriroNor.UI.Views;

namespace BriroNor.Tools.PhotoRecovery.Views;

/// <summary>
/// The Photo Recovery tool's window (view). Code-behind is limited to view
/// concerns - wiring buttons to pickers, dialogs, the responsive grid width
/// and window lifetime.
/// </summary>
public partial class PhotoRecoveryWindow : Window
{
  /// <summary>
  /// Fails if DataContext is unset or of another type; the bounds handler below uses a type pattern
  /// instead of this cast.
  /// </summary>
  private PhotoRecoveryViewModel Vm => (PhotoRecoveryViewModel)DataContext!;

  public PhotoRecoveryWindow()
  {
    InitializeComponent();
    SourceList.ItemTemplate = new FuncDataTemplate<SourceOption>((_, _) => BuildHeader());
    TypeFilterBox.ItemTemplate = new FuncDataTemplate<TypeFilter>((_, _) => BuildLabel());
    PhotoGrid.ItemsPanel = new FuncTemplate<Panel?>(BuildListPanel);
    PhotoGrid.ItemTemplate = new FuncDataTemplate<PhotoRowVm>((_, _) => BuildPhotoRow());
    // Shutdown also runs when the window closes itself after an elevated relaunch.
    Closing += (_, _) => Vm.Shutdown();
    PhotoGrid.PropertyChanged += (_, e) =>
    {
      // The type pattern skips bounds changes raised before DataContext is set, and the width
      // check keeps an unmeasured grid from sending 0 to SetGridWidth.
      if (e.Property == BoundsProperty
        && DataContext is PhotoRecoveryViewModel vm
        && PhotoGrid.Bounds.Width > 0)
        vm.SetGridWidth(PhotoGrid.Bounds.Width);
    };
  }

  /// <summary>One photo tile: a fresh copy of the tile markup at each call.</summary>
  private static Control BuildPhotoTile() => (Control)AvaloniaXamlLoader.Load(
    new Uri("avares://PhotoRecovery/BriroNor/Tools/PhotoRecovery/Views/PhotoTile.axaml"));

  private async void OnChooseImageClick(object? sender, RoutedEventArgs e)
  {
    var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
    {
      Title = "Choose a disk image",
      AllowMultiple = false,
      FileTypeFilter = new[]
      {
        new FilePickerFileType("Disk images")
        {
          Patterns =
            new[] { "*.img", "*.dd", "*.raw", "*.bin", "*.iso", "*.001", "*.vhd" }
        },
        FilePickerFileTypes.All
      }
    });
    // A cancelled picker or a pick with no local path leaves the sources unchanged.
    if (files.Count > 0 && files[0].TryGetLocalPath() is { } path)
      Vm.AddImageFile(path);
  }

  /// <summary>
  /// Imaging a raw disk needs admin rights; relaunch this tool elevated with
  /// the same drive preselected.
  /// </summary>
  private void OnRestartAsAdminClick(object? sender, RoutedEventArgs e)
  {
    var driveId = Vm.SelectedSource?.Drive?.Id;
    try
    {
      // With a drive id X the new process receives --drive "X"; with no selected drive it starts
      // with no arguments.
      Process.Start(new ProcessStartInfo(Environment.ProcessPath!)
      {
        UseShellExecute = true,
        Verb = "runas",
        Arguments = driveId != null ? $"--drive \"{driveId}\"" : ""
      });
      // This runs only after Process.Start returns, so a declined elevation prompt keeps this
      // window open.
      Close();
    }
    catch (System.ComponentModel.Win32Exception)
    {
      // Elevation declined - stay on the window.
    }
  }

  private async void OnChooseFolderClick(object? sender, RoutedEventArgs e)
  {
    var folders = await StorageProvider.OpenFolderPickerAsync(
      new FolderPickerOpenOptions
      {
        Title = "Save the recovered photos in",
        AllowMultiple = false
      });
    // The picked folder is the parent: choosing D:\Backup sets the output to D:\Backup\Recovered
    // photos.
    if (folders.Count > 0 && folders[0].TryGetLocalPath() is { } parent)
      Vm.OutputFolder = Path.Combine(parent, "Recovered photos");
  }

  private async void OnSaveReportClick(object? sender, RoutedEventArgs e)
  {
    var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
    {
      Title = "Save report",
      SuggestedFileName = "Photo recovery report.txt",
      DefaultExtension = "txt"
    });
    // A cancelled save dialog gives null, so no file is written.
    if (file?.TryGetLocalPath() is { } path)
      await File.WriteAllTextAsync(path, Vm.BuildReport());
  }

  private async void OnLicenseClick(object? sender, RoutedEventArgs e) =>
    await new LicenseWindow(Vm.Licensing).ShowDialog(this);
}
