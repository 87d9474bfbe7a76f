namespace BriroNor.Media.Photos;

/// <summary>A photo found on a source: where it lies and what it is.</summary>
public sealed record FoundPhoto(long Offset, long Length, string Extension, int Width = 0, int Height = 0,
    DateTime? Taken = null)
{
    public string Dimensions => Width > 0 && Height > 0 ? $"{Width} × {Height}" : "";
}

public sealed class PhotoScanOptions
{
    /// <summary>Photos shorter than this many bytes are not reported.</summary>
    public long MinimumSize { get; init; }
}

public readonly record struct ScanProgress(long BytesScanned, long BytesTotal);
