namespace ZenviTro.Paste;

/// <summary>
/// Decides whether a paste that replaces the selection captured at push-to-talk start would still
/// land on that selection.
/// </summary>
internal static class EditTargetMatcher
{
    /// <summary>
    /// True when both contexts name the same app, the same focused field and the same selected
    /// text. The selection is compared by its text, not its offsets, because the offsets differ
    /// when one capture read the whole field and the other only the selection.
    /// </summary>
    public static bool Matches(Context captured, Context current)
    {
        return captured.ActiveApplication == current.ActiveApplication
            && captured.ActiveApplicationBundleId == current.ActiveApplicationBundleId
            && captured.ActiveApplicationRuntimeId == current.ActiveApplicationRuntimeId
            && captured.FocusedElementDescription == current.FocusedElementDescription
            && captured.FocusedElementIdentity == current.FocusedElementIdentity
            && SelectedText(captured) == SelectedText(current);
    }

    /// <summary>
    /// Empty for a caret or for offsets that do not fit the field text, so "no selection" in both
    /// contexts counts as the same selection.
    /// </summary>
    private static string SelectedText(Context context)
    {
        var text = context.TextFieldContent ?? "";
        var start = context.SelectionStart;
        var end = context.SelectionEnd;
        return start >= 0 && end > start && end <= text.Length
            ? text.Substring(start, end - start)
            : "";
    }
}
