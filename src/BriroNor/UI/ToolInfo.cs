namespace BriroNor.UI;

/// <summary>What a tool is: its id, its name and the texts of its about and demo pages.</summary>
public sealed class ToolInfo
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public string Description { get; init; } = "";
    public string DemoDescription { get; init; } = "";
    public string DemoShort { get; init; } = "";
}
