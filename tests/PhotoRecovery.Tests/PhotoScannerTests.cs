/*
 * Feeds PhotoScanner disk images held in memory and checks the exact FoundPhoto records it
 * reports: offset, length, extension, dimensions and EXIF date. Photos are built byte by byte with
 * the TestPhotos helpers and placed at sector starts among junk. False starts, a photo inside a
 * longer one and a minimum size are covered. Every scan must end with its progress showing the
 * whole length as done.
 */
using BriroNor.Media.Photos;
using BriroNor.Media.Sources;
using Xunit;
using static PhotoRecovery.Tests.TestPhotos;

namespace PhotoRecovery.Tests;

public class PhotoScannerTests
{
    /// <summary>
    /// A ByteSource over an array. Reads near the end return fewer bytes, and an offset at or past
    /// the end returns 0.
    /// </summary>
    private sealed class Memory(byte[] data) : ByteSource
    {
        public override long Length => data.Length;
        public override int Read(long offset, byte[] buffer)
        {
            int n = (int)Math.Clamp(data.Length - offset, 0, buffer.Length);
            Array.Copy(data, offset, buffer, 0, n);
            return n;
        }
    }

    /// <summary>
    /// Keeps only the latest progress report, so the final state can be checked.
    /// </summary>
    private sealed class Last : IProgress<ScanProgress>
    {
        public ScanProgress Value;
        public void Report(ScanProgress value) => Value = value;
    }

    private const string Le = "II*\0\x08\0\0\0", Be = "MM\0*\0\0\0\x08";

    // An IFD of (tag, type, count, value) entries.
    private static byte[] Ifd(bool big, params int[] e) => B(N(e.Length / 4, 2, big),
        e.Chunk(4).Select(x => B(N(x[0], 2, big), N(x[1], 2, big), N(x[2], 4, big), N(x[3], 4, big))).ToArray<object>(),
        N(0, 4));

    // A TIFF header, one IFD and a tail, padded to length.
    private static byte[] Tiff(string head, int length, object tail, params int[] e)
    {
        // The IFD's numbers take the header's byte order, big-endian when the header starts with
        // M.
        var file = B(head, Ifd(head[0] == 'M', e), tail);
        // Zero padding up to length sets the size the scanner must report; a file longer than
        // length is not cut, and a length of 0 adds nothing.
        Array.Resize(ref file, Math.Max(file.Length, length));
        return file;
    }

    private static List<FoundPhoto> Scan(byte[] disk, long minimum = 0)
    {
        var (found, progress) = (new List<FoundPhoto>(), new Last());
        // found.Add collects each photo as it is reported; default passes a token that never
        // cancels.
        new PhotoScanner(new Memory(disk), new() { MinimumSize = minimum }).Scan(found.Add, progress, default);
        Assert.Equal(new ScanProgress(disk.Length, disk.Length), progress.Value);
        return found;
    }

    [Fact]
    public void JpegsAndPngAreFoundWholeAndFalseStartsSkipped()
    {
        byte[] baseline = Jpeg(0xC0, 64, 48, Dht, Sos, 0x12, 0x34, 0xFF, 0, 0x56), png = Png(5, 7, 100);
        // Two scans with a table between, stuffing, a restart and a fill byte before the end.
        byte[] progressive = Jpeg(0xC2, 300, 200, Dht, Sos, 1, 0xFF, 0, 2, 0xFF, 0xD3, 3, Dht, Sos, 4, 0xFF);
        // Parts 0 and 3 are false starts that must not be reported. Part 0 is a JPEG start with a
        // bad second marker. Part 3 is a PNG with bytes 37–40 replaced; in Png's layout these are
        // the IDAT type, after an 8-byte signature, a 25-byte IHDR chunk and a 4-byte length.
        var (disk, at) = Place(B(0xFF, 0xD8, 0xFF, 0x13, 0, 2, baseline[2..]), baseline, progressive,
            B(png[..37], "ID?T", png[41..]), png);
        FoundPhoto[] expected = [new(at[1], baseline.Length, ".jpg", 64, 48),
            new(at[2], progressive.Length, ".jpg", 300, 200), new(at[4], png.Length, ".png", 5, 7)];
        Assert.Equal(expected, Scan(disk));
    }

    [Fact]
    public void MinimumSizeDropsSmallPhotosAndTheScanGoesOnAfterALongOne()
    {
        byte[] small = Png(1, 1, 10), big = Png(9, 9, 5 << 20), mid = Png(2, 2, 3000);
        mid.CopyTo(big, 512); // inside the long one, so not found
        var (disk, at) = Place(small, big, mid);
        FoundPhoto[] expected = [new(at[1], big.Length, ".png", 9, 9), new(at[2], mid.Length, ".png", 2, 2)];
        // At a minimum of 2000, the 67-byte 1×1 PNG is dropped. The 5 MB PNG is found whole and
        // the scan resumes after it, so the copy at 512 inside it is skipped, but the 3057-byte
        // PNG placed after it is found.
        Assert.Equal(expected, Scan(disk, 2000));
    }

    [Fact]
    public void OtherFormatsAreFoundWithTheirLengths()
    {
        (byte[] File, string Ext, int W, int H)[] cases =
        [
            (B("GIF89a", L(10, 2), L(6, 2), 0x80, 0, 0, new byte[6], 0x21, 0xF9, 4, 0, 0, 0, 0, 0,
                0x2C, new byte[8], 0, 2, 2, 0x4C, 1, 0, 0x3B), ".gif", 10, 6),
            (B("BM", L(78, 4), N(0, 4), L(54, 4), L(40, 4), L(4, 4), L(-2, 4), L(1, 2), L(24, 2),
                new byte[48]), ".bmp", 4, 2),
            (B("RIFF", L(18, 4), "WEBPVP8L", L(6, 4), 0x2F, L(99 | 49 << 14, 4), 0), ".webp", 100, 50),
            (B(N(24, 4), "ftypheic", N(0, 4), "mif1heic", N(12, 4), "meta", N(0, 4), N(1, 4), "mdat", N(40, 8),
                new byte[24]), ".heic", 0, 0),
            (B(N(16, 4), "ftypcrx ", N(1, 4), N(16, 4), "moov", new byte[8]), ".cr3", 0, 0),
            (Tiff(Le, 0x700, "", 0x100, 4, 1, 40, 0x101, 4, 1, 30, 0x111, 4, 1, 0x400, 0x117, 4, 1, 0x300), ".tif",
                40, 30),
            (Tiff("II*\0\x10\0\0\0CR\x02\0\0\0\0\0", 0x334, "", 0x201, 4, 1, 0x100, 0x202, 4, 1, 0x234), ".cr2", 0, 0),
            (Tiff("IIRO\x08\0\0\0", 0x240, "", 0x111, 4, 1, 0x200, 0x117, 4, 1, 0x40), ".orf", 0, 0),
            (Tiff("IIU\0\x08\0\0\0", 0x310, "", 0x111, 4, 1, 0x300, 0x117, 4, 1, 0x10), ".rw2", 0, 0),
            (Tiff(Le, 1000, "", 0xC612, 1, 4, 0x401, 0x111, 4, 1, 500, 0x117, 4, 1, 500), ".dng", 0, 0),
            // Make text at 50, after an IFD of 3 entries.
            (Tiff(Be, 0x300, "NIKON\0", 0x10F, 2, 6, 50, 0x111, 4, 1, 0x200, 0x117, 4, 1, 0x100), ".nef", 0, 0),
            (Tiff(Le, 0x280, "SONY\0", 0x10F, 2, 5, 50, 0x144, 4, 1, 0x200, 0x145, 4, 1, 0x80), ".arw", 0, 0),
            (B("FUJIFILMCCD-RAW ", new byte[68], N(200, 4), N(100, 4), N(300, 4), N(50, 4), N(400, 4), N(1000, 4),
                new byte[1292]), ".raf", 0, 0),
        ];
        // Each case must be found at its place with its full built length; cases given 0 for W and
        // H expect width and height of 0.
        var (disk, at) = Place([.. cases.Select(c => c.File)]);
        Assert.Equal(cases.Select((c, i) => new FoundPhoto(at[i], c.File.Length, c.Ext, c.W, c.H)), Scan(disk));
    }

    [Fact]
    public void JpegTakenComesFromExif()
    {
        // IFD0 (8) has DateTime text at 76 and the EXIF IFD at 38, which has DateTimeOriginal text at 56.
        byte[] both = Tiff(Le, 0, B(Ifd(false, 0x9003, 2, 20, 56), "2021:06:05 14:03:02\0",
            "2019:01:02 03:04:05\0"), 0x132, 2, 20, 76, 0x8769, 4, 1, 38);
        byte[] stamp = Tiff(Be, 0, "2019:01:02 03:04:05\0", 0x132, 2, 20, 26);
        // Both JPEGs carry their TIFF in a segment after an Exif header. The first expects the
        // EXIF IFD's 2021 date, not IFD0's 2019 DateTime; the second has only a DateTime and
        // expects it.
        var (disk, _) = Place(Jpeg(0xC0, 8, 8, Seg(0xE1, "Exif\0\0", both), Sos, 1),
            Jpeg(0xC0, 8, 8, Seg(0xE1, "Exif\0\0", stamp), Sos, 1));
        DateTime?[] expected = [new DateTime(2021, 6, 5, 14, 3, 2), new DateTime(2019, 1, 2, 3, 4, 5)];
        Assert.Equal(expected, Scan(disk).Select(p => p.Taken));
    }
}
