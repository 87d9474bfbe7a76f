/*
 * Lists the drives a user can scan, from DriveInfo on Windows and from /proc/mounts and /sys/block
 * elsewhere. Each entry keeps an Opener that builds a DeviceSource with the length and mount
 * points found while listing. Skip wraps each volume, the Linux pass and each Linux disk, so an
 * I/O, access or format failure drops only that part.
 */
using System.Text.RegularExpressions;
using BriroNor.UI;

namespace BriroNor.Media.Sources;

public enum DriveKind { Physical, Logical }

/// <summary>A whole disk or one volume; Id is the device path or drive root that --drive passes.</summary>
public sealed record DriveEntry(string Id, string Title, string Details, DriveKind Kind, bool IsSystem)
{
    internal Func<DeviceSource> Opener { get; init; } = null!;

    /// <summary>
    /// Each call builds a new DeviceSource with its own read-only handle, which the caller must
    /// dispose.
    /// </summary>
    public ByteSource Open() => Opener();
}

/// <summary>Lists the drives of this computer; an entry that can't be read is left out.</summary>
public static class DriveCatalog
{
    public static IReadOnlyList<DriveEntry> List()
    {
        var list = new List<DriveEntry>();
        // Only ready fixed or removable volumes are listed. An unlabelled D:\ is titled "D:", a
        // labelled one "Data (D:)", and the volume on the system directory's root is marked as
        // system.
        if (OperatingSystem.IsWindows())
            foreach (var d in DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType is DriveType.Fixed or DriveType.Removable))
                Skip(() => list.Add(new(d.Name, d.VolumeLabel is "" ? d.Name[..2] : $"{d.VolumeLabel} ({d.Name[..2]})",
                    Details(d.DriveType == DriveType.Removable, d.TotalSize, d.DriveFormat, null), DriveKind.Logical,
                    d.Name.Equals(Path.GetPathRoot(Environment.SystemDirectory), StringComparison.OrdinalIgnoreCase))
                { Opener = () => new(@"\\.\" + d.Name[..2], d.TotalSize, [d.Name]) }));
        else
            Skip(() =>
            {
                // Device to mount points and file systems; links such as /dev/mapper/x are followed.
                var mounts = File.ReadLines("/proc/mounts").Select(l => l.Split(' ')).Where(f => f[0].StartsWith("/dev/"))
                    .ToLookup(f => new FileInfo(f[0]).ResolveLinkTarget(true)?.FullName ?? f[0],
                        f => (Dir: Regex.Unescape(f[1]), Fs: f[2]));
                foreach (string disk in Directory.GetDirectories("/sys/block").Order())
                    Skip(() =>
                    {
                        string name = Path.GetFileName(disk), model = disk + "/device/model";
                        model = File.Exists(model) ? $"{File.ReadAllText(model).Trim()} ({name})" : name;
                        bool removable = File.ReadAllText(disk + "/removable").Trim() == "1";
                        // Partitions are the disk's subdirectories that hold a partition file,
                        // such as sda1 under sda.
                        var parts = Directory.GetDirectories(disk).Where(p => File.Exists(p + "/partition")).Order().ToList();
                        // The disk also counts as mounted where its partitions are.
                        Add(list, disk, model, DriveKind.Physical, removable, parts.Prepend(disk), mounts);
                        foreach (string part in parts)
                            Add(list, part, Path.GetFileName(part), DriveKind.Logical, removable, [part], mounts);
                    });
            });
        return list;
    }

    private static void Add(List<DriveEntry> list, string sys, string title, DriveKind kind, bool removable,
        IEnumerable<string> parts, ILookup<string, (string Dir, string Fs)> mounts)
    {
        // Sizes are in 512-byte sectors; empty loop devices have none and are left out.
        long size = long.Parse(File.ReadAllText(sys + "/size")) * 512;
        if (size == 0) return;
        string path = "/dev/" + Path.GetFileName(sys);
        // For a disk, parts starts with the disk itself, so a file system on the whole disk counts
        // too; "/" among the points marks the entry as system.
        var points = parts.SelectMany(p => mounts["/dev/" + Path.GetFileName(p)]).Select(m => m.Dir).ToList();
        // An unmounted device gives the default pair of nulls, which Details leaves out.
        var own = mounts[path].FirstOrDefault();
        list.Add(new(path, title, Details(removable, size, own.Fs, own.Dir), kind, points.Contains("/"))
        { Opener = () => new(path, size, points) });
    }

    /// <summary>
    /// Joins the non-empty parts, e.g. "Removable · 29.8 GB · vfat · /media/card" for 62,521,344
    /// sectors of 512 bytes.
    /// </summary>
    private static string Details(bool removable, long size, string? fs, string? mount) => string.Join(" · ",
        new[] { removable ? "Removable" : null, Format.Size(size), fs, mount }.Where(s => s is { Length: > 0 }));

    /// <summary>
    /// Other exceptions are not caught; FormatException comes from a size file that is not a
    /// number.
    /// </summary>
    private static void Skip(Action add)
    {
        try { add(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or FormatException) { }
    }
}
