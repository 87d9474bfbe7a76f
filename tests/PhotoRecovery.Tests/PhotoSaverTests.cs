/*
 * Tests PhotoSaver in two ways. The first checks whether an output folder lies on the scanned
 * drive. The second runs the save loop and checks that numbered names skip files already taken,
 * that a photo running past the source's end counts as failed with a warning, and that photos past
 * the limit count as skipped.
 */
using BriroNor.Media.Photos;
using BriroNor.Media.Sources;
using Xunit;

namespace PhotoRecovery.Tests;

public class PhotoSaverTests
{
    [Fact]
    public void OnlyAFolderOnTheScannedDriveIsOnSource()
    {
        string file = Path.GetTempFileName(), root = Path.GetPathRoot(file)!;
        try
        {
            // No drive is mounted at a made-up folder, so the root holds it.
            string folder = Path.Combine(root, "no-such-mount-" + Guid.NewGuid());
            // The device is listed with the temp file's root as its only mount, so a made-up
            // folder under that root counts as on it.
            using var drive = new DeviceSource(file, 0, [root]);
            Assert.True(PhotoSaver.IsOnSource(drive, folder));
            // A trailing separator must not change the answer.
            Assert.True(PhotoSaver.IsOnSource(drive, folder + Path.DirectorySeparatorChar));
            // On Linux /proc is a mount of its own inside the root.
            if (OperatingSystem.IsLinux()) Assert.False(PhotoSaver.IsOnSource(drive, "/proc/self"));

            // A device mounted only at a path that doesn't exist doesn't hold the folder. Neither
            // an image file source nor a null source is ever treated as on the drive.
            using var other = new DeviceSource(file, 0, [Path.Combine(root, "made", "up")]);
            Assert.False(PhotoSaver.IsOnSource(other, folder));
            using var image = new ImageFileSource(file);
            Assert.False(PhotoSaver.IsOnSource(image, folder));
            Assert.False(PhotoSaver.IsOnSource(null, folder));
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public void SaverNeverOverwritesAndCountsUnreadablePhotos()
    {
        string dir = Directory.CreateTempSubdirectory().FullName, folder = Path.Combine(dir, "out");
        string image = Path.Combine(dir, "image.bin"), taken = Path.Combine(folder, "photo 00001.jpg");
        File.WriteAllBytes(image, [1, 2, 3, 4, 5, 6, 7, 8]);
        Directory.CreateDirectory(folder);
        File.WriteAllText(taken, "keep");
        try
        {
            using var source = new ImageFileSource(image);
            // The second photo runs past the end of the image; the third is over the limit.
            FoundPhoto[] photos = [new(2, 4, ".jpg"), new(6, 10, ".png"), new(0, 1, ".gif")];
            var result = PhotoSaver.Save(source, photos, folder, 2, new Progress<(int, int)>(), CancellationToken.None);

            Assert.Equal("keep", File.ReadAllText(taken));
            // photo 00001.jpg already exists, so the first photo goes to photo 00002.jpg. The
            // folder holds only these two files, with nothing left of the failed png.
            Assert.Equal([3, 4, 5, 6], File.ReadAllBytes(Path.Combine(folder, "photo 00002.jpg")));
            Assert.Equal(2, Directory.GetFiles(folder).Length);
            Assert.Equal((1, 4L, 1, 1), (result.Saved, result.Bytes, result.Failed, result.SkippedByLimit));
            Assert.Contains(".png", Assert.Single(result.Warnings));
        }
        finally { Directory.Delete(dir, true); }
    }
}
