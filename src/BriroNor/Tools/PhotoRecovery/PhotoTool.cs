using BriroNor.UI;

namespace BriroNor.Tools.PhotoRecovery;

// What this tool is: a finished app with its own pages, there is nothing to
// configure in settings.
internal static class PhotoTool
{
    /// <summary>
    /// The demo count 25 appears in both demo texts, so changing it means editing both strings.
    /// </summary>
    public static ToolInfo Info { get; } = new()
    {
        Id = "photo",
        Name = "Photo Recovery",
        Description = "Finds deleted and lost photos on hard disks, SSDs, USB drives and memory cards, also after formatting: JPEG, PNG, GIF, BMP, WEBP, HEIC, TIFF and camera RAW (CR2, CR3, NEF, ARW, DNG, RAF, ORF, RW2 and more). The drive is only read, never changed.",
        DemoDescription = "The demo shows every photo it finds and saves 25 of them, so you can check they open. The full version saves all.",
        DemoShort = "Each saves 25 photos.",
    };
}
