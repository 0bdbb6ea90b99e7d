/*
 * Builds a Context describing the user's foreground application and focused text from an
 * IAutomationService, and uses a selection fallback when automation reports no usable selection.
 * CaptureBaseContextAsync reads the app details, the field text and selection range, the focus
 * description and paste ability, then consults the fallback. EnrichContext copies that capture
 * into a new Context that also carries editor texts, and GetContext chains the two, keeping the
 * base context when enrichment yields nothing. GetAppContext and GetSubmitContext skip the text
 * field; the submit path samples the app and the focused element twice and returns an empty
 * context if the samples differ.
 */
using System.Threading.Tasks;

namespace ZenviTro;

/// <summary>
/// Keeps the process name beside the Context because EnrichContext passes it to GetEditorTexts, and
/// the Context built here has no field for it.
/// </summary>
internal sealed record ContextCapture(Context Context, string ProcessName);

/// <summary>
/// Captures a snapshot of the current user's context: the focused text field, selection, and (optionally)
/// other text blocks in their active application.
/// </summary>
public class ContextGatherer : IDisposable
{
    private readonly IAutomationService _automationService;
    private readonly ISelectionTextFallback _selectionTextFallback;

    public ContextGatherer()
        : this(new AutomationService(false), new MonacoClipboardSelectionReader())
    {
    }

    /// <summary>
    /// Lets callers supply their own automation service and selection fallback; the public
    /// constructor wires AutomationService(false) and MonacoClipboardSelectionReader.
    /// </summary>
    internal ContextGatherer(IAutomationService automationService, ISelectionTextFallback selectionTextFallback)
    {
        _automationService = automationService;
        _selectionTextFallback = selectionTextFallback;
    }

    public async Task<Context> GetContext(bool axTexts)
    {
        var capture = await CaptureBaseContextAsync();
        if (!axTexts)
        {
            return capture.Context;
        }

        // EnrichContext returns null when editor texts are empty or their collection threw, so the
        // base context is returned unchanged in those cases.
        return await EnrichContext(capture, true) ?? capture.Context;
    }

    internal async Task<ContextCapture> CaptureBaseContextAsync(CancellationToken cancellationToken = default)
    {
        // Cancellation is checked only here and before the fallback; the automation calls between
        // them run to completion once started.
        cancellationToken.ThrowIfCancellationRequested();
        var (app, processName, bundleId, runtimeId) = _automationService.GetActiveAppDetails();
        var (text, (selStart, selEnd), geometry) = _automationService.GetTextInfo(bundleId, app);
        var focusDesc = _automationService.GetFocusedElementDescription();
        var canPaste = GetCanPaste();

        cancellationToken.ThrowIfCancellationRequested();
        // The fallback runs only when the range is empty or outside the text, for example text
        // "abc" with start 1 and end 1, or start -1.
        if (!HasNonEmptySelection(text, selStart, selEnd))
        {
            string? selectedText = null;
            try
            {
                selectedText = await _selectionTextFallback.TryGetSelectedTextAsync(
                    processName,
                    focusDesc,
                    cancellationToken);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Cancellation requested through the token means no fallback text; an
                // OperationCanceledException from any other source falls to the general catch and
                // is logged.
                selectedText = null;
            }
            catch (Exception ex)
            {
                SelsaTix.Shared.Debug($"Selection fallback failed: {ex.Message}");
            }
            if (!string.IsNullOrEmpty(selectedText))
            {
                // The field content is replaced by the selected text alone, with the selection
                // covering all of it: "hello" gives start 0 and end 5.
                text = selectedText;
                selStart = 0;
                selEnd = selectedText.Length;
            }
        }

        var context = new Context
        {
            ActiveApplication = app,
            ActiveApplicationBundleId = bundleId,
            ActiveApplicationRuntimeId = runtimeId,
            TextFieldContent = text,
            SelectionStart = selStart,
            SelectionEnd = selEnd,
            CanPaste = canPaste,
            FocusedElementDescription = focusDesc,
            FocusedElementFrame = geometry.Frame,
            CaretRect = geometry.Caret
        };
        return new ContextCapture(context, processName);
    }

    internal async Task<Context?> EnrichContext(ContextCapture capture, bool collectEditorTexts)
    {
        var baseContext = capture.Context;
        if (!collectEditorTexts)
        {
            return null;
        }

        // Every exception from GetEditorTexts, including a faulted task, becomes null here, so
        // enrichment never throws to the caller.
        var texts = await CollectSafely(() =>
            _automationService.GetEditorTexts(baseContext.ActiveApplication, capture.ProcessName));
        if (!HasValues(texts))
        {
            return null;
        }

        // Copies each base field, including FileNames and DeepContext, and adds AxTexts; the
        // null-forgiving operator holds because HasValues rejected null above.
        return new Context
        {
            ActiveApplication = baseContext.ActiveApplication,
            ActiveApplicationBundleId = baseContext.ActiveApplicationBundleId,
            ActiveApplicationRuntimeId = baseContext.ActiveApplicationRuntimeId,
            TextFieldContent = baseContext.TextFieldContent,
            SelectionStart = baseContext.SelectionStart,
            SelectionEnd = baseContext.SelectionEnd,
            CanPaste = baseContext.CanPaste,
            AxTexts = texts!,
            FileNames = baseContext.FileNames,
            DeepContext = baseContext.DeepContext,
            FocusedElementDescription = baseContext.FocusedElementDescription,
            FocusedElementFrame = baseContext.FocusedElementFrame,
            CaretRect = baseContext.CaretRect
        };
    }

    /// <summary>
    /// Lightweight snapshot of the active application and paste-ability, for submissions where
    /// capturing text fields is unnecessary (e.g. selected files).
    /// </summary>
    public Context GetAppContext()
    {
        // The process name is not needed here and is discarded.
        var (app, _, bundleId, runtimeId) = _automationService.GetActiveAppDetails();
        return new Context
        {
            ActiveApplication = app,
            ActiveApplicationBundleId = bundleId,
            ActiveApplicationRuntimeId = runtimeId,
            TextFieldContent = "",
            SelectionStart = -1,
            SelectionEnd = -1,
            CanPaste = GetCanPaste(),
            FocusedElementDescription = _automationService.GetFocusedElementDescription()
        };
    }

    /// <summary>
    /// A fast context for the submit path. It skips reading the text field, keeping only the
    /// frontmost application and the focused element's identity and description. Both are sampled
    /// twice; if the samples disagree, an empty context is returned. Pasting is always allowed here.
    /// </summary>
    public Context GetSubmitContext()
    {
        _automationService.ClearBrowserUrlCache();
        var (firstApp, firstProcessName, firstBundleId, firstRuntimeId) = _automationService.GetActiveAppDetails();
        var firstElement = _automationService.GetFocusedElementSnapshot();
        // Re-sample both signals with a fresh browser URL probe. If they disagree, focus moved
        // between samples and the snapshot cannot be trusted.
        _automationService.ClearBrowserUrlCache();
        var (app, processName, bundleId, runtimeId) = _automationService.GetActiveAppDetails();
        var focusedElement = _automationService.GetFocusedElementSnapshot();

        // An empty identity in the first sample counts as a disagreement, so a focused element
        // without an identity also yields the empty context.
        if (firstApp != app || firstProcessName != processName || firstBundleId != bundleId ||
            firstRuntimeId != runtimeId ||
            string.IsNullOrEmpty(firstElement.Identity) ||
            firstElement.Identity != focusedElement.Identity)
        {
            // In the empty context CanPaste is false, unlike the matching case below where it is
            // always true.
            return new Context
            {
                ActiveApplication = "",
                ActiveApplicationBundleId = null,
                ActiveApplicationRuntimeId = null,
                TextFieldContent = "",
                SelectionStart = -1,
                SelectionEnd = -1,
                CanPaste = false,
                FocusedElementDescription = null,
                FocusedElementIdentity = null
            };
        }

        return new Context
        {
            ActiveApplication = app,
            ActiveApplicationBundleId = bundleId,
            ActiveApplicationRuntimeId = runtimeId,
            TextFieldContent = "",
            SelectionStart = -1,
            SelectionEnd = -1,
            CanPaste = true,
            FocusedElementDescription = focusedElement.Description,
            FocusedElementIdentity = focusedElement.Identity
        };
    }

    private bool GetCanPaste()
    {
        try
        {
            System.Windows.Forms.Clipboard.ContainsText();
            return true;
        }
        catch
        {
            return true; // Assume pasteable if we cannot check
        }
    }

    /// <summary>Drops any remembered front-browser URL so the next capture probes it fresh.</summary>
    public void ClearBrowserUrlCache()
    {
        _automationService.ClearBrowserUrlCache();
    }

    public void Dispose()
    {
        _automationService?.Dispose();
    }

    private static async Task<string[]?> CollectSafely(Func<Task<string[]?>> collect)
    {
        try
        {
            // Awaiting inside the try catches exceptions from the returned task as well as ones
            // thrown before it is returned.
            return await collect();
        }
        catch
        {
            return null;
        }
    }

    private static bool HasValues(string[]? values)
    {
        return values != null && values.Length > 0;
    }

    private static bool HasNonEmptySelection(string text, int start, int end)
    {
        // Requires a non-empty range lying inside the text: with text length 3, start 0 and end 3
        // pass, while start 0 and end 4 or start 2 and end 2 fail.
        return start >= 0 && end > start && end <= text.Length;
    }
}
