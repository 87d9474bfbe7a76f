using System.Diagnostics;

namespace BriroNor.UI;

public static class Shell
{
    /// <summary>Opens a folder in the system's file manager.</summary>
    public static void Open(string path)
    {
        var start = OperatingSystem.IsWindows()
            ? new ProcessStartInfo(path) { UseShellExecute = true }
            : new ProcessStartInfo(OperatingSystem.IsMacOS() ? "open" : "xdg-open", [path]);
        // A machine without a file manager leaves the folder unopened.
        try { Process.Start(start)?.Dispose(); }
        catch (System.ComponentModel.Win32Exception) { }
    }
}
