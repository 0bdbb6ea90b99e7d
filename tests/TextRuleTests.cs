using System.Drawing;
using System.Reflection;
using FlaUI.Core;
using FlaUI.Core.Definitions;
using MelmeNia.TypingHistory;

/// <summary>
/// The rules the context and post-session jobs apply to field text: the window cut around the
/// caret or selection, the caret's box, the app-specific placeholder cleanup, and the edit
/// tracker's hunks.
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

        // Typing inside the newer span grows it, though the discarded span also covers the point.
        tracker.Apply("one thr-ee");
        Assert.Equal(new EditHunk(0, "hree", "hr-ee"), tracker.Result(second).Hunk);
    }

    /// <summary>
    /// A caret range with no box of its own takes the left edge of the character after it, or at
    /// the end of the text the right edge of the one before it.
    /// </summary>
    [Theory]
    [InlineData(1, 10)]
    [InlineData(2, 18)]
    public void CaretWithoutABoxIsPlacedBesideItsNeighbouringCharacter(int caret, int x)
    {
        using var automation = new AutomationService();
        var caretRect = typeof(AutomationService).GetMethod("CaretRect", BindingFlags.NonPublic | BindingFlags.Instance)!;

        var rect = (Rectangle?)caretRect.Invoke(automation, [CharacterRange.Create(2, caret), null]);

        Assert.Equal(new Rectangle(x, 0, 0, 20), rect);
    }

    /// <summary>
    /// A text range over characters 10 px apart that, like some providers, gives an empty range no
    /// box; an endpoint moved past the other one drags it along, as in UI Automation.
    /// </summary>
    public class CharacterRange : DispatchProxy
    {
        private int length, start, end;

        internal static ITextRange Create(int length, int start, int? end = null)
        {
            var range = DispatchProxy.Create<ITextRange, CharacterRange>();
            var state = (CharacterRange)(object)range;
            (state.length, state.start, state.end) = (length, start, end ?? start);
            return range;
        }

        protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
        {
            "Clone" => Create(length, start, end),
            "GetText" => new string('x', end - start),
            "GetBoundingRectangles" => Enumerable.Range(start, end - start).Select(i => new Rectangle(10 * i, 0, 8, 20)).ToArray(),
            "MoveEndpointByUnit" => Move((TextPatternRangeEndpoint)args![0]!, (int)args[2]!),
            _ => throw new NotSupportedException(method.Name)
        };

        private int Move(TextPatternRangeEndpoint endpoint, int count)
        {
            var from = endpoint == TextPatternRangeEndpoint.Start ? start : end;
            var to = Math.Clamp(from + count, 0, length);
            if (endpoint == TextPatternRangeEndpoint.Start) (start, end) = (to, Math.Max(end, to));
            else (start, end) = (Math.Min(start, to), to);
            return to - from;
        }
    }
}
