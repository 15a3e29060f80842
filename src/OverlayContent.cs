using System.Globalization;

namespace CalvaVan;

/// <summary>
/// One timed prompt of an overlay prompt file: shown from Start (inclusive) to End (exclusive),
/// in seconds of the playing audio. Horizontal is left, center or right; Vertical is top, middle
/// or bottom.
/// </summary>
public sealed record OverlayPromptLine(double Start, double End, string Horizontal, string Vertical, string Text);

/// <summary>
/// Reads overlay prompt files. One entry per line, # starts a comment, and a line that cannot be
/// read is skipped. Preferred form "00:10-00:14 | center middle | Breathe slowly"; simpler form
/// "00:10-00:14 Breathe slowly center middle" (the position words are optional). Times are mm:ss
/// or hh:mm:ss (plain seconds also work).
/// </summary>
public static class OverlayPrompts
{
    private static readonly string[] HorizontalWords = ["left", "center", "right"];
    private static readonly string[] VerticalWords = ["top", "middle", "bottom"];

    public static List<OverlayPromptLine> Parse(IEnumerable<string> lines) =>
        [.. lines.Select(ParseLine).OfType<OverlayPromptLine>()];

    /// <summary>
    /// The prompts showing at the given audio time, in file order.
    /// </summary>
    public static IEnumerable<OverlayPromptLine> ActiveAt(IEnumerable<OverlayPromptLine> prompts, double seconds) =>
        prompts.Where(prompt => seconds >= prompt.Start && seconds < prompt.End);

    private static OverlayPromptLine? ParseLine(string rawLine)
    {
        var line = rawLine.Trim();
        if (line.Length == 0 || line.StartsWith('#'))
            return null;

        string range, position, text;
        if (line.Contains('|'))
        {
            var parts = line.Split('|').Select(part => part.Trim()).ToArray();
            if (parts.Length < 3)
                return null;
            (range, position, text) = (parts[0], parts[1], string.Join(" | ", parts.Skip(2)));
        }
        else
        {
            var words = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).ToList();
            range = words[0];
            position = "";
            // Two trailing position words, one of each kind, in either order.
            if (words.Count >= 4 && IsPosition(words[^2], words[^1]))
            {
                position = words[^2] + " " + words[^1];
                words.RemoveRange(words.Count - 2, 2);
            }
            text = string.Join(" ", words.Skip(1));
        }

        var times = range.Split('-');
        if (times.Length != 2 || ParseTime(times[0]) is not { } start || ParseTime(times[1]) is not { } end
            || end <= start || string.IsNullOrWhiteSpace(text))
            return null;

        var positionWords = position.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return new OverlayPromptLine(start, end,
            HorizontalWords.FirstOrDefault(positionWords.Contains) ?? "center",
            VerticalWords.FirstOrDefault(positionWords.Contains) ?? "middle",
            text.Trim());
    }

    private static bool IsPosition(string first, string second)
    {
        bool Horizontal(string word) => HorizontalWords.Contains(word.ToLowerInvariant());
        bool Vertical(string word) => VerticalWords.Contains(word.ToLowerInvariant());
        return (Horizontal(first) && Vertical(second)) || (Vertical(first) && Horizontal(second));
    }

    /// <summary>
    /// "ss", "mm:ss" or "hh:mm:ss"; the last part may have decimals. Null when unreadable.
    /// </summary>
    private static double? ParseTime(string value)
    {
        var parts = value.Trim().Split(':');
        if (parts.Length > 3)
            return null;

        var seconds = 0.0;
        foreach (var part in parts)
        {
            if (!double.TryParse(part, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var number))
                return null;
            seconds = seconds * 60 + number;
        }
        return seconds;
    }
}

/// <summary>
/// The clip list of the overlay's "Video clips" source.
/// </summary>
public static class OverlayClips
{
    private static readonly string[] VideoExtensions = [".mp4", ".m4v", ".mov", ".webm", ".wmv", ".avi", ".mkv"];

    /// <summary>
    /// The video files under the folder and its subfolders: shuffled, or in file name order (so
    /// "01 - intro.mp4", "02 - scene.mp4" make a sequence). A missing folder gives none.
    /// </summary>
    public static List<string> Find(string folder, bool shuffle)
    {
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            return [];

        var clips = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
            .Where(path => VideoExtensions.Contains(Path.GetExtension(path).ToLowerInvariant()))
            .OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (shuffle)
            Random.Shared.Shuffle(clips);
        return [.. clips];
    }
}
