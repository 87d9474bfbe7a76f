/*
 * Writes a brand's accent colour into the application's resources and turns named path strings
 * into icon geometry.
 */
using Avalonia;
using Avalonia.Media;

namespace BriroNor.UI;

/// <summary>Puts a brand's colours into an application and holds the icons its views draw.</summary>
public static class BrandTheme
{
    // Path data on a 24 × 24 grid.
    private static readonly Dictionary<string, string> Icons = new()
    {
        ["Drive"] = "M2,7 L22,7 L22,17 L2,17 Z M4,9 L4,15 L20,15 L20,9 Z M15,11 L18,11 L18,13 L15,13 Z",
        ["SdCard"] = "M6,2 L15,2 L19,6 L19,22 L6,22 Z M8,4 L8,8 L10,8 L10,4 Z M11,4 L11,8 L13,8 L13,4 Z",
        ["Database"] = "M4,5 C4,1 20,1 20,5 L20,19 C20,23 4,23 4,19 Z M6,6 C6,8 18,8 18,6 C18,4 6,4 6,6 Z",
        ["File"] = "M5,2 L14,2 L19,7 L19,22 L5,22 Z M7,4 L7,20 L17,20 L17,8 L13,8 L13,4 Z",
    };

    public static void Apply(Application app, Branding brand)
    {
        app.Resources["SystemAccentColor"] = brand.Accent;
        app.Resources["BrandBrush"] = new SolidColorBrush(brand.Accent);
        // The soft brush is the same accent at 14% opacity.
        app.Resources["BrandSoftBrush"] = new SolidColorBrush(brand.Accent, 0.14);
    }

    /// <summary>
    /// The string is parsed on each call, so each call gives a new Geometry; an unknown key gives
    /// null.
    /// </summary>
    public static Geometry? Icon(string key) => Icons.TryGetValue(key, out var data) ? Geometry.Parse(data) : null;
}
