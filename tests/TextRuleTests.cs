using MelmeNia.TypingHistory;

/// <summary>
/// The rules the context and post-session jobs apply to field text: the window cut around the
/// caret or selection, the app-specific placeholder cleanup, and the edit tracker's hunks.
/// </summary>
public class TextRuleTests
{
    /// <summary>Letters in a cycle, so any cut of it names its own offset.</summary>
    private static string Text(int length) =>
        string.Concat(Enumerable.Range(0, length).Select(i => (char)('a' + i % 26)));

    [Theory]
    [InlineData(10, 5, 0, 10, 5)]
    [InlineData(10, -1, 0, 10, -1)]
    [InlineData(10, 11, 0, 10, -1)]
    [InlineData(10, -2, 0, 10, -1)]
    [InlineData(10_000, 5_000, 3_500, 3_000, 1_500)]
    [InlineData(10_000, 100, 0, 3_000, 100)]
    [InlineData(10_000, 9_900, 7_000, 3_000, 2_900)]
    [InlineData(10_000, 10_000, 7_000, 3_000, 3_000)]
    [InlineData(10_000, -1, 0, 3_000, -1)]
    public void ContentIsCutToAWindowCentredOnTheCaret(
        int length, int caret, int start, int windowLength, int caretInWindow)
    {
        var content = Text(length);

        var (text, (selectionStart, selectionEnd)) = AutomationService.ClampContentAroundCaret(content, caret);

        Assert.Equal(content.Substring(start, windowLength), text);
        Assert.Equal((caretInWindow, caretInWindow), (selectionStart, selectionEnd));
    }

    [Fact]
    public void WindowNeverSplitsASurrogatePair()
    {
        // Emoji straddling the window's start (3499/3500), its end (6499/6500) and the head's end
        // (2999/3000).
        var content = Text(3_499) + "😀" + Text(2_998) + "😀" + Text(3_500);
        var head = Text(2_999) + "😀" + Text(10_000);

        var (window, caret) = AutomationService.ClampContentAroundCaret(content, 5_000);
        var (headText, headCaret) = AutomationService.ClampContentAroundCaret(head, -1);

        Assert.Equal(content[3_501..6_499], window);
        Assert.Equal((1_499, 1_499), caret);
        Assert.Equal(Text(2_999), headText);
        Assert.Equal((-1, -1), headCaret);
    }

    [Theory]
    [InlineData("abcdef", 2, 3, 2, 5)]
    [InlineData("abcdef", 3, 3, 3, 6)]
    [InlineData("abcdef", 4, 3, -1, -1)]
    [InlineData("abcdef", -1, 3, -1, -1)]
    [InlineData("abcdef", 0, -1, -1, -1)]
    public void WindowedSelectionHasOffsetsOnlyWhenItFitsTheText(
        string window, int before, int length, int start, int end)
    {
        Assert.Equal((window, (start, end)), AutomationService.BuildWindowedResult(window, before, length));
    }

    [Fact]
    public void SelectionLongerThanTheLimitHasNoOffsets()
    {
        var text = Text(3_001);

        Assert.Equal((text, (-1, -1)), AutomationService.BuildWindowedResult(text, 0, 3_001));
        Assert.Equal((text[..3_000], (0, 3_000)), AutomationService.BuildWindowedResult(text[..3_000], 0, 3_000));
    }

    [Theory]
    [InlineData("hello world", 6, "world", 6, 11)]
    [InlineData("hello world", 5, "world", -1, -1)]
    [InlineData("hello world", 6, "World", -1, -1)]
    [InlineData("hello", 3, "lo!", -1, -1)]
    public void SelectionOffsetsNeedTheSelectedTextInPlace(
        string text, int before, string selected, int start, int end)
    {
        Assert.Equal((text, (start, end)), AutomationService.BuildSelectionResult(text, before, selected));
    }

    [Theory]
    [InlineData("Notion.exe", "", true, false)]
    [InlineData(null, "My page - Notion", true, false)]
    [InlineData("", null, false, false)]
    [InlineData("gemini", "Chrome", false, false)]
    [InlineData("chrome", "Chat - gemini.google.com", false, true)]
    public void AppsAreRecognisedByBundleOrName(string? bundleId, string? appName, bool notion, bool gemini)
    {
        Assert.Equal(notion, AppSpecificTextProcessing.IsNotionApp(bundleId!, appName!));
        Assert.Equal(gemini, AppSpecificTextProcessing.IsGeminiApp(bundleId!, appName!));
    }

    [Theory]
    [InlineData("Intro Heading 1", 15, "Intro . ", 8)]
    [InlineData("Intro Heading 1 more", 15, "Intro .  more", 8)]
    [InlineData("Intro Heading 1", 6, "Intro Heading 1", 6)]
    [InlineData("Intro Heading 1", 16, "Intro Heading 1", 16)]
    [InlineData("見出し1", 4, ". ", 2)]
    public void NotionPlaceholderEndingAtTheCursorBecomesASentenceBreak(
        string content, int cursor, string expected, int expectedCursor)
    {
        Assert.Equal((expected, expectedCursor), AppSpecificTextProcessing.RemoveNotionPlaceholders(content, cursor));
    }

    [Theory]
    [InlineData("Enter a prompt for Gemini", 25, "", 0)]
    [InlineData("Describe your image and more", 3, "", 0)]
    [InlineData("My prompt: Describe your image", 30, "My prompt: Describe your image", 30)]
    public void GeminiPromptPlaceholderEmptiesTheContext(
        string content, int cursor, string expected, int expectedCursor)
    {
        Assert.Equal((expected, expectedCursor), AppSpecificTextProcessing.ProcessGeminiText(content, cursor));
    }

    [Theory]
    // Whitespace alone is no change.
    [InlineData("Hi ", "Hi there", "Hi there ", EditStatus.Unchanged, 0, null, null)]
    // Text added before the span only moves it.
    [InlineData("Hi ", "Hi there", "Oh hi there", EditStatus.Unchanged, 0, null, null)]
    // An edit inside a word widens to the whole word; the offset counts text elements.
    [InlineData("", "the cat sat", "the cot sat", EditStatus.Captured, 4, "cat", "cot")]
    [InlineData("", "👍🏽 cat", "👍🏽 cot", EditStatus.Captured, 2, "cat", "cot")]
    // An edit reaching past the span's start cannot be given as a hunk of it.
    [InlineData("Hi ", "Hi there", "Bye", EditStatus.Discarded, 0, null, null)]
    public void DictatedSpanIsReportedByItsNetEdit(
        string baseline, string dictated, string edited, EditStatus status, int offset, string? before, string? after)
    {
        var tracker = new EditTracker(baseline);
        var span = tracker.AddDictation(dictated);
        Assert.NotNull(span);

        tracker.Apply(edited);

        var result = tracker.Result(span.Value);
        Assert.Equal(status, result.Status);
        Assert.Equal(before is null ? null : new EditHunk(offset, before, after!), result.Hunk);
    }

    [Theory]
    [InlineData(2_000, EditStatus.Captured)]
    [InlineData(2_001, EditStatus.Discarded)]
    public void HunkLongerThanTheLimitIsDiscarded(int length, EditStatus status)
    {
        var tracker = new EditTracker("");
        var span = tracker.AddDictation("cat")!.Value;

        tracker.Apply(new string('x', length));

        Assert.Equal(status, tracker.Result(span).Status);
    }

    [Fact]
    public void DictationOverlappingAnOlderSpanDiscardsIt()
    {
        var tracker = new EditTracker("");
        var first = tracker.AddDictation("one two")!.Value;

        // Re-dictating the same text is no dictation at all.
        Assert.Null(tracker.AddDictation("one two"));
        var second = tracker.AddDictation("one three")!.Value;

        Assert.Equal(EditStatus.Discarded, tracker.Result(first).Status);
        Assert.Equal(EditStatus.Unchanged, tracker.Result(second).Status);
    }
}
