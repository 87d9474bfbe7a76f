using System.Text.RegularExpressions;
using BriroNor.Media.Sources;

namespace BriroNor.Media.Photos;

/// <summary>What a save did; SkippedByLimit counts the photos past the item limit.</summary>
public sealed record SaveResult(string Folder, int Saved, long Bytes, int Failed, int SkippedByLimit,
    IReadOnlyList<string> Warnings);

/// <summary>Copies found photos from a source into a folder on another drive.</summary>
public static class PhotoSaver
{
    /// <summary>True when the folder lies on the drive being read, where saving could overwrite lost photos.</summary>
    public static bool IsOnSource(ByteSource? source, string folder)
    {
        if (source is not DeviceSource device || string.IsNullOrWhiteSpace(folder)) return false;
        bool linux = OperatingSystem.IsLinux();
        var paths = linux ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        string path = Dir(folder);
        // The folder's mount is the longest drive root that holds it; Linux roots keep escapes such as \040.
        string? mount = DriveInfo.GetDrives().Select(d => Dir(linux ? Regex.Unescape(d.Name) : d.Name))
            .Where(r => path.StartsWith(r, paths)).MaxBy(r => r.Length);
        return device.MountPoints.Any(m => Dir(m).Equals(mount, paths));
    }

    // A full path ending in one separator, so "/a" does not hold "/ab".
    private static string Dir(string path) =>
        Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

    /// <summary>Saves the first itemLimit photos as new numbered files; an existing file is never replaced.</summary>
    public static SaveResult Save(ByteSource source, IReadOnlyList<FoundPhoto> photos, string folder, int itemLimit,
        IProgress<(int Done, int Total)> progress, CancellationToken ct)
    {
        Directory.CreateDirectory(folder);
        int total = Math.Clamp(itemLimit, 0, photos.Count), number = 0, saved = 0;
        long bytes = 0;
        var warnings = new List<string>();
        for (int i = 0; i < total; i++)
        {
            ct.ThrowIfCancellationRequested();
            var photo = photos[i];
            var data = new byte[photo.Length];
            if (source.Read(photo.Offset, data) < data.Length)
                warnings.Add($"The {photo.Extension} photo at byte {photo.Offset:N0} could not be read whole; not saved.");
            else
            {
                string path;
                do path = Path.Combine(folder, $"photo {++number:D5}.{photo.Extension.TrimStart('.')}");
                while (File.Exists(path));
                using (var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write)) file.Write(data);
                saved++;
                bytes += data.Length;
            }
            progress.Report((i + 1, total));
        }
        return new(folder, saved, bytes, warnings.Count, photos.Count - total, warnings);
    }
}
