/*
 * Drives the photo tool's view model and window under Avalonia's headless platform. Each test
 * writes a disk image into its own temp folder, adds it as a source, then runs the scan, filter
 * and save commands while checking controls and view-model state. The assembly attribute makes
 * TestApp the app for every AvaloniaFact. The demo counter lives in the same temp folder, so
 * Dispose removes it along with the image and any saved files.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BriroNor.Core.Licensing;
using BriroNor.Tools.PhotoRecovery;
using BriroNor.Tools.PhotoRecovery.ViewModels;
using BriroNor.Tools.PhotoRecovery.Views;
using BriroNor.UI;
using Xunit;
using static PhotoRecovery.Tests.TestPhotos;

[assembly: AvaloniaTestApplication(typeof(PhotoRecovery.Tests.TestApp))]

namespace PhotoRecovery.Tests;

public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<PhotoApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>The tool's jobs, through its view model and window as PhotoApp joins them.</summary>
public sealed class PhotoRecoveryWindowTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder and counter.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("photo-recovery-").FullName;
    private readonly TrialCounter _trial;
    private readonly PhotoRecoveryViewModel _vm;

    public PhotoRecoveryWindowTests()
    {
        _trial = new TrialCounter(Path.Combine(_dir, "demo-saves"));
        _vm = new PhotoRecoveryViewModel(Branding.Load(PhotoTool.Info), _trial);
    }

    public void Dispose()
    {
        _vm.Shutdown();
        Directory.Delete(_dir, true);
    }

    /// <summary>A disk image with the photos at sector starts among junk; the tool is opened on it.</summary>
    private void OpenImage(params byte[][] photos)
    {
        string path = Path.Combine(_dir, "disk.img");
        // Place puts each photo at a sector start among junk bytes, so the scan has to find them
        // by their content.
        File.WriteAllBytes(path, Place(photos).Disk);
        _vm.AddImageFile(path);
    }

    /// <summary>
    /// A JPEG with the shared table and scan segments and a zero body of size bytes, so the file is
    /// a little longer than size.
    /// </summary>
    private static byte[] Jpeg(int width, int height, int size) => TestPhotos.Jpeg(0xC0, width, height, Dht, Sos, new byte[size]);

    [AvaloniaFact]
    public void Window_opens_on_the_sources()
    {
        OpenImage(Jpeg(40, 30, 3000));
        var window = new PhotoRecoveryWindow { DataContext = _vm };
        window.Show();
        // RunJobs runs the queued UI work, so bindings and layout are done before controls are
        // checked.
        Dispatcher.UIThread.RunJobs();

        Assert.Equal("BriroNor Photo Recovery", window.Title);
        Assert.True(_vm.IsSource);
        Assert.True(_vm.Steps[0].IsCurrent);
        var list = window.FindControl<ListBox>("SourceList")!;
        Assert.Equal(_vm.Sources.Count, list.ItemCount);
        // The image just added is the last source and is expected to be selected.
        Assert.Same(_vm.Sources[^1], list.SelectedItem);
        // The image's row shows its name, its details and its icon.
        var row = list.ContainerFromIndex(list.ItemCount - 1)!;
        var texts = row.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains("disk.img", texts);
        Assert.Contains(_vm.Sources[^1].Details, texts);
        Assert.NotNull(row.GetVisualDescendants().OfType<PathIcon>().Single().Data);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Scan_of_a_disk_image_shows_its_photos_by_type()
    {
        OpenImage(Jpeg(40, 30, 3000), Png(64, 48, 9000), Jpeg(800, 600, 12000));
        var window = new PhotoRecoveryWindow { DataContext = _vm };
        window.Show();
        // With SkipSmall off, the 3000-byte JPEG under the 8 KB cut is still found.
        _vm.SkipSmall = false;
        await _vm.ScanCommand.ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();

        Assert.True(_vm.IsResults);
        Assert.Equal(3, _vm.FoundCount);
        Assert.Equal("3 photos found", _vm.ResultsTitle);
        // The first filter covers all types; one filter per type follows, each with its count.
        Assert.Equal(["All types (3)", "JPG (2)", "PNG (1)"], _vm.Filters.Select(f => f.Label));
        var tiles = window.GetVisualDescendants().OfType<Button>().Where(b => b.Classes.Contains("tile")).ToList();
        Assert.Equal(3, tiles.Count);
        Assert.Equal(_vm.TileWidth, tiles[0].Width);

        // A tile's click shows that photo; the filter keeps the rows to one type.
        tiles[2].Command!.Execute(tiles[2].CommandParameter);
        // The third tile is the 800×600 JPEG whose body is 12000 bytes, just under 12 KB, so its
        // caption reads 11.x.
        Assert.StartsWith("800 × 600 · 11.", _vm.Current!.Caption);
        _vm.SelectedFilter = _vm.Filters[2];
        // With the PNG filter only one tile is left, and the current photo moves to it.
        Assert.Equal("PNG", _vm.Rows.SelectMany(r => r.Items).Single().Kind);
        Assert.Equal("PNG", _vm.Current!.Kind);

        // Skipping small pictures drops the one under 8 KB.
        _vm.StartOverCommand.Execute(null);
        OpenImage(Jpeg(40, 30, 3000), Png(64, 48, 9000));
        _vm.SkipSmall = true;
        await _vm.ScanCommand.ExecuteAsync(null);
        // Only the PNG passes the size cut, so it is the first type filter after the all-types
        // one.
        Assert.Equal("PNG", _vm.Filters[1].Kind);
        Assert.Equal(1, _vm.FoundCount);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Save_writes_the_selected_photos_and_the_demo_keeps_its_limits()
    {
        // Photos grow from 9700 bytes upward, so all are over 8 KB and none is skipped as small.
        var photos = Enumerable.Range(1, 27).Select(i => Jpeg(100 + i, 80, 9000 + i * 700)).ToList();
        OpenImage([.. photos]);
        await _vm.ScanCommand.ExecuteAsync(null);
        _vm.Rows[0].Items[1].IsSelected = false;
        Assert.StartsWith("26 of 27 selected", _vm.SelectionText);
        _vm.GoToSaveCommand.Execute(null);
        Assert.True(_vm.IsSaving);

        // An empty folder is refused before anything is written, so no demo save is counted.
        _vm.OutputFolder = "";
        await _vm.SaveCommand.ExecuteAsync(null);
        Assert.Equal("Choose a folder on another drive.", _vm.SaveError);
        Assert.Equal(0, _trial.Used);

        string folder = Path.Combine(_dir, "saved");
        _vm.OutputFolder = folder;
        await _vm.SaveCommand.ExecuteAsync(null);
        Assert.True(_vm.IsDone);
        var saved = Directory.GetFiles(folder).Order().Select(File.ReadAllBytes).ToList();
        // Sorted by name, the files match the photos in order without the deselected one, but only
        // the first 25 of the 26 selected, because the demo limit holds back one.
        Assert.Equal(photos.Where((_, i) => i != 1).Take(25), saved);
        Assert.True(_vm.ResultLimited);
        // This save used one of the three free saves.
        Assert.StartsWith("Free demo: 1 more photo was not saved. 2 of 3 free saves left.", _vm.ResultLimitText);
        Assert.Contains("Saved to: " + folder, _vm.BuildReport());

        // With no free save left, saving can't start.
        _trial.Record();
        _trial.Record();
        _vm.Licensing.RefreshDemo();
        Assert.False(_vm.SaveCommand.CanExecute(null));
    }
}
