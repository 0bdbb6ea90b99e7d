namespace ZenviTro;

/// <summary>
/// The UI Automation reads ContextGatherer is built on, so it can be given another source than the
/// live desktop.
/// </summary>
internal interface IAutomationService : IDisposable
{
    /// <summary>
    /// The front window's label (browsers add the page's domain), its process name, the dock name
    /// and the stable app identity; all empty when the front window cannot be read.
    /// </summary>
    (string Label, string BundleID, string DockApplicationName, string RuntimeID) GetActiveAppDetails();

    (string activeText, (int caretPosition, int selectionEnd) textSelectionCaret, FocusedElementGeometry geometry) GetTextInfo(string bundleId = null, string appName = null);

    string GetFocusedElementDescription();

    FocusedElementSnapshot GetFocusedElementSnapshot();

    /// <summary>Null when the app offers no editor texts or they cannot be read.</summary>
    Task<string[]> GetEditorTexts(string appName, string processName);

    void ClearBrowserUrlCache();
}
