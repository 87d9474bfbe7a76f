namespace BriroNor.Core.Licensing;

/// <summary>The count of demo saves used, kept in a small file.</summary>
public sealed class TrialCounter(string path)
{
    public const int FreeSaves = 3;

    /// <summary>Each tool keeps its count under the user's local application data.</summary>
    public static TrialCounter ForTool(string toolId) => new(Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "BriroNor", toolId,
        "demo-saves"));

    /// <summary>No file means no save used yet; a file that can't be read counts as all used.</summary>
    public int Used
    {
        get
        {
            if (!File.Exists(path)) return 0;
            try { return int.TryParse(File.ReadAllText(path), out int used) ? used : FreeSaves; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return FreeSaves; }
        }
    }

    public int Left => Math.Clamp(FreeSaves - Used, 0, FreeSaves);

    public void Record()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, (Used + 1).ToString());
    }
}
