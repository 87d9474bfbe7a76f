/*
 * Builds short English texts from numbers: sizes, plural nouns and durations.
 */
namespace BriroNor.UI;

/// <summary>Numbers, sizes and times as the views write them.</summary>
public static class Format
{
    private static readonly string[] Units = ["B", "KB", "MB", "GB", "TB", "PB"];

    /// <summary>1024-based: "512 B", "1.5 MB", "29.7 GB".</summary>
    public static string Size(long bytes)
    {
        double value = bytes;
        int unit = 0;
        // Divides by 1024 until the value is below 1024 or the unit is PB; e.g. 1,572,864 bytes
        // gives 1536 KB, then 1.5 MB.
        while (value >= 1024 && unit < Units.Length - 1)
        {
            value /= 1024;
            unit++;
        }
        // Below 1024 the exact count is written, with no decimals.
        return unit == 0 ? $"{bytes} B" : $"{value:0.#} {Units[unit]}";
    }

    /// <summary>
    /// Only a count of exactly 1 drops the s, so 0 gives "0 photos".
    /// </summary>
    public static string Plural(long count, string noun) => $"{count:N0} {noun}{(count == 1 ? "" : "s")}";

    public static string Were(long count) => count == 1 ? "was" : "were";

    /// <summary>"45 s", "3 min 05 s", "1 h 02 min".</summary>
    public static string Duration(TimeSpan time) =>
        time.TotalHours >= 1 ? $"{(int)time.TotalHours} h {time.Minutes:00} min"
        : time.TotalMinutes >= 1 ? $"{time.Minutes} min {time.Seconds:00} s"
        : $"{time.Seconds} s";
}
