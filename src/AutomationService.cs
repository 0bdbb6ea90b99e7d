/*
 * Reads what the user is working on in the foreground Windows app, using UI Automation (FlaUI
 * UIA3) and a few Win32 calls. GetTextInfo finds the focused element and pulls its text from the
 * first pattern it supports: Text, then Value with a Text2 caret lookup, then LegacyIAccessible.
 * It caps that text to at most MaxContextChars characters around the selection or caret, applies
 * app-specific cleanup, and then measures the element and caret rectangles under per-monitor DPI
 * awareness. GetActiveAppDetails identifies the foreground process and derives a display name and
 * a runtime id; for the listed browser processes it appends the page host. That host comes from a
 * thread-pool lookup raced against a 400 ms timeout, shared by concurrent callers and cached per
 * window handle for 10 seconds. Focused-element snapshots with search-field detection, editor text
 * collection and disposal of the automation object make up the rest.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using FlaUI.Core;
using FlaUI.Core.AutomationElements;
using FlaUI.Core.Definitions;
using FlaUI.Core.Patterns;
using FlaUI.UIA3;

/// <summary>
/// Owns one UIA3Automation for its whole lifetime and uses it from the calling thread and from
/// thread-pool tasks; Dispose releases it.
/// </summary>
public class AutomationService : IAutomationService, IDisposable
{
    #region Windows API P/Invoke

    // Windows API functions for process management
    // GetWindowThreadProcessId uses out parameters, so we need explicit P/Invoke
    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    /// <summary>
    /// The process id arrives through the out parameter; the returned thread id is not used here.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);

    /// <summary>
    /// Follows a two-call length-probe pattern: a call with a null buffer reports the needed length
    /// through applicationUserModelIdLength, and a second call fills the buffer (see
    /// GetProcessApplicationUserModelId).
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetApplicationUserModelId(
        nint hProcess,
        ref uint applicationUserModelIdLength,
        StringBuilder applicationUserModelId);

    /// <summary>
    /// Returns the thread's previous awareness context, or zero on failure; ReadGeometry keeps that
    /// value to restore it afterwards and to detect failure.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern nint SetThreadDpiAwarenessContext(nint dpiContext);

    /// <summary>
    /// Pseudo-handle passed to SetThreadDpiAwarenessContext while ReadGeometry reads rectangles, so
    /// coordinates are read per monitor rather than scaled for a DPI-unaware thread.
    /// </summary>
    private static readonly nint DpiAwarenessContextPerMonitorAwareV2 = new(-4);

    /// <summary>
    /// Keyed by process name without extension and matched case-insensitively;
    /// ResolveProcessDisplayName checks it before any file metadata, so an entry here always wins.
    /// </summary>
    private static readonly Dictionary<string, string> KnownProcessDisplayNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["EXCEL"] = "Microsoft Excel",
        ["MSACCESS"] = "Microsoft Access",
        ["MSPUB"] = "Microsoft Publisher",
        ["ONENOTE"] = "Microsoft OneNote",
        ["OUTLOOK"] = "Microsoft Outlook",
        ["POWERPNT"] = "Microsoft PowerPoint",
        ["VISIO"] = "Microsoft Visio",
        ["WINWORD"] = "Microsoft Word"
    };

    #endregion

    #region Private Fields

    /// <summary>
    /// Single automation root for focused-element and window-handle lookups, including those made
    /// on thread-pool tasks by GetBrowserUrlInternal and GetEditorTexts.
    /// </summary>
    private readonly UIA3Automation _uia3;
    /// <summary>
    /// Single-entry cache: a lookup for another window replaces it, and null means nothing is
    /// cached (set by ClearBrowserUrlCache).
    /// </summary>
    private BrowserUrlCache _urlCache;
    /// <summary>
    /// A cached entry younger than this, measured with DateTime.Now, is reused by
    /// GetBrowserUrlAsync.
    /// </summary>
    private readonly TimeSpan _cacheExpiration = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Time budget for one URL lookup, used both by the call that starts a lookup and by callers
    /// waiting on a shared one.
    /// </summary>
    private readonly int _urlLookupTimeoutMs = 400;
    /// <summary>
    /// At most one pending lookup per window handle, so concurrent callers for the same window
    /// await the same task; the starting call removes the entry when it finishes.
    /// </summary>
    private readonly ConcurrentDictionary<nint, Task<string>> _inFlightUrlLookups = new ();

    /// <summary>
    /// Compared with the lower-cased process name; only these processes get a URL appended to their
    /// label.
    /// </summary>
    private readonly string[] _browserProcessNames = { "chrome", "msedge", "comet" };
    private readonly bool _verbose;
    private readonly SelsaTix _logger;
    private readonly EditorFileCollector _editorFileCollector;

    #endregion

    #region Private Classes

    /// <summary>
    /// Result of the most recent URL lookup; after a timeout Url is an empty string, so that window
    /// gets an empty URL from the cache until the entry expires.
    /// </summary>
    private class BrowserUrlCache
    {
        public string Url { get; set; }
        public string ProcessName { get; set; } = "";
        public nint WindowHandle { get; set; }
        public DateTime CacheTime { get; set; }
        public int LookupTimeMs { get; set; }
    }

    #endregion

    #region Constructor

    /// <summary>
    /// verbose enables extra debug and error logging in the text, geometry and URL-tree paths;
    /// errors in GetActiveAppDetails and the browser lookup are logged either way.
    /// </summary>
    public AutomationService(bool verbose = false)
    {
        _logger = SelsaTix.Shared;
        _verbose = verbose;
        _uia3 = new UIA3Automation();
        _editorFileCollector = new EditorFileCollector();
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Retrieves text information from the currently focused UI element.
    /// </summary>
    /// <remarks>This method tries the UI Automation text sources in turn (TextPattern, ValuePattern with Text2Pattern caret lookup, LegacyIAccessiblePattern). For very large text content, it returns a 3000-character window around the selection or caret position. The method handles both selected text and cursor position information when available.</remarks>
    /// <returns>A tuple containing the following elements: - active text extracted from the focused element; - a tuple with the caret position within the text (or -1,-1 if not available); - framework-neutral geometry for the focused element and caret.</returns>
    public (string activeText, (int caretPosition, int selectionEnd) textSelectionCaret, FocusedElementGeometry geometry) GetTextInfo(string bundleId = null, string appName = null)
    {
        // ReadTextInfo hands back the element and range it actually used, so the geometry always
        // describes the same element as the text; with no focused element the geometry stays
        // default.
        var (activeText, textSelectionCaret) = ReadTextInfo(bundleId, appName, out var focusedElement, out var selectedRange);
        var geometry = focusedElement is not null
            ? ReadGeometry(focusedElement, selectedRange)
            : default(FocusedElementGeometry);
        return (activeText, textSelectionCaret, geometry);
    }

    /// <summary>
    /// Returns the text plus (start, end) of the selection relative to that text; equal values mean
    /// a caret and (-1, -1) means unknown. The out values are reset first so early returns leave
    /// them null, and every failure returns ("", (-1, -1)) instead of throwing.
    /// </summary>
    private (string activeText, (int caretPosition, int selectionEnd) textSelectionCaret) ReadTextInfo(string bundleId, string appName, out AutomationElement focusedElement, out ITextRange selectedRange)
    {
        focusedElement = null;
        selectedRange = null;
        try
        {
            // Get the focused element using UIA3
            focusedElement = _uia3.FocusedElement();
            if (focusedElement == null)
            {
                return ("", (-1, -1));
            }

            // Try to get text pattern first (for text editors)
            var textPattern = focusedElement.Patterns.Text.PatternOrDefault;
            if (textPattern != null)
            {
                // Get document text (limited to prefix for optimization)
                var documentRange = textPattern.DocumentRange;
                // Asking for one character beyond the cap shows whether the document exceeds it
                // without fetching the rest: a 5000-character document yields 3001 characters here
                // and takes the windowed path.
                var documentHead = documentRange.GetText(MaxContextChars + 1);

                var documentLength = documentHead.Length;

                // Text longer than the cap is windowed around the selection or caret.
                if (documentLength > MaxContextChars)
                {
                    // Offsets past the cap cannot be taken from documentHead, so
                    // GetWindowedTextInfo builds the window from UIA ranges around the selection
                    // instead.
                    var windowedResult = GetWindowedTextInfo(textPattern, documentHead, out selectedRange);
                    return ProcessAppSpecificText(windowedResult, bundleId, appName);
                }

                // Get current selection or caret position
                try
                {
                    var selections = textPattern.GetSelection();
                    if (selections != null && selections.Length > 0)
                    {
                        // Get the first selection range
                        var selectionRange = selections[0];
                        selectedRange = selectionRange;
                        var selectedText = selectionRange.GetText(MaxSelectionChars + 1);

                        // The clone is shrunk to run from document start to selection start, so
                        // the length of its text is the selection's start offset; with "Hello
                        // world" and "world" selected, textBefore is "Hello " and the result is
                        // (6, 11).
                        var textBeforeRange = documentRange.Clone();
                        textBeforeRange.MoveEndpointByRange(
                            TextPatternRangeEndpoint.End,
                            selectionRange,
                            TextPatternRangeEndpoint.Start);
                        var textBefore = textBeforeRange.GetText(MaxContextChars + 1);

                        (string, (int, int)) result;
                        // An empty selection text means a degenerate range, which is the caret.
                        if (string.IsNullOrEmpty(selectedText))
                        {
                            var caretPosition = textBefore.Length;
                            if (_verbose)
                            {
                                _logger.Debug($"Caret position: {caretPosition}");
                                _logger.Debug($"Text before: \"{textBefore}\"");
                                _logger.Debug($"Text after: \"{documentHead.Substring(caretPosition)}\"");
                            }
                            // Keeps the caret inside the returned text; an offset past its end is
                            // reported as unknown.
                            result = caretPosition <= documentHead.Length
                                ? (documentHead, (caretPosition, caretPosition))
                                : (documentHead, (-1, -1));
                        }
                        else
                        {
                            // BuildSelectionResult reports offsets only when the text at them
                            // equals the selected text.
                            result = BuildSelectionResult(documentHead, textBefore.Length, selectedText);
                        }
                        return ProcessAppSpecificText(result, bundleId, appName);
                    }
                }
                catch (Exception ex)
                {
                    // A failed selection read falls through to the result below, which still
                    // returns the text but no offsets.
                    if (_verbose) _logger.Error($"Error getting text selection: {ex.Message}");
                }

                // Fallback if there is no selection range or it could not be read.
                return ProcessAppSpecificText((documentHead, (-1, -1)), bundleId, appName);
            }

            // Try ValuePattern as fallback
            var valuePattern = focusedElement.Patterns.Value.PatternOrDefault;
            if (valuePattern != null)
            {
                // The value holds the whole content with no cap; the caret offset, if any, comes
                // from Text2 below.
                var content = valuePattern.Value.ValueOrDefault ?? "";


                var textPattern2 = focusedElement.Patterns.Text2.PatternOrDefault;
                if (textPattern2 != null)
                {
                    try
                    {
                        // The caret range is degenerate; the text from document start up to it has
                        // the caret offset as its length.
                        var caretRange = textPattern2.GetCaretRange(out var active);
                        if (caretRange != null)
                        {
                            selectedRange = caretRange;
                            var textBeforeRange = textPattern2.DocumentRange.Clone();
                            textBeforeRange.MoveEndpointByRange(TextPatternRangeEndpoint.End, caretRange,
                                TextPatternRangeEndpoint.Start);
                            var textBefore = textBeforeRange.GetText(MaxContextChars + 1);
                            // A prefix longer than the cap was cut at MaxContextChars + 1
                            // characters, so its length no longer equals the caret offset; such a
                            // caret (say at 4000) falls through to the no-caret result.
                            if (textBefore.Length <= MaxContextChars)
                            {
                                var windowedResult = ClampContentAroundCaret(content, textBefore.Length);
                                return ProcessAppSpecificText(windowedResult, bundleId, appName);
                            }
                        }
                    }
                    catch
                    {
                        // Fallback below.
                    }
                }

                // Reached when there is no Text2 pattern, no caret range, an over-long prefix or
                // an error; -1 asks for the head with no offsets.
                var result = ClampContentAroundCaret(content, -1);
                return ProcessAppSpecificText(result, bundleId, appName);
            }

            // Try LegacyIAccessiblePattern as final fallback
            var legacyPattern = focusedElement.Patterns.LegacyIAccessible.PatternOrDefault;
            if (legacyPattern != null)
            {
                // LegacyIAccessible offers no caret position, so only the clamped head is
                // returned.
                var content = legacyPattern.Value.ValueOrDefault ?? "";

                var result = ClampContentAroundCaret(content, -1);
                return ProcessAppSpecificText(result, bundleId, appName);
            }

            // No supported text pattern found
            return ("", (-1, -1));
        }
        catch (Exception ex)
        {
            if (_verbose) _logger.Error($"Error getting text info: {ex.Message}");
            return ("", (-1, -1));
        }
    }

    /// <summary>
    /// Cap on returned text in UTF-16 code units; reads ask for one more to detect when the source
    /// is longer.
    /// </summary>
    internal const int MaxContextChars = 3000;
    /// <summary>
    /// Selections longer than this are returned without offsets and without a caret rectangle.
    /// </summary>
    internal const int MaxSelectionChars = 3000;

    /// <summary>
    /// Switches this thread's DPI awareness only for the duration of the reads and restores it in
    /// finally; if the switch fails (zero previous context) nothing is read and default geometry is
    /// returned.
    /// </summary>
    private FocusedElementGeometry ReadGeometry(
        AutomationElement element,
        ITextRange selectedRange)
    {
        var previousDpiAwarenessContext = SetThreadDpiAwarenessContext(DpiAwarenessContextPerMonitorAwareV2);
        if (previousDpiAwarenessContext == IntPtr.Zero)
        {
            return default;
        }

        try
        {
            var rectangle = element.Properties.BoundingRectangle.ValueOrDefault;
            // A zero-width or zero-height rectangle is treated as no frame, so CaretRect then
            // skips its frame checks.
            Rectangle? frame = rectangle.Width > 0 && rectangle.Height > 0 ? rectangle : null;
            Rectangle? caret = selectedRange is null ? null : CaretRect(selectedRange, frame);
            return new FocusedElementGeometry(ToScreenRect(frame), ToScreenRect(caret));
        }
        catch (Exception ex)
        {
            if (_verbose) _logger.Error("Error getting focused element geometry: " + ex.Message);
            return default;
        }
        finally
        {
            SetThreadDpiAwarenessContext(previousDpiAwarenessContext);
        }
    }

    /// <summary>
    /// Picks a caret rectangle in this order: union of the selection's boxes, a narrow box the
    /// range itself reports, a zero-width bar at the left edge of the next character, or one at the
    /// right edge of the previous character; null when none passes the frame checks.
    /// </summary>
    private Rectangle? CaretRect(ITextRange range, Rectangle? frame)
    {
        // A box is usable when its centre lies in the frame grown 4 px on every side and it is at
        // most 4 px taller than the frame; with frame (100,100,200,20), a box centred at (150,110)
        // of height 18 passes and one of height 30 fails. Without a frame, any positive height
        // passes.
        bool IsUsable(Rectangle r)
        {
            if (r.Height <= 0) return false;
            return frame is not Rectangle f
                || (Rectangle.Inflate(f, 4, 4).Contains(r.X + r.Width / 2, r.Y + r.Height / 2)
                    && r.Height <= f.Height + 4);
        }
        // Also rejects a box that, grown 4 px, encloses the whole frame, i.e. a box for the entire
        // element rather than for a character.
        bool IsLineBox(Rectangle r)
        {
            if (!IsUsable(r)) return false;
            return frame is not Rectangle f
                || !Rectangle.Inflate(r, 4, 4).Contains(f);
        }
        try
        {
            var rects = range.GetBoundingRectangles();
            // One character is enough to tell a selection from a caret.
            var selectedText = range.GetText(1);
            if (!String.IsNullOrEmpty(selectedText))
            {
                // The union of all line boxes gives one rectangle covering a multi-line selection;
                // no boxes or an unusable union gives null.
                return rects.Length == 0
                    ? null
                    : (Rectangle?)rects.Aggregate(Rectangle.Union)
                        is Rectangle r && IsUsable(r) ? r : null;
            }
            // A usable box at most 4 px wide is taken to be the caret itself and returned
            // unchanged.
            if (rects.Length > 0 && IsUsable(rects[0]) && rects[0].Width <= 4)
            {
                return rects[0];
            }
            // Neighbouring character boxes; boxes covering the whole element frame are skipped.
            var before = range.Clone();
            // MoveEndpointByUnit returns how far it moved, 0 at document end; the first line-sized
            // box of the following character supplies the left edge and height of a zero-width
            // caret.
            if (before.MoveEndpointByUnit(TextPatternRangeEndpoint.End, TextUnit.Character, 1) > 0
                && before.GetBoundingRectangles().FirstOrDefault(IsLineBox) is { Height: > 0 } b)
            {
                return new Rectangle(b.Left, b.Top, 0, b.Height);
            }
            // When there is no following character, moving Start back by one gives the character
            // before the caret, and the caret sits at its right edge.
            var at = range.Clone();
            // At document start the move returns 0 and this step is skipped; LastOrDefault takes
            // the box of the character directly before the caret.
            if (at.MoveEndpointByUnit(
                    TextPatternRangeEndpoint.Start, TextUnit.Character, -1) < 0
                && at.GetBoundingRectangles().LastOrDefault(IsLineBox) is { Height: > 0 } a)
            {
                return new Rectangle(a.Right, a.Top, 0, a.Height);
            }
            return null;
        }
        catch (Exception ex)
        {
            if (_verbose) _logger.Error("Error getting caret rect: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Copies the rectangle as is, with no coordinate conversion; null stays null.
    /// </summary>
    private static ScreenRect ToScreenRect(Rectangle? rect)
        => rect is not { } r
            ? null
            : new ScreenRect(r.X, r.Y, r.Width, r.Height);

    /// <summary>
    /// Builds a window of at most MaxContextChars characters from UIA ranges, splitting the budget
    /// left over by the selection evenly before and after it; offsets in the result are relative to
    /// the window start. With a 1000-character selection the budget is 2000: 1000 before and 1000
    /// after.
    /// </summary>
    private (string, (int, int)) GetWindowedTextInfo(ITextPattern textPattern, string documentHead, out ITextRange selectedRange)
    {
        selectedRange = null;
        try
        {
            var selections = textPattern.GetSelection();
            if (selections != null && selections.Length > 0)
            {
                var selectionRange = selections[0];
                var selectedText = selectionRange.GetText(MaxSelectionChars + 1);
                // The extra character read marks a selection as longer than MaxSelectionChars.
                var selectionTooLong = selectedText.Length > MaxSelectionChars;
                var windowRange = selectionRange.Clone();
                if (selectionTooLong)
                {
                    // An over-long selection yields its first MaxContextChars characters with no
                    // offsets, and selectedRange stays null so no caret rectangle is measured.
                    return (WithoutSplitEmojiAtEnd(windowRange.GetText(MaxContextChars)), (-1, -1));
                }
                selectedRange = selectionRange;
                var contextBudget = MaxContextChars - selectedText.Length;
                var beforeBudget = contextBudget / 2;
                var afterBudget = contextBudget - beforeBudget;

                // Near the document start the start endpoint moves back fewer characters than
                // asked, so the actual count is measured next instead of assumed.
                windowRange.MoveEndpointByUnit(TextPatternRangeEndpoint.Start, TextUnit.Character, -beforeBudget);
                var measureRange = windowRange.Clone();
                measureRange.MoveEndpointByRange(TextPatternRangeEndpoint.End, selectionRange, TextPatternRangeEndpoint.Start);
                var charsBefore = measureRange.GetText(MaxContextChars).Length;

                // If more text precedes the selection than fits beside it, move the
                // window start forward and measure again.
                var beforeLimit = Math.Max(0, MaxContextChars - selectedText.Length);
                // For example, with a 1000-character selection the limit is 2000; a measured 2100
                // moves the start forward 100 and the count is measured again.
                if (charsBefore > beforeLimit)
                {
                    windowRange.MoveEndpointByUnit(TextPatternRangeEndpoint.Start, TextUnit.Character, charsBefore - beforeLimit);
                    measureRange = windowRange.Clone();
                    measureRange.MoveEndpointByRange(TextPatternRangeEndpoint.End, selectionRange, TextPatternRangeEndpoint.Start);
                    charsBefore = measureRange.GetText(MaxContextChars).Length;
                }

                // Budget the start side could not use goes to the end side. Example: a
                // 10-character selection at offset 200 gives budget 2990, 1495 per side, shortfall
                // 1295, so the end moves 2790 past the selection and the window is 200 + 10 + 2790
                // = 3000.
                var shortfall = Math.Max(0, beforeBudget - charsBefore);
                windowRange.MoveEndpointByUnit(TextPatternRangeEndpoint.End, TextUnit.Character, afterBudget + shortfall);
                // The cut at MaxContextChars can split a surrogate pair; the dangling high
                // surrogate is dropped, which leaves the offsets unchanged.
                return BuildWindowedResult(WithoutSplitEmojiAtEnd(windowRange.GetText(MaxContextChars)), charsBefore, selectedText.Length);
            }
        }
        catch (Exception ex)
        {
            if (_verbose) _logger.Error($"Error getting windowed text selection: {ex.Message}");
        }

        // No selection, or reading it failed: return the clamped prefix with no caret info.
        return (Head(documentHead), (-1, -1));
    }

    /// <summary>
    /// Accepts offsets only when the selection lies fully inside the text; with a 100-character
    /// window and a 10-character selection, charsBeforeSelection up to 90 is accepted and 91 gives
    /// (-1, -1).
    /// </summary>
    internal static (string, (int, int)) BuildWindowedResult(
        string windowText,
        int charsBeforeSelection,
        int selectionLength)
    {
        if (charsBeforeSelection < 0
            || selectionLength < 0
            || selectionLength > MaxSelectionChars
            || charsBeforeSelection > windowText.Length - selectionLength)
        {
            return (windowText, (-1, -1));
        }

        return (
            windowText,
            (charsBeforeSelection, charsBeforeSelection + selectionLength));
    }

    /// <summary>
    /// Adds an ordinal check that the text at the computed offsets equals the selected text; any
    /// mismatch returns the full text with (-1, -1).
    /// </summary>
    internal static (string, (int, int)) BuildSelectionResult(
        string fullText,
        int charsBeforeSelection,
        string selectedText)
    {
        var result = BuildWindowedResult(
            fullText,
            charsBeforeSelection,
            selectedText.Length);

        var (selectionStart, selectionEnd) = result.Item2;
        if (selectionStart < 0
            || !fullText.AsSpan(selectionStart, selectionEnd - selectionStart)
                .SequenceEqual(selectedText.AsSpan()))
        {
            return (fullText, (-1, -1));
        }

        return result;
    }

    /// <summary>
    /// A caret of -1 means unknown, and any value outside -1..content.Length also gives the head
    /// without offsets. Content within the cap comes back whole with the caret unchanged. Longer
    /// content gets a window centred on the caret and shifted back inside the bounds: 10000
    /// characters with the caret at 9500 gives start 8000, end 10000, start pulled back to 7000,
    /// and caret 2500 in the result.
    /// </summary>
    internal static (string, (int, int)) ClampContentAroundCaret(
        string content,
        int caretPosition)
    {
        if (caretPosition < -1 || caretPosition > content.Length)
        {
            return (Head(content), (-1, -1));
        }

        if (content.Length <= MaxContextChars)
        {
            return (content, (caretPosition, caretPosition));
        }

        if (caretPosition < 0)
        {
            return (Head(content), (-1, -1));
        }

        var start = Math.Max(0,
            caretPosition
                - (MaxContextChars / 2));
        var end = Math.Min(
            content.Length,
            start + MaxContextChars);
        start = Math.Max(0, end - MaxContextChars);
        // A window must not begin with the second half of a surrogate pair, so the start skips it;
        // the caret offset is computed from the moved start.
        if (char.IsLowSurrogate(content[start]))
        {
            start++;
        }
        // end is exclusive, so a low surrogate at end means its high surrogate is the window's
        // last character; moving end back drops that half pair.
        if (end < content.Length && char.IsLowSurrogate(content[end]))
        {
            end--;
        }
        return (content.Substring(start, end - start), (caretPosition - start, caretPosition - start));
    }

    /// <summary>
    /// Returns the first MaxContextChars characters, minus a dangling high surrogate, or the whole
    /// string when it is short enough.
    /// </summary>
    private static string Head(string content)
        => content.Length > MaxContextChars
            ? WithoutSplitEmojiAtEnd(content.Substring(0, MaxContextChars))
            : content;

    /// <summary>
    /// Removes only a trailing high surrogate, i.e. the first half of any character outside the
    /// Basic Multilingual Plane cut at the end.
    /// </summary>
    internal static string WithoutSplitEmojiAtEnd(string text)
        => text.Length > 0 && char.IsHighSurrogate(text[^1])
            ? text[..^1]
            : text;

    /// <summary>
    /// Only the two apps AppSpecificTextProcessing recognises are changed; the selection end shifts
    /// by the same amount as the caret, so a selection keeps its length: caret 10 moved to 7 turns
    /// end 15 into 12.
    /// </summary>
    private (string, (int, int)) ProcessAppSpecificText(
        (string activeText, (int caretPosition, int selectionEnd) textSelectionCaret) result,
        string bundleId,
        string appName)
    {
        if (AppSpecificTextProcessing.IsNotionApp(bundleId, appName))
        {
            var (processedText, newCaretPosition) = AppSpecificTextProcessing.RemoveNotionPlaceholders(result.activeText, result.textSelectionCaret.caretPosition);
            var caretShift = newCaretPosition - result.textSelectionCaret.caretPosition;
            var newSelectionEnd = result.textSelectionCaret.selectionEnd + caretShift;
            return (processedText, (newCaretPosition, newSelectionEnd));
        }
        else if (AppSpecificTextProcessing.IsGeminiApp(bundleId, appName))
        {
            var (processedText, newCaretPosition) = AppSpecificTextProcessing.ProcessGeminiText(result.activeText, result.textSelectionCaret.caretPosition);
            var caretShift = newCaretPosition - result.textSelectionCaret.caretPosition;
            var newSelectionEnd = result.textSelectionCaret.selectionEnd + caretShift;
            return (processedText, (newCaretPosition, newSelectionEnd));
        }
        return result;
    }

    /// <summary>
    /// Label is the display name, or "display name: host" for a listed browser whose URL was found;
    /// BundleID is the process name; DockApplicationName is empty on every path here. Any exception
    /// is logged and yields four empty strings.
    /// </summary>
    public (string Label, string BundleID, string DockApplicationName, string RuntimeID) GetActiveAppDetails()
    {
        try
        {
            nint foregroundWindow = GetForegroundWindow();
            if (foregroundWindow == nint.Zero)
            {
                return (string.Empty, string.Empty, string.Empty, string.Empty);
            }

            GetWindowThreadProcessId(foregroundWindow, out uint processId);

            using var process = Process.GetProcessById((int)processId);
            if (process == null)
            {
                return (string.Empty, string.Empty, string.Empty, string.Empty);
            }

            var processName = process.ProcessName ?? string.Empty;
            var appUserModelId = GetProcessApplicationUserModelId(process);
            // The runtime id depends only on the process name and AUMID, not on the browser URL.
            var runtimeId = ResolveAutoEnterRuntimeId(processName, appUserModelId);
            // Provide the MainModule lookup as the fallback when the static
            // catalog doesn't have a fixed mapping for this process.
            string displayName = ResolveProcessDisplayName(
                processName,
                () => process.MainModule?.FileVersionInfo);

            // ProcessName has no ".exe", so the plain lower-case names in _browserProcessNames
            // match directly.
            if (_browserProcessNames.Contains(processName.ToLower()))
            {
                // Blocks the calling thread until the lookup finishes or its 400 ms race ends;
                // ConfigureAwait(false) lets the continuations run without the caller's context.
                string url = GetBrowserUrlAsync(foregroundWindow, processName).ConfigureAwait(false).GetAwaiter().GetResult();
                if (!string.IsNullOrEmpty(url))
                {
                    return ($"{displayName}: {url}", processName, string.Empty, runtimeId);
                }
            }

            return (displayName ?? processName, processName, string.Empty, runtimeId);
        }
        catch (Exception ex)
        {
            _logger.Error($"Error getting active app details: {ex.Message}");
            return (string.Empty, string.Empty, string.Empty, string.Empty);
        }
    }

    /// <summary>
    /// An AUMID containing '!' gives "aumid:" plus the trimmed AUMID, e.g. "Pkg!App" gives
    /// "aumid:Pkg!App"; otherwise the result is "process:" plus the file name without extension, so
    /// "notepad.exe " gives "process:notepad".
    /// </summary>
    internal static string ResolveAutoEnterRuntimeId(
        string processName,
        string applicationUserModelId)
    {
        var normalizedProcessName = Path.GetFileNameWithoutExtension(processName.Trim());
        var normalizedAumid = applicationUserModelId?.Trim();
        if (!string.IsNullOrEmpty(normalizedAumid)
            && normalizedAumid.Contains('!', StringComparison.Ordinal))
        {
            return "aumid:" + normalizedAumid;
        }

        return "process:" + normalizedProcessName;
    }

    /// <summary>
    /// Returns null when the process has no AUMID, when the probe or second call fails, or when one
    /// of the listed exceptions is thrown.
    /// </summary>
    private static string GetProcessApplicationUserModelId(Process process)
    {
        try
        {
            uint length = 0;
            // Probe for the required buffer length. Only ERROR_INSUFFICIENT_BUFFER (122)
            // indicates that the process has an AUMID.
            if (GetApplicationUserModelId(process.Handle, ref length, null) != 122 || length == 0)
            {
                return null;
            }

            var buffer = new StringBuilder((int)length);
            int result = GetApplicationUserModelId(process.Handle, ref length, buffer);
            // The length filled in by the probe sizes the buffer; any nonzero result on the second
            // call gives null.
            return result == 0 ? buffer.ToString() : null;
        }
        catch (Exception ex) when (
            ex is System.ComponentModel.Win32Exception
            || ex is InvalidOperationException
            || ex is NotSupportedException
            // A system without the AUMID API (Wine) has no AUMID to give.
            || ex is EntryPointNotFoundException)
        {
            return null;
        }
    }

    /// <summary>
    /// Resolve the user-facing display name for a process. Falls through:
    ///   1. Our hand-curated <see cref="KnownProcessDisplayNames"/> catalog
    ///      (Microsoft Office apps' executables don't carry branded
    ///      FileDescription / ProductName metadata, so we map them explicitly).
    ///   2. <see cref="FileVersionInfo.FileDescription"/> from the main module
    ///      — the friendly app description developers populate at build time.
    ///   3. <see cref="FileVersionInfo.ProductName"/> from the main module.
    ///   4. Raw process name as the last fallback.
    /// </summary>
    /// <remarks>
    /// Takes the <see cref="FileVersionInfo"/> as a lazy supplier rather than
    /// the <see cref="Process"/> itself so tests can exercise the lookup
    /// order without spinning up a real process.
    /// </remarks>
    internal static string ResolveProcessDisplayName(
        string processName,
        System.Func<System.Diagnostics.FileVersionInfo> getVersionInfo)
    {
        // A catalog match returns before getVersionInfo is invoked, so those processes never touch
        // MainModule.
        if (KnownProcessDisplayNames.TryGetValue(processName, out var knownName))
        {
            return knownName;
        }

        try
        {
            // The supplier runs inside the try, so its Win32, invalid-operation and not-supported
            // exceptions are logged at debug level and fall through to the process name; other
            // exception types reach the caller.
            var versionInfo = getVersionInfo.Invoke();
            if (!string.IsNullOrEmpty(versionInfo?.FileDescription))
            {
                return versionInfo.FileDescription;
            }
            if (!string.IsNullOrEmpty(versionInfo?.ProductName))
            {
                return versionInfo.ProductName;
            }
        }
        catch (Exception ex) when (
            ex is System.ComponentModel.Win32Exception
            || ex is InvalidOperationException
            || ex is NotSupportedException)
        {
            SelsaTix.Shared.Debug(
                $"Unable to read process metadata for '{processName}': {ex.Message}");
        }

        // Reached when both metadata fields are empty, when versionInfo is null, or after a caught
        // exception.
        return processName;
    }

    /// <summary>
    /// Each call does the full foreground lookup, including any browser URL lookup.
    /// </summary>
    public (string label, string dockApplicationName) GetActiveAppInfo()
    {
        var (label, _, dockApplicationName, _) = GetActiveAppDetails();
        return (label, dockApplicationName);
    }

    /// <summary>
    /// Same full lookup as GetActiveAppInfo, keeping only the label.
    /// </summary>
    public string GetActiveApp()
    {
        var (label, _) = GetActiveAppInfo();
        return label;
    }

    /// <summary>
    /// Checks the cache first, then joins an in-flight lookup, then starts a new lookup raced
    /// against the timeout. Both a success and a timeout overwrite the cache; an exception from the
    /// lookup is logged and returns an empty string without touching the cache.
    /// </summary>
    private async Task<string> GetBrowserUrlAsync(nint hwnd, string processName)
    {
        var totalStopwatch = Stopwatch.StartNew();
        try
        {
            // The cache is keyed only by window handle, so within 10 seconds any call for the same
            // window returns the stored host.
            if (_urlCache != null &&
                _urlCache.WindowHandle == hwnd &&
                DateTime.Now - _urlCache.CacheTime < _cacheExpiration)
            {
                _logger.Debug($"[BrowserURL] Cache hit - Browser: {processName}, URL: {_urlCache.Url}");
                return _urlCache.Url ?? string.Empty;
            }

            // Concurrent callers for the same window share one lookup and its timeout, on which
            // they get an empty URL; if it faulted, it is removed and a new one started.
            if (_inFlightUrlLookups.TryGetValue(hwnd, out var existingLookup))
            {
                try
                {
                    // A waiter on a shared lookup never writes the cache; only the call that
                    // started the lookup does.
                    return await existingLookup.WaitAsync(TimeSpan.FromMilliseconds(_urlLookupTimeoutMs)).ConfigureAwait(false);
                }
                catch (TimeoutException)
                {
                    return string.Empty;
                }
                catch
                {
                    // Leaves the catch and starts a new lookup below.
                    _inFlightUrlLookups.TryRemove(hwnd, out _);
                }
            }

            Task<string> lookupTask = GetBrowserUrlInternalAsync(hwnd, processName);
            // The indexer replaces any entry already stored for this handle.
            _inFlightUrlLookups[hwnd] = lookupTask;

            try
            {
                // The delay is tied to cts so it can be cancelled as soon as the lookup wins the
                // race.
                using var cts = new System.Threading.CancellationTokenSource(_urlLookupTimeoutMs);

                var timeoutTask = Task.Delay(_urlLookupTimeoutMs, cts.Token);
                // WhenAny does not throw for a faulted lookup; the await below rethrows, which
                // lands in the outer catch.
                var completedTask = await Task.WhenAny(lookupTask, timeoutTask).ConfigureAwait(false);

                if (completedTask == lookupTask)
                {
                    cts.Cancel();
                    var url = await lookupTask.ConfigureAwait(false);
                    totalStopwatch.Stop();

                    _urlCache = new BrowserUrlCache
                    {
                        Url = url,
                        ProcessName = processName,
                        WindowHandle = hwnd,
                        CacheTime = DateTime.Now,
                        LookupTimeMs = (int)totalStopwatch.ElapsedMilliseconds
                    };

                    return url;
                }
                else
                {
                    totalStopwatch.Stop();
                    _logger.Warning($"[BrowserURL] Lookup timed out after {_urlLookupTimeoutMs}ms");

                    // Caching the timeout as an empty URL makes repeat calls within 10 seconds
                    // return at once instead of starting new lookups; the unfinished lookup keeps
                    // running and its result is not used.
                    _urlCache = new BrowserUrlCache
                    {
                        Url = string.Empty,
                        ProcessName = processName,
                        WindowHandle = hwnd,
                        CacheTime = DateTime.Now,
                        LookupTimeMs = _urlLookupTimeoutMs
                    };

                    return string.Empty;
                }
            }
            finally
            {
                // Runs whether the lookup won, timed out or threw, so the next call after a cache
                // miss starts a fresh lookup.
                _inFlightUrlLookups.TryRemove(hwnd, out _);
            }
        }
        catch (Exception ex)
        {
            totalStopwatch.Stop();
            _logger.Error($"Error getting browser URL after {totalStopwatch.ElapsedMilliseconds}ms: {ex.Message}");
            return string.Empty;
        }
    }

    private async Task<string> GetBrowserUrlInternalAsync(nint hwnd, string processName)
    {
        // Task.Run moves the synchronous UIA work to the thread pool, so the caller can race it
        // against the timeout.
        return await Task.Run(() => GetBrowserUrlInternal(hwnd, processName)).ConfigureAwait(false);
    }

    /// <summary>
    /// Resolves the window handle to an automation element and applies the document strategy; any
    /// failure gives an empty string, and in verbose mode the tree is logged to depth 5.
    /// </summary>
    private string GetBrowserUrlInternal(nint hwnd, string processName)
    {
        AutomationElement element = null;
        try
        {
            element = _uia3.FromHandle(hwnd);
            if (element == null)
            {
                return string.Empty;
            }
        }
        catch (Exception ex)
        {
            _logger.Warning($"[BrowserURL] Failed to get automation element from handle: {ex.Message}");
            return string.Empty;
        }

        var strategyStopwatch = Stopwatch.StartNew();
        var url = GetUrlFromDocumentStrategy(element, processName, strategyStopwatch);
        strategyStopwatch.Stop();

        if (!string.IsNullOrEmpty(url))
        {
            _logger.Debug($"[BrowserURL] Success - Browser: {processName}, Time: {strategyStopwatch.ElapsedMilliseconds}ms, URL: {url}");
            return url;
        }

        _logger.Warning($"[BrowserURL] Failed - Browser: {processName}, Time: {strategyStopwatch.ElapsedMilliseconds}ms");
        if (_verbose)
        {
            _logger.Debug("[BrowserURL] Printing automation tree for debugging:");
            PrintAutomationTreeForUrl(element, 0, 5);
        }

        return string.Empty;
    }

    /// <summary>
    /// The "comet" process searches several documents; every other browser uses the first Document
    /// descendant. Any exception gives an empty string.
    /// </summary>
    private string GetUrlFromDocumentStrategy(AutomationElement element, string processName, Stopwatch stopwatch)
    {
        try
        {
            if (processName.Equals("comet", StringComparison.OrdinalIgnoreCase))
            {
                return FindCometUrl(element);
            }

            var documentElement = element.FindFirstDescendant(cf => cf.ByControlType(FlaUI.Core.Definitions.ControlType.Document));
            if (documentElement == null)
            {
                return string.Empty;
            }

            return ExtractUrlFromDocument(documentElement);
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Checks at most the first 10 Document descendants and returns the first non-empty URL not
    /// rejected by ShouldSkipUrl; if none qualifies, the first document is read again, so its URL
    /// is returned even when it was rejected.
    /// </summary>
    private string FindCometUrl(AutomationElement element)
    {
        try
        {
            var documents = element.FindAllDescendants(cf => cf.ByControlType(FlaUI.Core.Definitions.ControlType.Document));

            if (documents == null || documents.Length == 0)
            {
                return string.Empty;
            }

            var maxChecks = Math.Min(documents.Length, 10);
            for (int i = 0; i < maxChecks; i++)
            {
                var url = ExtractUrlFromDocument(documents[i]);
                if (!string.IsNullOrEmpty(url) && !ShouldSkipUrl(url, "comet"))
                {
                    return url;
                }
            }

            if (documents.Length > 0)
            {
                return ExtractUrlFromDocument(documents[0]);
            }
        }
        catch
        {
        }

        return string.Empty;
    }

    private bool ShouldSkipUrl(string url, string processName)
    {
        if (processName.Equals("comet", StringComparison.OrdinalIgnoreCase))
        {
            var lowerUrl = url.ToLower();
            // The input is already the host produced by SimplifyUrl, so the case-insensitive test
            // looks for these words in the host; other processes never skip a URL.
            return lowerUrl.Contains("sidebar") || lowerUrl.Contains("perplexity");
        }

        return false;
    }

    /// <summary>
    /// Prefers the Value pattern, which is used without a shape check, and falls back to Name only
    /// when IsUrlLike accepts it; either way the result is reduced to a host by SimplifyUrl.
    /// </summary>
    private string ExtractUrlFromDocument(AutomationElement documentElement)
    {
        try
        {
            var valuePattern = documentElement.Patterns.Value.PatternOrDefault;
            if (valuePattern != null)
            {
                var value = valuePattern.Value.ValueOrDefault;
                if (!string.IsNullOrEmpty(value))
                {
                    return SimplifyUrl(value);
                }
            }

            var name = documentElement.Properties.Name.ValueOrDefault;
            if (!string.IsNullOrEmpty(name) && IsUrlLike(name))
            {
                return SimplifyUrl(name);
            }
        }
        catch
        {
        }

        return string.Empty;
    }

    private bool IsUrlLike(string text)
    {
        // "example.com" and "README.md" pass; "Page title. More" fails because of its space.
        return text.StartsWith("http://") ||
               text.StartsWith("https://") ||
               (text.Contains(".") && !text.Contains(" "));
    }

    private string SimplifyUrl(string url)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return string.Empty;
            }

            Uri uri = null;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
            {
                if (!Uri.TryCreate("https://" + url, UriKind.Absolute, out uri))
                {
                    var normalized = url.Trim();
                    var endIndex = normalized.Length;

                    var firstSlash = normalized.IndexOf('/');
                    var firstHash = normalized.IndexOf('#');
                    var firstQuery = normalized.IndexOf('?');

                    if (firstSlash >= 0) endIndex = Math.Min(endIndex, firstSlash);
                    if (firstHash >= 0) endIndex = Math.Min(endIndex, firstHash);
                    if (firstQuery >= 0) endIndex = Math.Min(endIndex, firstQuery);

                    // The hand-cut domain ends at the first '/', '#' or '?'.
                    var domain = normalized.Substring(0, endIndex).ToLower();

                    if (domain.Contains(" "))
                        return url;

                    if (domain.StartsWith("www."))
                        domain = domain.Substring(4);

                    // Only a dotted name or "localhost" counts as a domain; anything else returns
                    // the input unchanged.
                    if (domain.Contains(".") || domain == "localhost")
                        return domain.Length > 0 ? domain : url;

                    return url;
                }
            }

            var host = uri.Host.ToLower();
            if (host.StartsWith("www."))
                host = host.Substring(4);

            return host;
        }
        catch (Exception ex)
        {
            _logger.Error($"Error simplifying URL: {ex.Message}");
            return url;
        }
    }

    // Helper method to print automation tree
    private void PrintAutomationTree(AutomationElement element, int level)
    {
        var indent = new string(' ', level * 2);
        Console.WriteLine($"{indent}Name: '{element.Properties.Name}', " +
                         $"ControlType: '{element.Properties.ControlType}', " +
                         $"ClassName: '{element.Properties.ClassName}', " +
                         $"AutomationId: '{element.Properties.AutomationId}'");

        foreach (var child in element.FindAllChildren())
        {
            PrintAutomationTree(child, level + 1);
        }
    }

    /// <summary>
    /// Logs depth first from level 0 and stops below maxDepth, so maxDepth 5 logs six levels;
    /// values are cut to 100 characters, and an error listing children ends only that branch.
    /// </summary>
    private void PrintAutomationTreeForUrl(AutomationElement element, int level, int maxDepth)
    {
        if (level > maxDepth) return;

        var indent = new string(' ', level * 2);
        var name = element.Properties.Name.ValueOrDefault ?? "<null>";
        var controlType = element.Properties.ControlType.ValueOrDefault.ToString() ?? "<null>";
        var className = element.Properties.ClassName.ValueOrDefault ?? "<null>";
        var automationId = element.Properties.AutomationId.ValueOrDefault ?? "<null>";

        string valueInfo = "";
        var valuePattern = element.Patterns.Value.PatternOrDefault;
        if (valuePattern != null)
        {
            var value = valuePattern.Value.ValueOrDefault;
            if (!string.IsNullOrEmpty(value))
            {
                var truncatedValue = value.Length > 100 ? value.Substring(0, 100) + "..." : value;
                valueInfo = $", Value: '{truncatedValue}'";
            }
        }

        _logger.Debug($"{indent}[{level}] ControlType: {controlType}, " +
                     $"Name: '{name}', " +
                     $"ClassName: '{className}', " +
                     $"AutomationId: '{automationId}'" + valueInfo);

        try
        {
            var children = element.FindAllChildren();
            foreach (var child in children)
            {
                PrintAutomationTreeForUrl(child, level + 1, maxDepth);
            }
        }
        catch (Exception ex)
        {
            _logger.Debug($"{indent}  Error enumerating children: {ex.Message}");
        }
    }

    #endregion

    #region Additional IAutomationService Methods

    public string GetDeepContext(int timeoutMs = 5000)
    {
        return string.Empty;
    }

    public Bitmap CaptureActiveScreen()
    {
        return null;
    }

    public string GetFocusedElementDescription()
    {
        // Same lookup as GetFocusedElementSnapshot, keeping only the description.
        return GetFocusedElementSnapshot().Description;
    }

    /// <summary>
    /// The description reads "ControlType (ClassName): Name", with the empty parts left out and "
    /// UIASearchField" appended for search fields. The runtime id array is joined with dots, e.g.
    /// [42, 1234, 5] gives "42.1234.5". Any exception gives (null, null).
    /// </summary>
    public FocusedElementSnapshot GetFocusedElementSnapshot()
    {
        try
        {
            var focusedElement = _uia3.FocusedElement();
            if (focusedElement == null)
            {
                return new FocusedElementSnapshot(null, null);
            }

            // Get basic element information
            var runtimeIdArray = focusedElement.Properties.RuntimeId.ValueOrDefault;
            var runtimeId = runtimeIdArray != null && runtimeIdArray.Length > 0
                ? string.Join(".", runtimeIdArray)
                : null;

            var controlType = focusedElement.Properties.ControlType.ValueOrDefault;
            var className = focusedElement.Properties.ClassName.ValueOrDefault;
            var name = focusedElement.Properties.Name.ValueOrDefault;
            var ariaRole = focusedElement.Properties.AriaRole.ValueOrDefault;
            var automationId = focusedElement.Properties.AutomationId.ValueOrDefault;
            var ariaProperties = focusedElement.Properties.AriaProperties.ValueOrDefault;
            var elementDescription = $"{controlType}";
            if (!string.IsNullOrEmpty(className))
                elementDescription += $" ({className})";
            if (!string.IsNullOrEmpty(name))
                elementDescription += $": {name}";

            // Multiline is found by a substring test on the ARIA properties string; it stops
            // automation-id matching in IsSearchField and skips the parent check.
            var isMultiline = ariaProperties?.Contains("multiline=true") ?? false;
            var isSearchField = IsSearchField(className, ariaRole, automationId, isMultiline);

            // The search marker may sit on the parent element's automation id; check it too.
            if (!isSearchField && !isMultiline)
            {
                try
                {
                    // Only the parent's automation id is passed, so the parent's class name and
                    // ARIA role play no part.
                    var parentAutomationId = focusedElement.Parent?.Properties.AutomationId.ValueOrDefault;
                    isSearchField = IsSearchField(null, null, parentAutomationId, isMultiline: false);
                }
                catch
                {
                    // Parent element gone or inaccessible; fall back to child match.
                }
            }

            if (isSearchField)
                elementDescription += " UIASearchField";

            return new FocusedElementSnapshot(elementDescription, runtimeId);
        }
        catch
        {
            return new FocusedElementSnapshot(null, null);
        }
    }

    // Search fields are recognised by ARIA role, known class names and
    // automation ids that mention "search".
    internal static bool IsSearchField(
        string className, string ariaRole, string automationId, bool isMultiline)
    {
        // Order matters: the searchbox role and the OmniboxViewViews class win even for multiline
        // fields, multiline then rules out every automation-id test, and an empty id gives false.
        if (String.Equals(ariaRole, "searchbox", StringComparison.OrdinalIgnoreCase))
            return true;
        if (className == "OmniboxViewViews") // Chromium address/search bar
            return true;
        if (isMultiline)
            return false;
        if (String.IsNullOrEmpty(automationId))
            return false;
        if (automationId == "urlbar-input") // Firefox address/search bar
            return true;
        // The match is case-sensitive: "search-box", "main_search" and "SearchInput" match, while
        // "Searchable" (lower-case letter after "Search") and "research" (no separator before
        // "search") do not.
        return SearchAutomationIdPattern.IsMatch(automationId);
    }

    // Matches "search" at the start or after a dash or underscore, or "Search"
    // followed by an uppercase letter, digit, separator or the end.
    private static readonly Regex SearchAutomationIdPattern = new(
        "(^|[-_])search|Search([A-Z0-9_-]|$)",
        RegexOptions.Compiled);
    #endregion

    /// <summary>
    /// Runs on the thread pool and returns null when appName is empty, when there is no foreground
    /// window or element, when the collector returns null, or on any error; otherwise the
    /// collector's AxTexts.
    /// </summary>
    public async Task<string[]> GetEditorTexts(string appName, string processName)
    {
        return await Task.Run(() =>
        {
            try
            {
                if (string.IsNullOrEmpty(appName))
                {
                    return null;
                }

                // Get the UI element for the active application window
                nint foregroundWindow = GetForegroundWindow();
                if (foregroundWindow == IntPtr.Zero)
                {
                    return null;
                }
                AutomationElement appElement = _uia3.FromHandle(foregroundWindow);
                if (appElement == null)
                {
                    return null;
                }
                return _editorFileCollector
                    .CollectOpenFileNamesIfSupported(appName, processName, appElement)?.AxTexts;
            }
            catch (Exception ex)
            {
                if (_verbose) _logger.Error($"Error getting editor texts: {ex.Message}");
                return null;
            }
        });
    }

    public void ClearBrowserUrlCache()
    {
        // A lookup already in progress still writes the cache when its starting call completes, so
        // the cache can be filled again right after this call.
        _urlCache = null;
        // Clearing the map does not stop running lookups; it only keeps new callers from joining
        // them.
        _inFlightUrlLookups.Clear();
        _logger.Debug("[BrowserURL] Cache cleared");
    }

    #region IDisposable

    public void Dispose()
    {
        // Only the automation object is released; the editor collector and any running lookup
        // tasks are left as they are.
        _uia3?.Dispose();
    }

    #endregion
}
