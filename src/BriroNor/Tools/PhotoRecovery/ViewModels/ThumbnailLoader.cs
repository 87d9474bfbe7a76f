/*
 * Decodes found photos from a byte source into bitmaps: 220-wide thumbnails and 900-wide previews.
 * Request decodes off-thread, attaches the bitmap and appends the item to a list capped at 300,
 * evicting from its front. Eviction clears the item and queues bitmap disposal on the UI
 * dispatcher, and Dispose flags pending requests to drop their results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BriroNor.Media.Photos;
using System.IO;
using BriroNor.Media.Sources;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace BriroNor.Tools.PhotoRecovery.ViewModels;

public sealed class ThumbnailLoader : IDisposable
{
    private const int Capacity = 300;
    private const long MaxDecodeBytes = 64L * 1024 * 1024;
    private readonly ByteSource _source;
    /// <summary>
    /// At most three requests decode at once; the rest wait here.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(3);
    private readonly LinkedList<PhotoItemVm> _loaded = [];
    private bool _disposed;
    public ThumbnailLoader(ByteSource source) => _source = source;

    public static bool CanDecode(string extension)
        => extension is ".jpg" or ".png" or ".gif" or ".bmp" or ".webp";

    internal async void Request(PhotoItemVm item)
    {
        item.Requested = true;
        await _gate.WaitAsync();
        try
        {
            if (_disposed) return;
            var bmp = await Task.Run(() => Decode(item.Photo, 220));
            // Disposal can happen during the wait or the decode, so a finished bitmap is then
            // released instead of attached.
            if (bmp is null || _disposed)
            {
                bmp?.Dispose();
                return;
            }
            item.Thumbnail = bmp;
            // Items are appended in load order, so the front of the list is the oldest thumbnail.
            _loaded.AddLast(item);
            while (_loaded.Count > Capacity) Evict(_loaded.First!.Value);
        }
        finally { _gate.Release(); }
    }

    public Task<Bitmap?> LoadPreviewAsync(FoundPhoto photo)
        => Task.Run(() => Decode(photo, 900));

    private Bitmap? Decode(FoundPhoto photo, int width)
    {
        if (!CanDecode(photo.Extension) || photo.Length > MaxDecodeBytes) return null;
        try
        {
            var bytes = new byte[photo.Length];
            if (_source.Read(photo.Offset, bytes) != bytes.Length) return null;
            using var ms = new MemoryStream(bytes);
            // A known width already under the target, e.g. 150 against 220, is decoded at full
            // size rather than scaled up; zero means unknown and is scaled.
            return photo.Width > 0 && photo.Width < width
                ? new Bitmap(ms)
                : Bitmap.DecodeToWidth(ms, width, BitmapInterpolationMode.MediumQuality);
        }
        catch { return null; }
    }

    private void Evict(PhotoItemVm item)
    {
        _loaded.Remove(item);
        var bitmap = item.Thumbnail;
        item.Thumbnail = null;
        // Clearing Requested lets the item be loaded again later.
        item.Requested = false;
        Dispatcher.UIThread.Post(() => bitmap?.Dispose(), DispatcherPriority.Background);
    }

    public void Dispose()
    {
        _disposed = true;
        foreach (var item in _loaded.ToList()) Evict(item);
    }
}
