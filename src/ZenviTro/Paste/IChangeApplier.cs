namespace ZenviTro.Paste;

/// <summary>
/// Puts text and images into the user's apps: through the clipboard, and into the focused field.
/// </summary>
internal interface IChangeApplier
{
    /// <summary>
    /// When set, pasted and copied text is kept out of clipboard history, and a paste puts the
    /// user's clipboard back afterwards.
    /// </summary>
    bool AvoidClipboardHistory { get; set; }

    /// <summary>
    /// Pastes the text, and any images, into the focused field. <paramref name="beforePaste"/> runs
    /// just before the paste keys are sent, <paramref name="onPaste"/> right after. False when the
    /// paste could not be made or was stopped part-way.
    /// </summary>
    Task<bool> Insert(string text, Context context, PenImage[]? images = null,
        Func<Task>? beforePaste = null, Action? onPaste = null);

    Task<bool> CopyToClipboard(string text);

    /// <summary>
    /// False, with the clipboard untouched, when a path is not absolute or the file is missing.
    /// </summary>
    Task<bool> CopyImagesToClipboard(PenImage[] images, string? text);
}
