using System.Globalization;
using System.Text;
using BriroNor.Media.Sources;
using Entry = (long Pos, int Size, long Count);

namespace BriroNor.Media.Photos;

/// <summary>Finds photos by their headers at sector starts; each one's end comes from its own structure.</summary>
public sealed class PhotoScanner(ByteSource source, PhotoScanOptions options)
{
    private const int Sector = 512, BlockSize = 4 << 20;
    private const long MaxPhoto = 512L << 20;

    // A small read-ahead window over the source, used while a photo is parsed.
    private readonly byte[] _buffer = new byte[64 << 10];
    private long _bufferAt, _limit, _total;
    private int _bufferLength;
    private CancellationToken _ct;

    /// <summary>Reads the whole source and reports each photo found, in the order they lie.</summary>
    public void Scan(Action<FoundPhoto> found, IProgress<ScanProgress> progress, CancellationToken ct)
    {
        _ct = ct;
        var block = new byte[BlockSize];
        long total = _total = source.Length, next = 0;
        for (long pos = 0; pos < total;)
        {
            ct.ThrowIfCancellationRequested();
            int n = source.Read(pos, block);
            if (n <= 0) break;
            for (int i = 0; i < n; i += Sector)
                if (pos + i >= next && Parse(pos + i, block.AsSpan(i, n - i)) is { } photo)
                {
                    if (photo.Length >= options.MinimumSize) found(photo);
                    next = (pos + i + photo.Length + Sector - 1) / Sector * Sector;
                }
            pos = Math.Max(pos + n, next);
            progress.Report(new(Math.Min(pos, total), total));
        }
        progress.Report(new(total, total));
    }

    // The photo starting at this sector, or null; h holds its first bytes.
    private FoundPhoto? Parse(long at, ReadOnlySpan<byte> h)
    {
        if (h.Length < 16) return null;
        _limit = Math.Min(_total, at + MaxPhoto);
        var photo = h switch
        {
            [0xFF, 0xD8, 0xFF, ..] => Jpeg(at),
            [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, ..] => Png(at),
            [0x42, 0x4D, ..] => Bmp(at),
            [0x49, 0x49, ..] or [0x4D, 0x4D, ..] => Tiff(at, h),
            _ when h.StartsWith("GIF87a"u8) || h.StartsWith("GIF89a"u8) => Gif(at),
            _ when h.StartsWith("RIFF"u8) && h[8..].StartsWith("WEBP"u8) => Webp(at),
            _ when h[4..].StartsWith("ftyp"u8) => Iso(at, Encoding.ASCII.GetString(h[8..12])),
            _ when h.StartsWith("FUJIFILMCCD-RAW "u8) => Raf(at),
            _ => null,
        };
        return photo?.Length > 0 && at + photo.Length <= _limit ? photo : null;
    }

    // JPEG: segments up to each scan, the scan's entropy-coded data, and so on up to the end marker.
    private FoundPhoto? Jpeg(long at)
    {
        int width = 0, height = 0, scans = 0;
        DateTime? taken = null;
        for (long p = at + 2; ;)
        {
            if (B(p++) != 0xFF) return null;
            int m = B(p);
            if (m == 0xFF) continue; // fill byte before a marker
            p++;
            if (m == 0xD9) return width > 0 && scans > 0 ? new(at, p - at, ".jpg", width, height, taken) : null;
            if (m is 0x01 or (>= 0xD0 and <= 0xD7)) continue; // markers without a length
            long length = U(p, 2);
            if (m < 0xC0 || m == 0xD8 || length < 2) return null;
            if (m is >= 0xC0 and <= 0xCF and not (0xC4 or 0xC8 or 0xCC) && width == 0)
                (height, width) = ((int)U(p + 3, 2), (int)U(p + 5, 2));
            if (m == 0xE1 && U(p + 2, 4) == 0x45786966 && U(p + 6, 2) == 0) // "Exif\0\0"
                taken ??= Walk(p + 8, B(p + 8) == 'M')?.Taken;
            p += length;
            if (m != 0xDA) continue;
            scans++;
            // Entropy-coded data runs to the first marker that is not stuffing (FF00) or a restart (FFD0-FFD7).
            for (int b; (b = B(p)) != 0xFF || B(p + 1) is 0 or (>= 0xD0 and <= 0xD7); p += b == 0xFF ? 2 : 1)
                if (b < 0) return null;
        }
    }

    // PNG: chunks from IHDR up to IEND.
    private FoundPhoto? Png(long at)
    {
        for (long p = at + 8; ;)
        {
            long length = U(p, 4), type = U(p + 4, 4);
            bool first = p == at + 8;
            if (length is < 0 or > int.MaxValue || !IsTag(p + 4, true) || first != (type == 0x49484452)) return null;
            p += length + 12;
            if (type == 0x49454E44) return new(at, p - at, ".png", (int)U(at + 16, 4), (int)U(at + 20, 4));
        }
    }

    // GIF: screen descriptor, colour table, then extensions and images up to the trailer.
    private FoundPhoto? Gif(long at)
    {
        for (long p = at + 13 + ColourTable(B(at + 10)); ;)
        {
            int b = B(p++);
            if (b == 0x3B) return new(at, p - at, ".gif", (int)U(at + 6, 2, false), (int)U(at + 8, 2, false));
            if (b == 0x21) p++; // extension label
            else if (b == 0x2C) // image descriptor, local colour table, LZW minimum code size
            {
                p += 9 + ColourTable(B(p + 8));
                if (B(p++) is < 1 or > 12) return null;
            }
            else return null;
            for (int n; (n = B(p++)) != 0; p += n) // data sub-blocks up to the empty one
                if (n < 0) return null;
        }
    }

    private static int ColourTable(int flags) => (flags & 0x80) != 0 ? 3 << ((flags & 7) + 1) : 0;

    // BMP: the length is the file size in its header, checked against the rest of the header.
    private FoundPhoto? Bmp(long at)
    {
        long size = U(at + 2, 4, false), pixels = U(at + 10, 4, false), dib = U(at + 14, 4, false);
        bool core = dib == 12; // the old header has 16-bit sizes
        if (U(at + 6, 4, false) != 0 || dib is not (12 or 40 or 52 or 56 or 108 or 124) || pixels < 14 + dib ||
            pixels >= size || U(at + (core ? 22 : 26), 2, false) != 1) return null;
        int width = (int)U(at + 18, core ? 2 : 4, false), height = (int)U(at + (core ? 20 : 22), core ? 2 : 4, false);
        return width > 0 ? new(at, size, ".bmp", width, Math.Abs(height)) : null;
    }

    // WEBP: the RIFF size gives the length; the first chunk gives the size of the picture.
    private FoundPhoto? Webp(long at)
    {
        long size = U(at + 4, 4, false), c = at + 20, bits = U(c + 1, 4, false);
        (long width, long height) = U(at + 12, 4) switch
        {
            0x56503820 when U(c + 3, 3) == 0x9D012A => (U(c + 6, 2, false) & 0x3FFF, U(c + 8, 2, false) & 0x3FFF),
            0x5650384C when B(c) == 0x2F => ((bits & 0x3FFF) + 1, (bits >> 14 & 0x3FFF) + 1),
            0x56503858 => (U(c + 4, 3, false) + 1, U(c + 7, 3, false) + 1),
            _ => (0, 0),
        };
        return width > 0 && size >= 18 && size % 2 == 0 ? new(at, size + 8, ".webp", (int)width, (int)height) : null;
    }

    // HEIC and CR3: top-level boxes one after another, up to the first bytes that are not a box.
    private FoundPhoto? Iso(long at, string brand)
    {
        string? ext = brand switch { "heic" or "heix" or "mif1" => ".heic", "crx " => ".cr3", _ => null };
        long p = at;
        int boxes = 0;
        for (long size; ext != null && IsTag(p + 4, false); p += size, boxes++)
        {
            size = U(p, 4);
            if (size == 0) return null; // a box running to the end of the source gives no length
            if (size == 1) size = U(p + 8, 8) is >= 16 and var large ? large : 0;
            if (size < 8 || p + size > _limit) break;
        }
        return ext != null && boxes >= 2 ? new(at, p - at, ext) : null;
    }

    // TIFF and the camera raw files built on it.
    private FoundPhoto? Tiff(long at, ReadOnlySpan<byte> h)
    {
        bool big = h[0] == 'M';
        string? ext = U(at + 2, 2, big) switch { 42 => "", 0x55 => ".rw2", 0x4F52 or 0x5352 => ".orf", _ => null };
        if (ext is null || Walk(at, big) is not { } t) return null;
        if (ext == "")
            ext = h[8] == 'C' && h[9] == 'R' ? ".cr2" : t.Dng ? ".dng" : t.Make.StartsWith("NIKON") ? ".nef" :
                t.Make.StartsWith("SONY") ? ".arw" : ".tif";
        return new(at, t.End, ext, t.Width, t.Height, t.Taken);
    }

    // RAF: the header gives offset and length of the preview, the raw header and the raw data.
    private FoundPhoto? Raf(long at)
    {
        long end = 0;
        for (int k = 84; k <= 100; k += 8) end = Math.Max(end, U(at + k, 4) + U(at + k + 4, 4));
        return end > 108 ? new(at, end, ".raf") : null;
    }

    /// <summary>What a walk over a TIFF structure found; End is counted from its header.</summary>
    private sealed class TiffInfo
    {
        public long End = 8;
        public int Width, Height;
        public bool Dng;
        public string Make = "", Original = "", Stamp = "";
        public DateTime? Taken => Date(Original) ?? Date(Stamp);
    }

    // Walks the IFDs of the TIFF structure with its header at b (TIFF files and EXIF blocks alike).
    private TiffInfo? Walk(long b, bool big)
    {
        var t = new TiffInfo();
        var todo = new Queue<long>([U(b + 4, 4, big)]);
        var seen = new HashSet<long>();
        for (int tries = 0; tries < 512 && todo.TryDequeue(out long o); tries++)
        {
            long n = U(b + o, 2, big), e = b + o + 2;
            if (o < 8 || n is < 1 or > 1000 || seen.Contains(o))
            {
                if (seen.Count == 0) return null; // IFD0 must be sound
                continue;
            }
            seen.Add(o);
            var tags = new Dictionary<int, Entry>();
            for (int i = 0; i < n; i++, e += 12)
            {
                int size = U(e + 2, 2, big) switch
                {
                    1 or 2 or 6 or 7 => 1, 3 or 8 => 2, 4 or 9 or 11 or 13 => 4, 5 or 10 or 12 => 8, _ => 0,
                };
                long count = U(e + 4, 4, big), bytes = size * count, pos = bytes > 4 ? b + U(e + 8, 4, big) : e + 8;
                if (size == 0 || count < 0 || pos < b || pos + bytes > _limit) continue;
                t.End = Math.Max(t.End, pos + bytes - b);
                tags[(int)U(e, 2, big)] = (pos, size, count);
            }
            t.End = Math.Max(t.End, e + 4 - b);
            if (U(e, 4, big) is > 0 and var nextIfd) todo.Enqueue(nextIfd);

            long[] Values(int tag) => Read(tags.GetValueOrDefault(tag), big);
            // SubIFDs, the EXIF IFD and the GPS IFD.
            foreach (int tag in (int[])[0x14A, 0x8769, 0x8825])
                foreach (long sub in Values(tag)) todo.Enqueue(sub);
            // Strips, tiles and the embedded JPEG preview, as offset and length pairs.
            foreach ((int offsets, int lengths) in ((int, int)[])[(0x111, 0x117), (0x144, 0x145), (0x201, 0x202)])
            {
                long[] start = Values(offsets), length = Values(lengths);
                for (int k = 0; k < Math.Min(start.Length, length.Length); k++)
                    if (start[k] >= 0 && length[k] >= 0 && b + start[k] + length[k] <= _limit)
                        t.End = Math.Max(t.End, start[k] + length[k]);
            }
            if (seen.Count == 1)
            {
                (t.Width, t.Height) = ((int)Values(0x100).FirstOrDefault(), (int)Values(0x101).FirstOrDefault());
                t.Make = Text(tags.GetValueOrDefault(0x10F));
                t.Stamp = Text(tags.GetValueOrDefault(0x132));
            }
            if (t.Original == "") t.Original = Text(tags.GetValueOrDefault(0x9003));
            t.Dng |= tags.ContainsKey(0xC612);
        }
        return t;
    }

    // The numbers of a TIFF entry.
    private long[] Read(Entry v, bool big)
    {
        var values = new long[Math.Min(v.Count, 1 << 20)];
        for (int k = 0; k < values.Length; k++) values[k] = U(v.Pos + k * v.Size, v.Size, big);
        return values;
    }

    // The text of a TIFF entry, up to its first zero byte.
    private string Text(Entry v)
    {
        var s = new StringBuilder();
        for (int k = 0, c; k < Math.Min(v.Count, 64) && (c = B(v.Pos + k)) > 0; k++) s.Append((char)c);
        return s.ToString();
    }

    private static DateTime? Date(string s) => DateTime.TryParseExact(s, "yyyy:MM:dd HH:mm:ss",
        CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var d) ? d : null;

    // True when the 4 bytes at p are letters (PNG chunk types) or printable ASCII (box types).
    private bool IsTag(long p, bool letters)
    {
        for (int k = 0; k < 4; k++)
        {
            int c = B(p + k);
            if (letters ? !char.IsAsciiLetter((char)c) : c is < 0x20 or > 0x7E) return false;
        }
        return true;
    }

    // The byte at pos, or -1 past the end of the source or of the largest photo allowed.
    private int B(long pos)
    {
        if (pos < 0 || pos >= _limit) return -1;
        if (pos < _bufferAt || pos >= _bufferAt + _bufferLength)
        {
            _ct.ThrowIfCancellationRequested();
            _bufferAt = pos & ~0xFFFL;
            _bufferLength = source.Read(_bufferAt, _buffer);
            if (pos >= _bufferAt + _bufferLength) return -1;
        }
        return _buffer[pos - _bufferAt];
    }

    // An unsigned number of size bytes at pos in either byte order, or -1 when it runs past the end.
    private long U(long pos, int size, bool big = true)
    {
        long v = 0;
        for (int k = 0; k < size; k++)
        {
            int b = B(pos + (big ? k : size - 1 - k));
            if (b < 0) return -1;
            v = (v << 8) + b;
        }
        return v;
    }
}
