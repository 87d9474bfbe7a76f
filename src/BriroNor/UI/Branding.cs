using Avalonia.Media;

namespace BriroNor.UI;

/// <summary>The brand a tool is shown under: the maker's name, the tool and an accent colour.</summary>
public sealed class Branding
{
    public const string Maker = "BriroNor";

    public required ToolInfo Tool { get; init; }
    public Color Accent { get; init; }

    public string FullProductName => $"{Maker} {Tool.Name}";

    public static Branding Load(ToolInfo tool) => new() { Tool = tool, Accent = Color.Parse("#1F6FD1") };
}
