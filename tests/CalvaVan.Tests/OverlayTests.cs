namespace CalvaVan.Tests;

public class OverlayTests : IsolatedStoreTest
{
    private static string Shown(List<OverlayPromptLine> prompts, double seconds) =>
        string.Join(" + ", OverlayPrompts.ActiveAt(prompts, seconds).Select(p => $"{p.Text} @{p.Horizontal} {p.Vertical}"));

    [Fact]
    public void PromptLinesReadBothFormsAndSkipWhatCannotBeRead()
    {
        var prompts = OverlayPrompts.Parse(
        [
            "# comment",
            "",
            "00:10-00:14 | center middle | Breathe | slowly",
            "00:12-00:20 Sink down left bottom",
            "01:00:00-01:00:03.5 | top right | Late",
            "00:30-00:40 Just text",
            "00:10-00:14 | center middle",
            "00:20-00:15 | left top | Backwards",
            "0a:10-00:14 | left top | Bad time",
            "00:10 | left top | No range",
            "00:50-00:55 |  | ",
        ]);

        Assert.Equal(4, prompts.Count);
        Assert.Equal("Breathe | slowly @center middle + Sink down @left bottom", Shown(prompts, 13));
        Assert.Equal("Sink down @left bottom", Shown(prompts, 14));
        Assert.Equal("Late @right top", Shown(prompts, 3602));
        Assert.Equal("", Shown(prompts, 3603.5));
        Assert.Equal("Just text @center middle", Shown(prompts, 35));

        // The prompt file the content folder setup seeds is read the same way.
        LorvalixContentFolders.EnsureStructure(ContentRoot);
        var seeded = Path.Combine(LorvalixContentFolders.OverlayPromptsFolder(ContentRoot), "default-prompts.txt");
        Assert.Equal(3, OverlayPrompts.Parse(File.ReadAllLines(seeded)).Count);
    }

    [Fact]
    public void ClipFolderIsScannedRecursivelyInNameOrder()
    {
        var folder = Path.Combine(Home, "clips");
        Directory.CreateDirectory(Path.Combine(folder, "b"));
        foreach (var name in new[] { "02 - scene.MP4", "notes.txt", Path.Combine("b", "01 - intro.webm"), Path.Combine("b", "03 - end.mov") })
            File.WriteAllText(Path.Combine(folder, name), "");

        var ordered = OverlayClips.Find(folder, shuffle: false).Select(Path.GetFileName);
        Assert.Equal(["01 - intro.webm", "02 - scene.MP4", "03 - end.mov"], ordered);
        Assert.Empty(OverlayClips.Find(Path.Combine(Home, "missing"), shuffle: false));
    }
}
