using System.Runtime.CompilerServices;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using BriroNor.Media.Photos;
using BriroNor.Media.Sources;

namespace BriroNor.Tools.PhotoRecovery.ViewModels;

/// <summary>A source option: a detected volume or a raw image file.</summary>
public sealed class SourceOption
{
    public required string Title { get; init; }
    public required string Details { get; init; }
    public required string IconKey { get; init; }
    public DriveEntry? Drive { get; init; }
    public string? ImagePath { get; init; }
    /// <summary>
    /// A missing drive counts as not a system volume.
    /// </summary>
    public bool IsSystem => Drive?.IsSystem == true;

    public Geometry? IconData => BriroNor.UI.BrandTheme.Icon(IconKey);

    /// <summary>
    /// A detected drive is opened first; otherwise ImagePath must be set, or the image source
    /// receives null.
    /// </summary>
    public ByteSource Open() => Drive?.Open() ?? new ImageFileSource(ImagePath!);
}

/// <summary>A type filter option: a kind key and its display label.</summary>
public sealed record TypeFilter(string Kind, string Label);

/// <summary>One recovered photo's view-model: stats plus a decoded thumbnail.</summary>
public sealed partial class PhotoItemVm(FoundPhoto photo, ThumbnailLoader loader)
    : ObservableObject
{
    private readonly ThumbnailLoader _loader = loader;
    private Bitmap? _thumbnail;
    internal bool Requested;

    /// <summary>Photos are selected-for-recovery by default; clear a box to skip one.</summary>
    [ObservableProperty]
    private bool _isSelected = true;

    public FoundPhoto Photo { get; } = photo;

    /// <summary>Upper-case type label (e.g. "JPG" for .jpg).</summary>
    public string Kind => Photo.Extension.TrimStart('.').ToUpperInvariant();

    /// <summary>Formatted file size for the tile caption.</summary>
    public string SizeText => BriroNor.UI.Format.Size(Photo.Length);

    /// <summary>Pixel dimensions + size caption, or size alone when undetected.</summary>
    public string Caption => Photo.Dimensions.Length > 0
        ? $"{Photo.Dimensions} · {SizeText}"
        : SizeText;

    /// <summary>Capture time for a tooltip/detail line.</summary>
    public string DateText => Photo.Taken is { } taken ? taken.ToString("dd MMM yyyy HH:mm") : "";

    /// <summary>Decoded preview; null while loading or when the container is undecodable.</summary>
    public Bitmap? Thumbnail
    {
        get
        {
            // The getter starts loading lazily, so only tiles the grid actually binds trigger a
            // decode; Requested keeps repeated reads from queuing the same photo twice, and
            // undecodable containers never queue at all.
            if (_thumbnail is null && !Requested && CanShowPicture)
            {
                _loader.Request(this);
            }
            return _thumbnail;
        }
        // SetProperty raises change notification so the bound Image picks up the bitmap once it is
        // assigned.
        internal set => SetProperty(ref _thumbnail, value);
    }

    /// <summary>The preview engine can render this container.</summary>
    public bool CanShowPicture => ThumbnailLoader.CanDecode(Photo.Extension);
}

/// <summary>One grid row of photo tiles.</summary>
public sealed class PhotoRowVm(IReadOnlyList<PhotoItemVm> items)
{
    public IReadOnlyList<PhotoItemVm> Items { get; } = items;
}
