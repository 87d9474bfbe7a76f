using Microsoft.Win32.SafeHandles;

namespace BriroNor.Media.Sources;

/// <summary>A disk image file, opened read-only.</summary>
public sealed class ImageFileSource(string path) : ByteSource
{
    private readonly SafeFileHandle _file = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

    public override long Length => RandomAccess.GetLength(_file);

    public override int Read(long offset, byte[] buffer) => ReadFull(_file, buffer, offset);

    /// <summary>Reads until the span is full or the end; safe from several threads at once.</summary>
    internal static int ReadFull(SafeFileHandle file, Span<byte> span, long offset)
    {
        int done = 0, n;
        while (done < span.Length && (n = RandomAccess.Read(file, span[done..], offset + done)) > 0) done += n;
        return done;
    }

    public override void Dispose() => _file.Dispose();
}
