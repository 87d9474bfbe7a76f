/*
 * Checks that demo saves are counted in a file, that a count the file can't give leaves no free
 * save, and how sizes, durations and plural phrases are written.
 */
using BriroNor.Core.Licensing;
using BriroNor.UI;
using BriroNor.UI.ViewModels;
using Xunit;

namespace PhotoRecovery.Tests;

public class DemoAndFormatTests
{
    [Fact]
    public void DemoSavesAreCountedAndAnUnreadableCountLeavesNoneFree()
    {
        // The counter file sits two folders below a fresh temp folder, so the cleanup at the end
        // removes the whole tree.
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "tool", "demo-saves");
        var licensing = new LicensingViewModel(Branding.Load(new ToolInfo { Id = "t", Name = "T" }), new TrialCounter(path));
        licensing.RecordDemoSave();
        licensing.RecordDemoSave();
        // Two recorded saves out of three leave one.
        Assert.Equal("1 of 3 free saves left. ", licensing.FreeSavesText);
        Assert.False(licensing.DemoUsedUp);
        // Text that isn't a count must leave the demo used up once refreshed.
        File.WriteAllText(path, "?");
        licensing.RefreshDemo();
        Assert.True(licensing.DemoUsedUp);
        Directory.Delete(Path.GetDirectoryName(Path.GetDirectoryName(path))!, true);
    }

    [Fact]
    public void SizesAndDurationsAreWrittenInTheirUnits()
    {
        Assert.Equal(["0 B", "1023 B", "1.5 KB", "29.7 GB"],
            new[] { 0L, 1023, 1536, 31_890_000_000 }.Select(Format.Size));
        Assert.Equal(["45 s", "3 min 05 s", "1 h 02 min"],
            new[] { 45, 185, 3720 }.Select(s => Format.Duration(TimeSpan.FromSeconds(s))));
        Assert.Equal("1 photo was", $"{Format.Plural(1, "photo")} {Format.Were(1)}");
    }
}
