using System.Globalization;
using System.Text;

namespace MelmeNia.TypingHistory;

internal record EditResult(EditStatus Status, EditHunk? Hunk = null)
{
    public static readonly EditResult Unchanged = new(EditStatus.Unchanged);
    public static readonly EditResult Discarded = new(EditStatus.Discarded);

    public static EditResult Captured(EditHunk hunk) => new(EditStatus.Captured, hunk);
}

/// <summary>
/// Tracks dictated text through later field changes and reports each span's
/// net effect as a minimal hunk. Every dictation adds a span; every later
/// change moves all spans, so they share one coordinate frame.
/// </summary>
internal sealed class EditTracker
{
    public const int MaxHunkLength = 2000;

    /// <summary>
    /// The whole field as last seen; every span's Start and Length index into this string in UTF-16
    /// code units.
    /// </summary>
    private string value;
    private readonly List<Span> spans = [];

    public EditTracker(string value) => this.value = value;

    public IEnumerable<string> SpanTexts =>
        spans.Select(span => value.Substring(span.Start, span.Length));

    /// <summary>
    /// Records a dictation input as a new span; returns its index, or null
    /// when newValue equals the current value. The common prefix and suffix
    /// are measured in UTF-16 code units and never split a surrogate pair.
    /// </summary>
    public int? AddDictation(string newValue)
    {
        // FindChange returns null only for equal strings, and a real change never has all three
        // positions zero, so default stands for no change.
        Change change = FindChange(value, newValue) ?? default;
        if (change == default) return null;

        // Spans are moved before the new one is added, so the new span is never shifted by its own
        // insertion.
        MoveSpans(change, isEdit: false);
        int insertedLength = change.NewEnd - change.Start;
        spans.Add(new Span(
            WithoutLoneSurrogates(newValue.Substring(change.Start, insertedLength)),
            change.Start,
            insertedLength));
        value = newValue;
        return spans.Count - 1;
    }

    /// <summary>
    /// Moves every live span through a non-dictation field change. An edit
    /// reaching beyond a span's range marks the span discarded; an edit
    /// within it is kept as part of the span.
    /// </summary>
    public void Apply(string newValue)
    {
        Change change = FindChange(value, newValue) ?? default;
        if (change == default) return;

        MoveSpans(change, isEdit: true);
        value = newValue;
    }

    public EditResult Result(int index)
    {
        Span span = spans[index];
        if (span.Discarded) return EditResult.Discarded;

        // Start and Length are code-unit counts and may cut through a surrogate pair; lone halves
        // become U+FFFD before comparing.
        string currentText = WithoutLoneSurrogates(
            value.Substring(span.Start, span.Length));
        // Leading and trailing whitespace differences alone count as unchanged.
        if (SameText(span.Original.Trim(), currentText.Trim()))
            return EditResult.Unchanged;
        // Cheap bound on the length difference before splitting both texts into text elements.
        if (Math.Abs(ScalarCount(span.Original) - ScalarCount(currentText)) > MaxHunkLength)
            return EditResult.Discarded;

        string[] before = TextElements(span.Original);
        string[] after = TextElements(currentText);

        int commonStart = 0;
        while (commonStart < before.Length &&
               commonStart < after.Length &&
               SameText(before[commonStart], after[commonStart]))
            commonStart++;

        int suffixLength = 0;
        while (suffixLength < before.Length - commonStart &&
               suffixLength < after.Length - commonStart &&
               SameText(
                   before[^(suffixLength + 1)],
                   after[^(suffixLength + 1)]))
            suffixLength++;

        // Widen the changed range to whole words: back the shared prefix up
        // to the previous whitespace, and give back shared suffix elements
        // until either side's suffix starts at whitespace.
        while (commonStart > 0 && !IsWhitespace(before[commonStart - 1]))
            commonStart--;
        // Example: "cat sat" edited to "cot sat" gives a prefix of 1; it backs up to 0, so the
        // hunk is "cat" to "cot" at offset 0.
        while (suffixLength > 0 && !IsWhitespace(before[^suffixLength]) &&
               !IsWhitespace(after[^suffixLength]))
            suffixLength--;

        // Offset counts text elements from the start of the span, not from the start of the field.
        EditHunk hunk = new(
            Offset: commonStart,
            Before: string.Concat(before[commonStart..(before.Length - suffixLength)]),
            After: string.Concat(after[commonStart..(after.Length - suffixLength)]));
        if (Math.Max(ScalarCount(hunk.Before), ScalarCount(hunk.After)) > MaxHunkLength)
            return EditResult.Discarded;
        return EditResult.Captured(hunk);
    }

    private static Change? FindChange(string oldValue, string newValue)
    {
        if (string.Equals(oldValue, newValue, StringComparison.Ordinal)) return null;

        int prefix = 0;
        while (prefix < oldValue.Length && prefix < newValue.Length && oldValue[prefix] == newValue[prefix])
            prefix++;
        // Never leave the prefix ending on a high surrogate, so the change does not start inside a
        // pair.
        if (prefix > 0 && char.IsHighSurrogate(oldValue[prefix - 1])) prefix--;

        int suffix = 0;
        while (suffix < oldValue.Length - prefix &&
               suffix < newValue.Length - prefix &&
               oldValue[oldValue.Length - 1 - suffix] == newValue[newValue.Length - 1 - suffix])
            suffix++;
        // Likewise the suffix never starts on a low surrogate.
        if (suffix > 0 && char.IsLowSurrogate(oldValue[oldValue.Length - suffix])) suffix--;

        return new Change(prefix, oldValue.Length - suffix, newValue.Length - suffix);
    }

    private void MoveSpans(Change change, bool isEdit)
    {
        int delta = change.NewEnd - change.OldEnd;
        // A pure insertion at a span's edge belongs to that span; only the first live span
        // touching the point takes it, so adjacent spans are not both grown. Discarded spans
        // touching it still grow, and do not keep it from a live span.
        bool isPureInsertion = isEdit && change.Start == change.OldEnd;
        bool updatedContainingSpan = false;

        foreach (Span span in spans)
        {
            int spanStart = span.Start;
            int spanEnd = span.Start + span.Length;

            bool overlaps = isPureInsertion
                ? !updatedContainingSpan && spanStart <= change.Start && change.Start <= spanEnd
                : spanStart < change.OldEnd && change.Start < spanEnd;

            if (overlaps)
            {
                // Any dictation overlapping an older span, or an edit reaching past either of its
                // ends, discards the span, yet the span still grows to cover the change so later
                // offsets stay consistent.
                if (!isEdit || change.Start < spanStart || spanEnd < change.OldEnd)
                    span.Discarded = true;
                span.Start = Math.Min(spanStart, change.Start);
                // Example: span at 5 with length 4, edit replacing 6..8 with 5 characters gives
                // delta 3 and length 7.
                span.Length = Math.Max(spanEnd, change.OldEnd) + delta - span.Start;
                updatedContainingSpan |= !span.Discarded;
            }
            else if (change.OldEnd <= spanStart)
            {
                span.Start += delta;
            }
        }
    }

    private static string[] TextElements(string text)
    {
        List<string> result = [];
        TextElementEnumerator enumerator = StringInfo.GetTextElementEnumerator(text);
        while (enumerator.MoveNext()) result.Add(enumerator.GetTextElement());
        return [.. result];
    }

    private static bool SameText(string a, string b) =>
        // NFD tokens against NFC strings can report otherwise identical
        // slices as unequal under simple comparison; normalize both.
        string.Equals(a, b, StringComparison.Ordinal) ||
        string.Equals(
            a.Normalize(NormalizationForm.FormC),
            b.Normalize(NormalizationForm.FormC),
            StringComparison.Ordinal);

    /// <summary>
    /// Rebuilds the text rune by rune, so every lone surrogate becomes
    /// U+FFFD.
    /// </summary>
    private static string WithoutLoneSurrogates(string text) =>
        string.Concat(text.EnumerateRunes().Select(rune => rune.ToString()));

    private static bool IsWhitespace(string element) =>
        Rune.IsWhiteSpace(Rune.GetRuneAt(element, 0));

    private static int ScalarCount(string text) => text.EnumerateRunes().Count();

    private readonly record struct Change(int Start, int OldEnd, int NewEnd);

    private sealed class Span(string original, int start, int length)
    {
        public string Original { get; } = original;
        public int Start { get; set; } = start;
        public int Length { get; set; } = length;
        public bool Discarded { get; set; }
    }
}
