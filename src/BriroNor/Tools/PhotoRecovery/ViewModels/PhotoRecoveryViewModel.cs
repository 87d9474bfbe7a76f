/*
 * A step-by-step view model that finds photos on a drive or disk image and copies the chosen ones
 * to another folder. The user picks a source, then ScanAsync opens it on a worker thread and runs
 * PhotoScanner, which hands each hit to Found; a 250 ms dispatcher timer moves those hits into
 * _all on the UI thread. ShowResults builds type filters and rows of tiles sized by SetGridWidth,
 * and selection changes keep the summary and the save command current. SaveAsync checks the demo
 * licence and that the folder is not on the source before copying on a worker thread. CloseSource
 * releases the source, thumbnails and lists on rescan, going back, starting over and Shutdown.
 */
using System.Collections.ObjectModel;

using Avalonia.Media.Imaging;
using Avalonia.Threading;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using BriroNor.Core.Licensing;
using BriroNor.Media.Photos;
using BriroNor.Media.Sources;
using BriroNor.UI;
using BriroNor.UI.ViewModels;

using System.Diagnostics;

namespace BriroNor.Tools.PhotoRecovery.ViewModels;

/// <summary>The whole photo recovery tool.</summary>
public sealed partial class PhotoRecoveryViewModel : ToolShellViewModel
{
    /// <summary>
    /// The five step names given to the base match the indices used in OnStepChanged. The
    /// constructor fills Sources at once so the first page has drives to show.
    /// </summary>
    public PhotoRecoveryViewModel(Branding brand, TrialCounter? trial = null)
        : base(brand, ["Choose drive", "Scan", "Select photos", "Save", "Done"], trial)
    {
        // CanSave reads DemoUsedUp, so the Save command must be told to re-check whenever
        // licensing changes that flag.
        Licensing.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(LicensingViewModel.DemoUsedUp)) SaveCommand.NotifyCanExecuteChanged();
        };
        RefreshDrives();
    }

    /// <summary>
    /// Opened by ScanAsync and owned here; CloseSource disposes it and sets it back to null.
    /// </summary>
    private ByteSource? _source;
    private ThumbnailLoader? _thumbnails;
    /// <summary>
    /// Shared by scanning and saving: StopScan and StopSave both cancel whichever token source was
    /// created last.
    /// </summary>
    private CancellationTokenSource? _cts;
    private DispatcherTimer? _flushTimer;
    /// <summary>
    /// Set only after a successful save; OpenOutputFolder and BuildReport read it.
    /// </summary>
    private SaveResult? _result;

    /// <summary>
    /// Views bind to the five Is flags, so each change of Step must raise all of them.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSource), nameof(IsScanning), nameof(IsResults), nameof(IsSaving), nameof(IsDone))]
    public partial PhotoStep Step { get; set; } = PhotoStep.Source;

    public bool IsSource => Step == PhotoStep.Source;
    public bool IsScanning => Step == PhotoStep.Scanning;
    public bool IsResults => Step == PhotoStep.Results;
    public bool IsSaving => Step == PhotoStep.Saving;
    public bool IsDone => Step == PhotoStep.Done;

    partial void OnStepChanged(PhotoStep value)
    {
        // Index into the step names passed to the base; Done, the only step not listed, falls to
        // 4.
        HighlightStep(value switch
        {
            PhotoStep.Source => 0,
            PhotoStep.Scanning => 1,
            PhotoStep.Results => 2,
            PhotoStep.Saving => 3,
            _ => 4
        });
    }

    public ObservableCollection<SourceOption> Sources { get; } = [];

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ScanCommand))]
    [NotifyPropertyChangedFor(nameof(SystemDriveNote))]
    public partial SourceOption? SelectedSource { get; set; }

    [ObservableProperty] public partial string? SourceError { get; set; }
    [ObservableProperty] public partial bool NeedsAdministrator { get; set; }

    [ObservableProperty] public partial bool SkipSmall { get; set; } = true;

    public string? SystemDriveNote => SelectedSource?.IsSystem == true
        ? "This is the Windows drive. Windows writes to it all the time, so stop using the PC as much as you can and save the photos to another drive."
        : null;

    [RelayCommand]
    private void RefreshDrives()
    {
        // Keeps the selected drive selected after a refresh if it is still listed. Clearing also
        // drops any disk image entries added by AddImageFile, because only drives are added back.
        var keep = SelectedSource?.Drive?.Id;
        Sources.Clear();
        foreach (var drive in DriveCatalog.List())
        {
            Sources.Add(new SourceOption
            {
                Title = drive.Title,
                Details = drive.Details,
                Drive = drive,
                IconKey = drive.Kind == DriveKind.Logical ? "Database"
                        : drive.Details.StartsWith("Removable") ? "SdCard" : "Drive"
            });
        }
        // If the drive is gone, the selection becomes null, which disables Scan through CanScan.
        SelectedSource = Sources.FirstOrDefault(s => s.Drive?.Id == keep);
    }

    public void AddImageFile(string path)
    {
        // Image options carry ImagePath instead of Drive; an unreadable file shows a size of 0
        // through SafeLength.
        var option = new SourceOption
        {
            Title = Path.GetFileName(path),
            ImagePath = path,
            IconKey = "File",
            Details = "Disk image · " + Format.Size(SafeLength(path))
        };
        Sources.Add(option);
        SelectedSource = option;
    }

    public void SelectDrive(string id)
    {
        // The Id match ignores case; when nothing matches, the selection is cleared.
        SelectedSource = Sources.FirstOrDefault(
            s => string.Equals(s.Drive?.Id, id, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns 0 instead of throwing, so an unreadable image can still be listed and fail later at
    /// Open.
    /// </summary>
    private static long SafeLength(string path)
    {
        try { return new FileInfo(path).Length; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return 0; }
    }

    public string ScanTitle => SelectedSource?.Title ?? "";

    [ObservableProperty] public partial double ScanPercent { get; set; }
    [ObservableProperty] public partial string ScanStatus { get; set; } = "";
    [ObservableProperty] public partial string ScanTimes { get; set; } = "";
    [ObservableProperty] public partial int FoundCount { get; set; }
    [ObservableProperty] public partial string FoundByType { get; set; } = "";

    private bool CanScan() => SelectedSource is not null;

    [RelayCommand(CanExecute = nameof(CanScan))]
    private async Task ScanAsync()
    {
        // Any earlier scan is cancelled and its source released before a new one is opened.
        SourceError = null;
        NeedsAdministrator = false;
        CloseSource();

        // Taken once, because SelectedSource can change while Open runs on the worker.
        var picked = SelectedSource!;
        try
        {
            // Opening can block, so it runs off the UI thread. On either failure below, Step stays
            // on Source and _source stays null.
            _source = await Task.Run(picked.Open);
        }
        catch (UnauthorizedAccessException)
        {
            NeedsAdministrator = true;
            SourceError = "Windows needs your permission to read this drive. " +
                "Restart the program as administrator, then choose the drive again.";
            return;
        }
        catch (Exception ex) when (ex is IOException or PlatformNotSupportedException)
        {
            SourceError = "The drive could not be opened: " + ex.Message;
            return;
        }

        // A fresh loader tied to this source; the previous one was disposed in CloseSource.
        _thumbnails = new ThumbnailLoader(_source);
        _all.Clear();
        FoundCount = 0;
        FoundByType = "";
        ScanPercent = 0;
        ScanStatus = "Starting…";
        ScanTimes = "";
        // ScanTitle is computed, so its change has to be raised by hand.
        OnPropertyChanged(nameof(ScanTitle));
        Step = PhotoStep.Scanning;

        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _clock = Stopwatch.StartNew();

        // Found photos are batched so a long scan does not freeze the window.
        _flushTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(250), DispatcherPriority.Background,
            (_, _) => FlushFound());
        _flushTimer.Start();

        // A local copy, so the worker does not read the field that CloseSource may set to null.
        var source = _source;
        // With SkipSmall on, the minimum is 8 * 1024 = 8192; off, nothing is skipped.
        var options = new PhotoScanOptions { MinimumSize = SkipSmall ? 8 * 1024 : 0 };
        // Progress is created on the UI thread, so OnScanProgress runs there and may set bound
        // properties.
        var progress = new Progress<ScanProgress>(OnScanProgress);
        try
        {
            // Cancellation ends the scan normally, and a read error only sets SourceError; either
            // way the photos found so far go on to the results.
            await Task.Run(() => new PhotoScanner(source, options).Scan(Found, progress, ct), ct);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SourceError = "Reading the drive failed: " + ex.Message;
        }
        // The timer stops first and one last flush picks up hits added after its final tick, so
        // none are lost before ShowResults.
        _flushTimer.Stop();
        FlushFound();
        ShowResults();
    }

    private void Found(FoundPhoto photo)
    {
        // Called from the scanner's worker thread, so it only touches the lock-guarded buffer.
        lock (_pendingLock) _pending.Add(photo);
    }

    /// <summary>
    /// _all is the UI-side list and is changed only on the UI thread; _pending is the handoff
    /// buffer between the threads.
    /// </summary>
    private readonly List<PhotoItemVm> _all = [];
    private readonly List<FoundPhoto> _pending = [];
    private readonly object _pendingLock = new();

    private void FlushFound()
    {
        List<FoundPhoto> batch;
        lock (_pendingLock)
        {
            if (_pending.Count == 0) return;
            // The copy and clear happen inside the lock, so the scanner waits only for the copy
            // and not while items are built.
            batch = new List<FoundPhoto>(_pending);
            _pending.Clear();
        }
        // _thumbnails is set before the timer starts. After CloseSource, _pending is empty, so a
        // late tick returns before reaching this line.
        foreach (var photo in batch) _all.Add(new PhotoItemVm(photo, _thumbnails!));

        FoundCount = _all.Count;
        // Most common type first; the scan keeps going, so the counts grow live.
        FoundByType = string.Join("   ", _all.GroupBy(i => i.Kind)
            .OrderByDescending(g => g.Count()).Select(g => $"{g.Key} {g.Count():N0}"));
    }

    private Stopwatch _clock = new();

    private void OnScanProgress(ScanProgress p)
    {
        // An unknown or zero total is skipped, which also avoids dividing by zero.
        if (p.BytesTotal <= 0) return;
        // For example, 50 of 200 scanned gives 25.
        ScanPercent = 100.0 * p.BytesScanned / p.BytesTotal;
        ScanStatus = $"{Format.Size(p.BytesScanned)} of {Format.Size(p.BytesTotal)} scanned";

        // The estimate assumes the rate so far: after 10 s with 1 of 4 units read, 10 / 1 * 3
        // gives about 30 s left.
        var elapsed = _clock.Elapsed;
        // The first seconds read fast cache and would size the estimate to nothing.
        var left = p.BytesScanned > 0 && p.BytesScanned < p.BytesTotal && elapsed.TotalSeconds > 3
            ? " · about " + Format.Duration(TimeSpan.FromSeconds(elapsed.TotalSeconds
                / p.BytesScanned * (p.BytesTotal - p.BytesScanned))) + " left"
            : "";
        ScanTimes = "Elapsed " + Format.Duration(elapsed) + left;
    }

    [RelayCommand]
    private void StopScan() => _cts?.Cancel();

    /// <summary>
    /// Computed, so ShowResults raises its change.
    /// </summary>
    public bool HasResults => _all.Count > 0;

    [ObservableProperty]
    public partial double TileWidth { get; set; } = 128;

    /// <summary>
    /// Always 24 more than the width; OnTileWidthChanged raises the change.
    /// </summary>
    public double TileHeight => TileWidth + 24;

    public void SetGridWidth(double width)
    {
        const double minTile = 128, gap = 8, padding = 22;
        // For a width of 1000: (1000 - 22 + 8) / 136 = 7.25, so 7 columns, and the tile is
        // floor((1000 - 22 - 48) / 7) = 132. It is clamped to 1 to 12 columns, so very narrow
        // widths get one tile narrower than 128.
        int columns = Math.Clamp((int)((width - padding + gap) / (minTile + gap)), 1, 12);
        TileWidth = Math.Floor((width - padding - gap * (columns - 1)) / columns);
        // A width change alone only resizes the tiles; the rows are rebuilt only when the column
        // count changes.
        if (columns == Columns) return;
        Columns = columns;
        // Outside Results there are no rows to rebuild; ShowResults builds them through the
        // filter.
        if (Step == PhotoStep.Results) BuildRows();
    }

    /// <summary>
    /// Stays at 4 until SetGridWidth is first called.
    /// </summary>
    private int Columns { get; set; } = 4;

    private void ShowResults()
    {
        ResultsTitle = _all.Count == 0
            ? "No photos were found"
            : Format.Plural(_all.Count, "photo") + " found";
        // Each item reports its selection changes, so the summary text and GoToSave stay current.
        foreach (var item in _all)
            item.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(PhotoItemVm.IsSelected)) UpdateSelection();
            };

        Filters.Clear();
        // The first entry has a null Kind and means all types; the others follow, most common type
        // first.
        Filters.Add(new TypeFilter(null, $"All types ({_all.Count:N0})"));
        foreach (var group in _all.GroupBy(i => i.Kind).OrderByDescending(g => g.Count()))
            Filters.Add(new TypeFilter(group.Key, $"{group.Key} ({group.Count():N0})"));
        // Choosing the first filter runs OnSelectedFilterChanged, which builds Rows for the new
        // results.
        SelectedFilter = Filters[0];

        OnPropertyChanged(nameof(HasResults));
        UpdateSelection();
        Step = PhotoStep.Results;
    }

    private IEnumerable<PhotoItemVm> Visible
    {
        get
        {
            var kind = SelectedFilter?.Kind;
            // A lazy query, evaluated again on each enumeration so it follows the current filter.
            return kind is null ? _all : _all.Where(i => i.Kind == kind);
        }
    }

    [ObservableProperty] public partial string SelectionText { get; set; } = "";
    [ObservableProperty] public partial string ResultsTitle { get; set; } = "";
    [ObservableProperty] public partial string OutputFolder { get; set; } = "";

    /// <summary>Rows in the gallery list: one list item holds a whole row of
    /// tiles.</summary>
    public ObservableCollection<PhotoRowVm> Rows { get; } = [];

    public ObservableCollection<TypeFilter> Filters { get; } = [];

    [ObservableProperty] public partial TypeFilter? SelectedFilter { get; set; }

    [ObservableProperty] public partial PhotoItemVm? Current { get; set; }

    [ObservableProperty] public partial Bitmap? CurrentPreview { get; set; }

    /// <summary>One preview; dispose the old bitmap so the decoded pixels go.</summary>
    async partial void OnCurrentChanged(PhotoItemVm? value)
    {
        // The preview is cleared before disposal so the view never holds a disposed bitmap.
        var old = CurrentPreview;
        CurrentPreview = null;
        old?.Dispose();
        if (value is null || _thumbnails is null) return;
        // The await lets Current move on; a preview that arrives for a photo no longer shown, or
        // for one whose preview an earlier load has already set, is disposed here.
        var preview = await _thumbnails.LoadPreviewAsync(value.Photo);
        if (Current == value && CurrentPreview is null) CurrentPreview = preview;
        else preview?.Dispose();
    }

    partial void OnSelectedFilterChanged(TypeFilter? value)
    {
        BuildRows();
    }

    partial void OnTileWidthChanged(double value) => OnPropertyChanged(nameof(TileHeight));

    private void BuildRows()
    {
        var current = Current;
        Rows.Clear();
        var visible = Visible.ToList();
        for (int skip = 0; skip < visible.Count; skip += Columns)
            Rows.Add(new PhotoRowVm(visible.Skip(skip).Take(Columns).ToList()));
        // Keeps the shown photo if the filter still includes it, otherwise shows the first visible
        // one, or none when the list is empty.
        Current = current is not null && visible.Contains(current)
            ? current : visible.FirstOrDefault();
    }

    [RelayCommand]
    private void ShowPhoto(PhotoItemVm? item) => Current = item;

    [RelayCommand]
    private void SelectAll() { foreach (var i in Visible) i.IsSelected = true; }

    [RelayCommand]
    private void SelectNone() { foreach (var i in Visible) i.IsSelected = false; }

    private void UpdateSelection()
    {
        // Counts across all items, not only the visible ones, so hidden selections are still
        // saved.
        var selected = _all.Where(i => i.IsSelected).ToList();
        long bytes = selected.Sum(i => i.Photo.Length);
        SelectionText = $"{selected.Count:N0} of {_all.Count:N0} selected · {Format.Size(bytes)}";
        GoToSaveCommand.NotifyCanExecuteChanged();
    }

    private bool HasSelection() => _all.Any(i => i.IsSelected);

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void GoToSave()
    {
        // Proposes a folder when none is set or the current one is on the source drive.
        if (string.IsNullOrEmpty(OutputFolder) || PhotoSaver.IsOnSource(_source, OutputFolder))
            OutputFolder = SuggestFolder();
        // Refreshes the demo state so CanSave reflects it on the save page.
        Licensing.RefreshDemo();
        SaveError = null;
        Step = PhotoStep.Saving;
    }

    [RelayCommand]
    private void Back()
    {
        switch (Step)
        {
            // Going back from results closes the source, so the scan has to be run again.
            case PhotoStep.Results:
                CloseSource();
                Step = PhotoStep.Source;
                break;
            case PhotoStep.Saving:
                // Back is ignored while files are being copied.
                if (!IsSavingNow) Step = PhotoStep.Results;
                break;
        }
    }

    private string SuggestFolder()
    {
        // Pictures folder first.
        string pictures = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
        // Tries Pictures first, then ready fixed or removable drive roots, and takes the first
        // that is not on the source. It returns empty when none qualifies.
        string root = new[] { pictures }
            .Concat(DriveInfo.GetDrives()
                .Where(d => d.IsReady && d.DriveType is DriveType.Fixed or DriveType.Removable)
                .Select(d => d.RootDirectory.FullName))
            .FirstOrDefault(c => !PhotoSaver.IsOnSource(_source, c)) ?? "";
        return root.Length == 0 ? "" : Path.Combine(root, "Recovered photos");
    }

    [ObservableProperty] public partial string? SaveError { get; set; }
    [ObservableProperty] public partial double SavePercent { get; set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    public partial bool IsSavingNow { get; set; }

    private bool CanSave() => !Licensing.DemoUsedUp && !IsSavingNow;

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync()
    {
        SaveError = null;
        // Checked again because the demo may have been used up since GoToSave; in that case it
        // returns without a message.
        Licensing.RefreshDemo();
        if (Licensing.DemoUsedUp || _source is null) return;

        if (string.IsNullOrWhiteSpace(OutputFolder))
        {
            SaveError = "Choose a folder on another drive.";
            return;
        }
        string folder;
        // The path is made absolute before the source check, so a relative folder is judged by its
        // real location.
        try { folder = Path.GetFullPath(OutputFolder); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
        { SaveError = "The folder name is not valid."; return; }
        if (PhotoSaver.IsOnSource(_source, folder))
        {
            SaveError = "Choose a folder on another drive. Saving to the drive you are " +
                "recovering from could overwrite the lost photos.";
            return;
        }

        // A snapshot, so selection changes during the copy do not affect it.
        var photos = _all.Where(i => i.IsSelected).Select(i => i.Photo).ToList();
        // Read before saving, so the save counts as a demo save according to the state at the
        // start.
        bool free = Licensing.IsDemo;

        IsSavingNow = true;
        SavePercent = 0;
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        var progress = new Progress<(int Done, int Total)>(p =>
            SavePercent = 100.0 * p.Done / Math.Max(1, p.Total));
        var source = _source;

        try
        {
            _result = await Task.Run(() => PhotoSaver.Save(source, photos, folder,
                Licensing.ItemLimit, progress, ct), ct);

            // Only a completed save is recorded; a cancelled or failed one is not counted as a
            // demo use.
            if (free) Licensing.RecordDemoSave();
            ShowResult(_result);
            Step = PhotoStep.Done;
        }
        catch (OperationCanceledException)
        {
            // Step stays on Saving, so the user can retry or go back.
            SaveError = "Stopped. The photos saved so far are kept in the folder.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SaveError = "Saving failed: " + ex.Message;
        }
        finally
        {
            // Runs on every exit, so Save and Back work again after errors.
            IsSavingNow = false;
        }
    }

    [RelayCommand]
    private void StopSave() => _cts?.Cancel();

    [ObservableProperty] public partial string ResultText { get; set; } = "";
    [ObservableProperty] public partial bool ResultLimited { get; set; }
    [ObservableProperty] public partial string ResultLimitText { get; set; } = "";

    private void ShowResult(SaveResult r)
    {
        var done = new System.Text.StringBuilder();
        done.AppendLine($"{Format.Plural(r.Saved, "photo")} saved ({Format.Size(r.Bytes)}).");
        if (r.Failed > 0)
            done.AppendLine($"{Format.Plural(r.Failed, "photo")} could not be read from the drive (see the report).");
        // Bad sectors are only reported for device sources.
        if (_source is DeviceSource dev && dev.BadSectors > 0)
            done.AppendLine($"The drive has {Format.Plural(dev.BadSectors, "unreadable sector")}; " +
                "copy what matters soon, the drive may be failing.");
        // TrimEnd drops the final line break that AppendLine adds.
        ResultText = done.ToString().TrimEnd();

        // The limit text is always built; ResultLimited tells whether it applies.
        ResultLimited = r.SkippedByLimit > 0;
        ResultLimitText = $"Free demo: {Format.Plural(r.SkippedByLimit, "more photo")} " +
            $"{Format.Were(r.SkippedByLimit)} not saved. {Licensing.FreeSavesText} " +
            "Buy the full version to save them all.";
    }

    [RelayCommand]
    private void OpenOutputFolder()
    { if (_result is not null) Shell.Open(_result.Folder); }

    [RelayCommand]
    private void StartOver()
    {
        CloseSource();
        // Clearing the result also removes the save section from BuildReport.
        _result = null;
        Step = PhotoStep.Source;
    }

    public string BuildReport()
    {
        var report = new System.Text.StringBuilder();
        report.AppendLine($"{Brand.FullProductName} report  {DateTime.Now:yyyy-MM-dd HH:mm}");
        report.AppendLine($"Source: {ScanTitle}");
        // Uses the type counts from the last flush and the current title, so a report after
        // StartOver shows an empty source.
        report.AppendLine($"Found: {Format.Plural(_all.Count, "photo")} ({FoundByType})");
        if (_result is { } r)
        {
            report.AppendLine($"Saved to: {r.Folder}");
            report.AppendLine(ResultText);
            foreach (string warning in r.Warnings) report.AppendLine("  - " + warning);
        }
        return report.ToString();
    }

    private void CloseSource()
    {
        // The token is cancelled before the source is disposed, so a running worker is told to
        // stop. Setting Current to null also disposes the preview through OnCurrentChanged.
        _cts?.Cancel();
        _flushTimer?.Stop();
        Rows.Clear();
        Filters.Clear();
        Current = null;
        _all.Clear();
        // Locked because the scanner thread may still be adding hits.
        lock (_pendingLock) _pending.Clear();
        _thumbnails?.Dispose();
        _thumbnails = null;
        _source?.Dispose();
        _source = null;
    }

    /// <summary>
    /// Releases the same resources as CloseSource; afterwards a new scan must open the source
    /// again.
    /// </summary>
    public void Shutdown() => CloseSource();
}
