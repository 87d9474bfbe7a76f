namespace BriroNor.Media.Sources;

/// <summary>Something read byte by byte: a disk image file or a raw drive.</summary>
public abstract class ByteSource : IDisposable
{
    public abstract long Length { get; }

    /// <summary>Reads at offset into the buffer; the count is short only at the end of the source.</summary>
    public abstract int Read(long offset, byte[] buffer);

    public virtual void Dispose() { }
}
