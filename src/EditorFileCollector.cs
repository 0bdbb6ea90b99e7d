using System;
using System.Linq;
using FlaUI.Core.AutomationElements;
using FlaUI.Core.Definitions;

/// <summary>
/// Names of the files open in an editor window, read from its tab strip, for the editors whose
/// tabs are known to carry the file name.
/// </summary>
internal sealed class EditorFileCollector
{
    /// <summary>
    /// For VS Code-like editors (as PasteChangeApplier recognises them), the names of the open
    /// editor tabs in the window, in tree order and without repeats; null for any other app.
    /// </summary>
    public OpenEditorFiles CollectOpenFileNamesIfSupported(string appName, string processName, AutomationElement appElement)
    {
        if (!PasteChangeApplier.IsVSCodeLikeApp(processName, appName))
        {
            return null;
        }

        var fileNames = appElement
            .FindAllDescendants(cf => cf.ByControlType(ControlType.TabItem))
            .Where(IsEditorTab)
            .Select(tab => tab.Properties.Name.ValueOrDefault?.Trim())
            .Where(name => !string.IsNullOrEmpty(name))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        return new OpenEditorFiles(fileNames);
    }

    /// <summary>
    /// The activity bar and the panel also use tab items ("Explorer", "Terminal", ...); only the
    /// editor tabs carry the "tab" class, which Chromium reports as the element's class name.
    /// </summary>
    private static bool IsEditorTab(AutomationElement element)
    {
        var className = element.Properties.ClassName.ValueOrDefault ?? "";
        return className.Split(' ', StringSplitOptions.RemoveEmptyEntries).Contains("tab");
    }
}

/// <summary>
/// The open files' names, carried as the context's AX texts.
/// </summary>
internal sealed record OpenEditorFiles(string[] AxTexts);
