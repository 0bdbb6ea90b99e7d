namespace ZenviTro;

/// <summary>
/// A second way to the selected text, for fields whose selection UI Automation does not expose.
/// </summary>
internal interface ISelectionTextFallback
{
    /// <summary>
    /// Null when the app is not one this fallback handles or nothing is selected.
    /// </summary>
    Task<string?> TryGetSelectedTextAsync(
        string processName,
        string? focusedElementDescription,
        CancellationToken cancellationToken);
}
