using Microsoft.Win32.SafeHandles;

namespace BriroNor.Media.Sources;

/// <summary>A raw drive, opened read-only with sharing and never written. Block devices report a length
/// of 0, so the catalog gives it.</summary>
public sealed class DeviceSource(string path, long length, IReadOnlyList<string> mountPoints) : ByteSource
{
    private readonly SafeFileHandle _device = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
    private long _bad;

    public override long Length => length;

    /// <summary>Where the disk and its partitions are mounted.</summary>
    public IReadOnlyList<string> MountPoints => mountPoints;

    /// <summary>Sectors that could not be read and were given as zeros.</summary>
    public long BadSectors => Interlocked.Read(ref _bad);

    public override int Read(long offset, byte[] buffer)
    {
        // Only whole 512-byte sectors are read, so the range is widened to sector bounds.
        long end = Math.Min(offset + buffer.Length, length), start = offset & ~511L, size = (end - start + 511) & ~511L;
        if (offset < 0 || end <= offset) return 0;
        var chunk = start == offset && size == buffer.Length ? buffer : new byte[size];
        long got = size;
        try { got = ImageFileSource.ReadFull(_device, chunk, start); }
        catch (IOException)
        {
            // Again sector by sector; a bad one reads as zeros so the scan goes on.
            for (int i = 0; i < size; i += 512)
                try { ImageFileSource.ReadFull(_device, chunk.AsSpan(i, 512), start + i); }
                catch (IOException) { chunk.AsSpan(i, 512).Clear(); Interlocked.Increment(ref _bad); }
        }
        int count = (int)Math.Clamp(got - (offset - start), 0, end - offset);
        if (chunk != buffer) Array.Copy(chunk, offset - start, buffer, 0, count);
        return count;
    }

    public override void Dispose() => _device.Dispose();
}
