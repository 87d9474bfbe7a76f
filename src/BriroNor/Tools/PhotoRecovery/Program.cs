/*
 * Entry point that starts PhotoApp under Avalonia's classic desktop lifetime, passing on the
 * command-line arguments PhotoApp reads.
 */
using Avalonia;
using BriroNor.UI;

namespace BriroNor.Tools.PhotoRecovery;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args) => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<PhotoApp>().UsePlatformDetect().LogToTrace();
}
