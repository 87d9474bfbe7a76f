/*
 * Builds image files byte by byte and lays them out in fake disk images for the scanner, saver and
 * window tests. Helpers turn numbers, text and nested parts into bytes, and wrap data in segment
 * and chunk framing with computed lengths.
 */
using System.Text;

namespace PhotoRecovery.Tests;

/// <summary>Photos built as bytes, and disk images that hold them.</summary>
internal static class TestPhotos
{
    // Joins bytes, byte arrays, nested parts and text.
    internal static byte[] B(params object[] parts) => [.. parts.SelectMany(p => p switch
    {
        int i => [(byte)i], string s => Encoding.Latin1.GetBytes(s), object[] o => B(o), _ => (byte[])p,
    })];

    /// <summary>
    /// Writes the low n bytes of v, so N(0x1234, 2) gives 12 34 and the little-endian form gives 34
    /// 12.
    /// </summary>
    internal static byte[] N(long v, int n, bool big = true) =>
        [.. Enumerable.Range(0, n).Select(k => (byte)(v >> 8 * (big ? n - 1 - k : k)))];

    internal static byte[] L(long v, int n) => N(v, n, false);

    /// <summary>
    /// The length field counts its own 2 bytes but not the marker.
    /// </summary>
    internal static byte[] Seg(int marker, params object[] data) => B(0xFF, marker, N(B(data).Length + 2, 2), data);
    internal static readonly byte[] Sos = Seg(0xDA, 1, 1, 0, 0, 63, 0), Dht = Seg(0xC4, 0, new byte[17]);

    internal static byte[] Jpeg(int sof, int w, int h, params object[] body) =>
        B(0xFF, 0xD8, Seg(sof, 8, N(h, 2), N(w, 2), 1, 1, 0x11, 0), body, 0xFF, 0xD9);

    /// <summary>
    /// The four trailing zero bytes fill PNG's checksum slot, so a chunk is its data plus 12 bytes.
    /// </summary>
    internal static byte[] Chunk(string type, params object[] data) => B(N(B(data).Length, 4), type, data, 0, 0, 0, 0);

    internal static byte[] Png(int w, int h, int size) => B(0x89, "PNG\r\n\x1a\n",
        Chunk("IHDR", N(w, 4), N(h, 4), 8, 2, 0, 0, 0), Chunk("IDAT", new byte[size]), Chunk("IEND"));

    // Puts each file at a sector start among junk of bytes 0x80 and up.
    internal static (byte[] Disk, long[] At) Place(params byte[][] files)
    {
        var (at, p) = (new long[files.Length], 1536L);
        // The first file starts at 1536, and each next one starts 1024 bytes past the sector start
        // holding the previous file's end. A 3000-byte file at 1536 ends at 4536, so the next
        // starts at 4096 + 1024 = 5120. The final p sets the disk length, so junk also follows the
        // last file.
        for (int i = 0; i < files.Length; i++) (at[i], p) = (p, (p + files[i].Length) / 512 * 512 + 1024);
        var disk = new byte[p];
        // The fixed seed gives the same junk on every run, and setting the top bit keeps each junk
        // byte at 0x80 or above.
        new Random(5).NextBytes(disk);
        for (int i = 0; i < disk.Length; i++) disk[i] |= 0x80;
        for (int i = 0; i < files.Length; i++) files[i].CopyTo(disk, at[i]);
        return (disk, at);
    }
}
