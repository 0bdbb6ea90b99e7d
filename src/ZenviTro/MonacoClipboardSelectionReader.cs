using System.Runtime.InteropServices;
using System.Text;

namespace ZenviTro;

/// <summary>
/// Reads the selection of a VS Code-like editor by copying it, because the editor's text input does
/// not show its selection to UI Automation. The user's clipboard is captured before the copy and
/// put back after it, so the copy leaves no trace there.
/// </summary>
internal sealed class MonacoClipboardSelectionReader : ISelectionTextFallback
{
    private const byte VK_CONTROL = 0x11;
    private const byte VK_C = 0x43;
    private const uint KEYEVENTF_KEYUP = 0x0002;
    private const uint CF_UNICODETEXT = 13;

    // The editor answers Ctrl+C asynchronously; past this, nothing was copied and no selection is
    // reported.
    private const int CopyTimeoutMs = 300;
    private const int CopyPollMs = 10;

    /// <summary>
    /// The editor's text input: the hidden textarea ("inputarea" class) or, in newer builds, the
    /// EditContext element. Chromium reports the element's class attribute as its class name, which
    /// AutomationService puts into the description.
    /// </summary>
    private static readonly string[] EditorInputClasses = ["inputarea", "native-edit-context"];

    // Chromium keeps the extra types a page put on a copy in this format; the editor adds its copy
    // metadata there as JSON.
    private const string WebCustomDataFormat = "Chromium Web Custom MIME Data Format";
    // With nothing selected, Ctrl+C copies the caret's whole line and the metadata says so.
    private const string EmptySelectionMarker = "\"isFromEmptySelection\":true";

    [DllImport("user32.dll")]
    private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo);

    [DllImport("user32.dll")]
    private static extern uint GetClipboardSequenceNumber();

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint RegisterClipboardFormat(string format);

    public async Task<string?> TryGetSelectedTextAsync(
        string processName,
        string? focusedElementDescription,
        CancellationToken cancellationToken)
    {
        // Only the process name is known here, so it is matched against both of PasteChangeApplier's
        // lists; "Code - Insiders", for one, is only on the title list. Any other field, the
        // terminal above all, never gets a Ctrl+C: with nothing selected it stops the running
        // program there.
        if (!PasteChangeApplier.IsVSCodeLikeApp(processName, processName) ||
            focusedElementDescription is null ||
            !EditorInputClasses.Any(focusedElementDescription.Contains))
        {
            return null;
        }

        cancellationToken.ThrowIfCancellationRequested();

        // A failed capture throws before any key is sent, so the clipboard is left as it was.
        ClipboardSnapshot? saved = null;
        uint sequence = 0;
        await ClipboardThreadService.Instance.InvokeAsync(() =>
        {
            saved = ClipboardSnapshot.Capture();
            sequence = GetClipboardSequenceNumber();
        });

        try
        {
            SimulateCtrlC();
            // The wait ignores cancellation: restoring before a late copy lands would leave the
            // copy on the user's clipboard.
            if (!await WaitForClipboardChangeAsync(sequence))
            {
                return null;
            }

            string? selectedText = null;
            await ClipboardThreadService.Instance.InvokeAsync(() => selectedText = ReadCopiedSelection());
            return selectedText;
        }
        finally
        {
            // An unchanged clipboard is left alone: restoring it would only drop the formats a
            // snapshot cannot keep.
            await ClipboardThreadService.Instance.InvokeAsync(() =>
            {
                if (GetClipboardSequenceNumber() != sequence)
                {
                    saved!.Restore();
                }
            });
        }
    }

    /// <summary>
    /// Injected with PasteChangeApplier's marker, so the keyboard hook does not take it for the
    /// user's keys.
    /// </summary>
    private static void SimulateCtrlC()
    {
        keybd_event(VK_CONTROL, 0, 0, PasteChangeApplier.INJECTED_INPUT_MARKER);
        keybd_event(VK_C, 0, 0, PasteChangeApplier.INJECTED_INPUT_MARKER);
        keybd_event(VK_C, 0, KEYEVENTF_KEYUP, PasteChangeApplier.INJECTED_INPUT_MARKER);
        keybd_event(VK_CONTROL, 0, KEYEVENTF_KEYUP, PasteChangeApplier.INJECTED_INPUT_MARKER);
    }

    /// <summary>False when the clipboard did not change in time, i.e. the editor copied nothing.</summary>
    private static async Task<bool> WaitForClipboardChangeAsync(uint sequenceBefore)
    {
        for (var waited = 0; waited < CopyTimeoutMs; waited += CopyPollMs)
        {
            await Task.Delay(CopyPollMs);
            if (GetClipboardSequenceNumber() != sequenceBefore)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Runs on the clipboard thread. Null for an empty copy or for a whole-line copy made with
    /// nothing selected.
    /// </summary>
    private static string? ReadCopiedSelection()
    {
        // The editor may still hold the clipboard open while writing when the sequence number first
        // moves; the scope waits for it.
        using var clipboard = new ClipboardSnapshot.OpenClipboardScope();
        var metadata = ReadUnicodeBlock(RegisterClipboardFormat(WebCustomDataFormat));
        if (metadata != null && metadata.Contains(EmptySelectionMarker, StringComparison.Ordinal))
        {
            return null;
        }

        var text = ReadUnicodeBlock(CF_UNICODETEXT);
        // The block can be larger than the text, which ends at its first NUL.
        var end = text?.IndexOf('\0') ?? -1;
        text = end >= 0 ? text![..end] : text;
        return string.IsNullOrEmpty(text) ? null : text;
    }

    /// <summary>
    /// The whole memory block of a format as UTF-16, NULs included; null when the format is absent.
    /// Chromium's custom-data block decodes this way too, as it stores UTF-16 strings at 4-byte
    /// aligned offsets.
    /// </summary>
    private static string? ReadUnicodeBlock(uint format)
    {
        var data = format == 0 ? null : ClipboardSnapshot.Read(format);
        return data is null ? null : Encoding.Unicode.GetString(data);
    }
}
