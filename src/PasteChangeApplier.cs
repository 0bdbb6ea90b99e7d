/*
 * Inserts text into the foreground application by putting it on the clipboard and sending a
 * simulated Ctrl+V. When AvoidClipboardHistory is set, it saves the previous clipboard first and
 * restores it afterwards. Text with "<|NAME|>" markers, or any images, takes a segmented path: the
 * text is split into text and command segments, each text piece is pasted separately, and each
 * command becomes a key press or a delay. Images are pasted one at a time before any trailing
 * Enter-style keys. Conditional submit commands carry a hex-encoded target that is checked against
 * a fresh Context before the paste and again before each later step; a mismatch stops the run. All
 * clipboard access goes through ClipboardThreadService under one shared lock.
 */
using System.Collections.Specialized;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

/// <summary>
/// Implementation of IChangeApplier that uses clipboard paste (Ctrl+V)
/// </summary>
public class PasteChangeApplier : IChangeApplier
{
    /// <summary>
    /// When true, clipboard writes carry the history-exclusion format, and both paste paths
    /// snapshot the prior clipboard and restore it afterwards.
    /// </summary>
    public bool AvoidClipboardHistory { get; set; }

    // Windows virtual key codes for keyboard simulation
    private const byte VK_SHIFT = 0x10;    // Shift key
    private const byte VK_CONTROL = 0x11;  // Ctrl key
    private const byte VK_V = 0x56;        // V key
    private const byte VK_TAB = 0x09;      // Tab key
    private const byte VK_RETURN = 0x0D;   // Enter key
    private const byte VK_BACK = 0x08;     // Backspace key
    
    // Windows keyboard event flags
    private const uint KEYEVENTF_KEYUP = 0x0002;

    // Extra info attached to every simulated key event
    internal const nuint INJECTED_INPUT_MARKER = 0x41515541;
    
    // Import the Windows keyboard event function
    [DllImport("user32.dll")]
    private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo);
    
    /// <summary>
    /// Used to record the window that receives images and to detect a focus change between image
    /// pastes.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();

    /// <summary>
    /// Serializes this instance's clipboard save, write and restore callbacks on the clipboard
    /// thread.
    /// </summary>
    private readonly object _clipboardLock = new();
    /// <summary>
    /// Supplies a fresh Context for rechecks. When it is null, or returns null, the Context passed
    /// to Insert is used instead, so each recheck compares against that same value.
    /// </summary>
    private readonly Func<Context>? _getCurrentContext;

    public PasteChangeApplier(Func<Context>? getCurrentContext = null)
    {
        _getCurrentContext = getCurrentContext;
    }

    // Timing constants
    private const int CLIPBOARD_READY_WAIT_MS = 25;
    /// <summary>
    /// The wait after each text segment's Ctrl+V, so the keys that follow arrive after the paste.
    /// FINAL_RESTORE_WAIT_MS precedes the clipboard restore on the command path.
    /// </summary>
    private const int PASTE_OPERATION_WAIT_MS = 100;
    private const int FINAL_RESTORE_WAIT_MS = 50;
    private const int IMAGE_PASTE_WAIT_MS = 250;

    /// <summary>
    /// Paste text from clipboard
    /// </summary>
    /// <param name="text">Text to paste</param>
    /// <param name="context">Current context of pasting</param>
    /// <param name="images">Optional image list to be pasted</param>
    /// <param name="onPaste">Callback to run immediately after converted content is pasted</param>
    public async Task<bool> Insert(string text, Context context, PenImage[]? images = null,
        Func<Task>? beforePaste = null, Action? onPaste = null)
    {
        // Tag markers are kept only for editors that treat them as typing syntax; everywhere else
        // "@name<|TAB|>" and "<|WAIT|>" markers are stripped before command detection runs, so
        // stripped commands never execute.
        if (!IsVSCodeLikeApp(context.ActiveApplicationBundleId, context.ActiveApplication) &&
            ContainsTaggingSyntax(text))
        {
            // Example: "@readme<|TAB|> go<|WAIT_300|>" becomes "readme go". Other markers such as
            // "<|ENTER|>" survive this step and still route to the command path below.
            text = StripTaggingSyntax(text);
        }

        // ContainsCommands only checks that both substrings appear somewhere. For "a|> b <|" the
        // parser finds no marker, and the whole text is pasted as one segment.
        if ((images is { Length: > 0 }) || ContainsCommands(text))
        {
            return await PerformCommandBasedPaste(text, context, images ?? []);
        }

        // Save clipboard if needed
        ClipboardSnapshot? savedClipboard = null;

        // won't change clipboard history
        if (AvoidClipboardHistory)
        {
            // The snapshot is null if capture failed; the restore step then does nothing.
            savedClipboard = await SaveClipboardAsync();
        }

        // Copy text to clipboard
        if (!await CopyToClipboard(text))
        {
            // Returns before any keystroke or restore, so the clipboard may hold whatever the
            // failed write left.
            return false;
        }

        // Run the pre-paste callback
        if (beforePaste is not null)
        {
            // Awaited after the clipboard already holds the text, just before the keystroke.
            await beforePaste();
        }

        // Paste from clipboard
        SimulateCtrlV();

        // Show confirmation after Ctrl+V is sent so lifecycle state cannot remain stuck.
        onPaste?.Invoke();

        // Restore the previous clipboard content
        if (AvoidClipboardHistory)
        {
            // Gives the target time to read the new clipboard text before the old content returns;
            // restoring earlier risks pasting the old content.
            await Task.Delay(750);
            await RestoreClipboardAsync(savedClipboard);
        }

        // True means the keystroke was sent, not that the target accepted the text.
        return true;
    }

    /// <summary>
    /// Copies text to the clipboard
    /// </summary>
    /// <param name="text">Text to copy to clipboard</param>
    public async Task<bool> CopyToClipboard(string text)
    {
        // Captured by the clipboard-thread lambda and cleared there on any exception.
        bool success = true;

        // The awaited call runs the write on the clipboard thread; the lock keeps it apart from
        // this instance's save and restore.
        await ClipboardThreadService.Instance.InvokeAsync(() =>
        {
            lock (_clipboardLock)
            {
                try
                {
                    if (AvoidClipboardHistory)
                    {
                        // Carries Unicode text plus the exclusion format with an empty value.
                        // Passing true to SetDataObject keeps the data on the clipboard after this
                        // process exits.
                        var data = new System.Windows.Forms.DataObject();
                        data.SetData(System.Windows.Forms.DataFormats.UnicodeText, true, text);
                        data.SetData(ClipboardSnapshot.HistoryExclusionFormat, false, "");
                        System.Windows.Forms.Clipboard.SetDataObject(data, true);
                    }
                    else
                    {
                        // WinForms SetText throws on an empty string; the catch turns that into a
                        // false result.
                        System.Windows.Forms.Clipboard.SetText(text);
                    }
                }
                catch (Exception ex)
                {
                    success = false;
                    SelsaTix.Shared.Error($"Failed to set clipboard text: {ex.Message}");
                }
            }
        });

        return success;
    }

    /// <summary>
    /// Always writes without the history-exclusion format, whatever AvoidClipboardHistory is.
    /// </summary>
    public Task<bool> CopyImagesToClipboard(PenImage[] images, string? text)
    {
        return WriteImagesToClipboard(images, text, false);
    }

    /// <summary>
    /// Places a file-drop list of every image path, optional text and, for exactly one image, also
    /// a bitmap and the file's raw bytes under "PNG". Returns false on any failure, logging only
    /// exceptions.
    /// </summary>
    private async Task<bool> WriteImagesToClipboard(
        PenImage[] images,
        string? text,
        bool excludeHistory)
    {
        StringCollection paths;
        try
        {
            paths = new StringCollection();
            foreach (PenImage image in images)
            {
                // A single relative or missing path rejects the whole batch before the clipboard
                // is touched.
                if (!Path.IsPathFullyQualified(image.Path) || !File.Exists(image.Path))
                {
                    return false;
                }

                paths.Add(image.Path);
            }

            // Clipboard bitmap data is owned by Windows Forms operations that can outlive
            // the writer, so consumers get a stable copy for both entry shapes.
            using MemoryStream? png = images.Length == 1
                ? new MemoryStream(await File.ReadAllBytesAsync(images[0].Path))
                : null;
            using System.Drawing.Bitmap? bitmap = png is null ? null : new(png);
            // Constructing the Bitmap reads the stream, so it is rewound for the "PNG" entry to
            // expose the bytes from the start.
            if (png is not null)
            {
                png.Position = 0;
            }

            // The DataObject is built and set inside the lock on the clipboard thread.
            await ClipboardThreadService.Instance.InvokeAsync(() =>
            {
                lock (_clipboardLock)
                {
                    var data = new System.Windows.Forms.DataObject();
                    data.SetFileDropList(paths);
                    if (!string.IsNullOrEmpty(text))
                    {
                        data.SetText(text);
                    }

                    if (bitmap is not null)
                    {
                        data.SetImage(bitmap);
                        // The non-null assertion holds because bitmap is only created when png
                        // exists.
                        data.SetData("PNG", false, png!);
                    }
                    if (excludeHistory)
                    {
                        data.SetData(ClipboardSnapshot.HistoryExclusionFormat, false, "");
                    }
                    System.Windows.Forms.Clipboard.SetDataObject(data, true);
                }
            });

            return true;
        }
        catch (Exception ex)
        {
            // Covers failures from file reads, image decoding and the clipboard write alike.
            SelsaTix.Shared.Error($"Failed to set clipboard images: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Saves current clipboard content
    /// </summary>
    private async Task<ClipboardSnapshot?> SaveClipboardAsync()
    {
        // Stays null when capture throws, which makes the later restore a no-op.
        ClipboardSnapshot? snapshot = null;
        await ClipboardThreadService.Instance.InvokeAsync(() =>
        {
            lock (_clipboardLock)
            {
                try
                {
                    snapshot = ClipboardSnapshot.Capture();
                }
                catch (Exception ex)
                {
                    SelsaTix.Shared.Error($"Failed to save clipboard: {ex.Message}");
                }
            }
        });
        return snapshot;
    }

    /// <summary>
    /// Restores previously saved clipboard content
    /// </summary>
    private async Task RestoreClipboardAsync(ClipboardSnapshot? snapshot)
    {
        // A null snapshot means nothing was saved, so the current clipboard is left as it is.
        if (snapshot is null)
        {
            return;
        }

        await ClipboardThreadService.Instance.InvokeAsync(() =>
        {
            lock (_clipboardLock)
            {
                try
                {
                    // Restore errors are logged and not propagated, so the caller's result is
                    // unaffected.
                    snapshot.Restore();
                }
                catch (Exception ex)
                {
                    SelsaTix.Shared.Error($"Failed to restore clipboard: {ex.Message}");
                }
            }
        });
    }

    /// <summary>
    /// Simulates Ctrl+V keyboard shortcut to paste
    /// </summary>
    private void SimulateCtrlV()
    {
        // Press Ctrl
        keybd_event(VK_CONTROL, 0, 0, INJECTED_INPUT_MARKER);
        // Press V
        keybd_event(VK_V, 0, 0, INJECTED_INPUT_MARKER);
        // Release V
        keybd_event(VK_V, 0, KEYEVENTF_KEYUP, INJECTED_INPUT_MARKER);
        // Release Ctrl
        keybd_event(VK_CONTROL, 0, KEYEVENTF_KEYUP, INJECTED_INPUT_MARKER);
    }

    /// <summary>
    /// Simulates Tab key press
    /// </summary>
    private void SimulateTab()
    {
        keybd_event(VK_TAB, 0, 0, INJECTED_INPUT_MARKER);      // Press Tab
        keybd_event(VK_TAB, 0, KEYEVENTF_KEYUP, INJECTED_INPUT_MARKER);     // Release Tab
    }

    /// <summary>
    /// Simulates Enter key press
    /// </summary>
    private void SimulateEnter()
    {
        keybd_event(VK_RETURN, 0, 0, INJECTED_INPUT_MARKER);    // Press Enter
        keybd_event(VK_RETURN, 0, KEYEVENTF_KEYUP, INJECTED_INPUT_MARKER);   // Release Enter
    }

    /// <summary>
    /// Simulates Ctrl+Enter key combination
    /// </summary>
    private void SimulateCtrlEnter()
    {
        // Ctrl stays held while Enter goes down and up; EnterCmd and EnterCtrl both map here.
        keybd_event(VK_CONTROL, 0, 0, INJECTED_INPUT_MARKER);     // Press Ctrl
        keybd_event(VK_RETURN, 0, 0, INJECTED_INPUT_MARKER);     // Press Enter
        keybd_event(VK_RETURN, 0, KEYEVENTF_KEYUP, INJECTED_INPUT_MARKER);    // Release Enter
        keybd_event(VK_CONTROL, 0, KEYEVENTF_KEYUP, INJECTED_INPUT_MARKER);   // Release Ctrl
    }

    /// <summary>
    /// Simulates Shift+Enter key combination
    /// </summary>
    private void SimulateShiftEnter()
    {
        // Shift stays held across the Enter press and release.
        keybd_event(VK_SHIFT, 0, 0, INJECTED_INPUT_MARKER);    // Press Shift
        keybd_event(VK_RETURN, 0, 0, INJECTED_INPUT_MARKER);    // Press Enter
        keybd_event(VK_RETURN, 0, KEYEVENTF_KEYUP, INJECTED_INPUT_MARKER);   // Release Enter
        keybd_event(VK_SHIFT, 0, KEYEVENTF_KEYUP, INJECTED_INPUT_MARKER);   // Release Shift
    }

    /// <summary>
    /// Simulates Backspace key press
    /// </summary>
    private void SimulateBackspace()
    {
        keybd_event(VK_BACK, 0, 0, INJECTED_INPUT_MARKER);      // Press Backspace
        keybd_event(VK_BACK, 0, KEYEVENTF_KEYUP, INJECTED_INPUT_MARKER);     // Release Backspace
    }

    /// <summary>
    /// Checks if text contains command markers
    /// </summary>
    private bool ContainsCommands(string text)
    {
        // The two substrings need not be paired or in order.
        return text.Contains("<|") && text.Contains("|>");
    }

    /// <summary>
    /// Performs paste operation with embedded commands
    /// </summary>
    private async Task<bool> PerformCommandBasedPaste(string text, Context context, PenImage[] images)
    {
        // A window is recorded only when there are images; without images TargetIsStillFocused is
        // always true.
        var targetWindow = images.Length > 0 ? GetForegroundWindow() : IntPtr.Zero;
        bool TargetIsStillFocused() =>
            images.Length == 0 || (targetWindow != IntPtr.Zero && GetForegroundWindow() == targetWindow);
        // Example: "hi<|ENTER|>" parses to [text "hi", Enter]. The last qualifying segment is
        // index 0, so images go in at index 1, between the text and the Enter.
        var segments = ParseCommandSegments(text);
        // Images go right after the last segment that is not a wait or an Enter variant, so
        // trailing submit keys follow the images. With no such segment the index is 0 and images
        // come first; if the last segment qualifies, they come after the end.
        var imageIndex = segments.FindLastIndex(segment => segment.Command?.Type is not
                (PasteCommand.Wait or PasteCommand.Enter or PasteCommand.EnterCmd or
                PasteCommand.EnterCtrl or PasteCommand.EnterShift or PasteCommand.EnterIfApp)) + 1;
        // Only targets from SUBMIT_IF_APP commands count here. ENTER_IF_APP targets are checked
        // only when their own key runs.
        var submitTargets = segments
            .Where(segment => segment.Command?.Target is not null &&
                              segment.Command.Type != PasteCommand.EnterIfApp)
            .Select(segment => segment.Command!.Target!)
            .ToArray();
        // Read once before anything is pasted. Its FocusedElementIdentity is the baseline that
        // every later recheck must still equal.
        var expectedSubmitContext = submitTargets.Length == 0 ? null : this.GetCurrentContext(context);
        bool TargetsMatch(string[] targets) =>
            this.SubmitTargetsMatchCurrentContext(targets, context, expectedSubmitContext?.FocusedElementIdentity);
        if (submitTargets.Length > 0)
        {
            // With any conditional submit, a missing focused-element identity or any unmatched
            // target aborts before the clipboard is saved or changed.
            if (string.IsNullOrEmpty(expectedSubmitContext?.FocusedElementIdentity) ||
                !submitTargets.All(target => AutoEnterTargetMatchesContext(target, expectedSubmitContext!)))
            {
                SelsaTix.Shared.Info("Conditional submit stopped before paste after the target changed");
                return false;
            }
        }

        ClipboardSnapshot? savedClipboard = null;
        // On this path the snapshot is restored in the finally block, so early false returns also
        // restore it.
        if (AvoidClipboardHistory)
        {
            savedClipboard = await SaveClipboardAsync();
        }

        try
        {
            // Runs one step past the last segment so images with imageIndex equal to Count still
            // get pasted; that extra pass then breaks below.
            for (var i = 0; i <= segments.Count; i++)
            {
                if (i == imageIndex && images.Length > 0)
                {
                    foreach (PenImage image in images)
                    {
                        // Checked before and again after the clipboard write, because the awaited
                        // write can let focus or context change.
                        if (!TargetIsStillFocused() || !TargetsMatch(submitTargets))
                        {
                            return false;
                        }

                        // One image per clipboard write. The exclusion format follows
                        // AvoidClipboardHistory.
                        if (!await WriteImagesToClipboard([image], null, AvoidClipboardHistory))
                        {
                            return false;
                        }

                        if (!TargetIsStillFocused() || !TargetsMatch(submitTargets))
                        {
                            return false;
                        }
                        SimulateCtrlV();
                        // Let the app accept the pasted item before positioning the
                        // caret for the next unrelated item.
                        await Task.Delay(IMAGE_PASTE_WAIT_MS);
                    }
                }

                if (i == segments.Count)
                {
                    break;
                }

                var segment = segments[i];

                // For image runs, focus is rechecked before every segment, command segments
                // included.
                if (!TargetIsStillFocused())
                {
                    return false;
                }

                // Command segments carry empty Text, so only text segments reach the clipboard.
                if (!string.IsNullOrEmpty(segment.Text))
                {
                    // vscode fails when you paste content too fast
                    if (!await CopyToClipboard(segment.Text))
                    {
                        SelsaTix.Shared.Error($"PasteChangeApplier: Failed to copy segment {i + 1} to clipboard");
                        return false;
                    }

                    // Wait for clipboard to be ready
                    await Task.Delay(CLIPBOARD_READY_WAIT_MS);

                    // The last check before the keystroke, after the clipboard-ready delay.
                    if (!TargetIsStillFocused() || !TargetsMatch(submitTargets))
                    {
                        SelsaTix.Shared.Info("Paste stopped because the target changed");
                        return false;
                    }

                    SimulateCtrlV();
                    // Keep the target app's paste operation ordered before Enter.
                    await Task.Delay(PASTE_OPERATION_WAIT_MS);
                }

                // A false result from a command stops the run; later segments and any
                // not-yet-reached images are skipped.
                if (segment.Command is not null && !await ExecuteCommand(segment.Command, context,
                        expectedSubmitContext?.FocusedElementIdentity))
                {
                    return false;
                }
            }

            return true;
        }
        finally
        {
            // Runs on every exit, including early false returns. The delay lets the last paste
            // read the clipboard before the restore.
            await Task.Delay(FINAL_RESTORE_WAIT_MS);
            if (savedClipboard is not null)
            {
                await RestoreClipboardAsync(savedClipboard);
            }
        }
    }

    private Context GetCurrentContext(Context fallbackContext)
    {
        // The provider wins when it returns a value; otherwise the caller's Context is used.
        return _getCurrentContext?.Invoke() ?? fallbackContext;
    }

    /// <summary>
    /// With no targets it returns true. Otherwise the expected identity must be non-empty and equal
    /// the current FocusedElementIdentity, and every target must match. Example: expected "x" with
    /// current "y" is false even when all app targets match.
    /// </summary>
    internal bool SubmitTargetsMatchCurrentContext(
        string[] targets,
        Context fallbackContext,
        string? expectedFocusedElementIdentity)
    {
        if (targets.Length == 0)
        {
            return true;
        }

        Context currentContext = this.GetCurrentContext(fallbackContext);
        return !string.IsNullOrEmpty(expectedFocusedElementIdentity) &&
               expectedFocusedElementIdentity == currentContext.FocusedElementIdentity &&
               targets.All(target => AutoEnterTargetMatchesContext(target, currentContext));
    }

    private async Task<bool> ExecuteCommand(CommandInfo command, Context context,
        string? expectedFocusedElementIdentity)
    {
        if (command.Target is not null)
        {
            // ENTER_IF_APP only checks its app target against a fresh context. Submit commands
            // also require the focused element to be unchanged.
            bool matches = command.Type == PasteCommand.EnterIfApp
                ? AutoEnterTargetMatchesContext(command.Target, this.GetCurrentContext(context))
                : SubmitTargetsMatchCurrentContext([command.Target], context, expectedFocusedElementIdentity);
            if (!matches)
            {
                SelsaTix.Shared.Info("Conditional key skipped after the submit context changed");
                // Returning false here ends the whole command paste, not just this key.
                return false;
            }
        }

        switch (command.Type)
        {
            case PasteCommand.Wait:
                // Only positive values reach here, since ParseCommand rejects WAIT values of zero
                // or below.
                await Task.Delay(command.Milliseconds);
                break;

            case PasteCommand.Tab:
                SimulateTab();
                // Give IDEs time to move from paste results to command input.
                await Task.Delay(75);
                break;

            case PasteCommand.Enter:
                SimulateEnter();
                break;

            // Both variants send the same Ctrl+Enter combination.
            case PasteCommand.EnterCmd or PasteCommand.EnterCtrl:
                SimulateCtrlEnter();
                break;

            case PasteCommand.EnterShift:
                SimulateShiftEnter();
                break;

            case PasteCommand.EnterIfApp:
                SelsaTix.Shared.Debug("Conditional Enter matched the current app");
                // Reached only after the target check above succeeded.
                SimulateEnter();
                break;

            case PasteCommand.Backspace:
                SimulateBackspace();
                break;
        }

        return true;
    }

    /// <summary>
    /// Parses text into segments separated by commands
    /// </summary>
    private List<PasteSegment> ParseCommandSegments(string text)
    {
        var segments = new List<PasteSegment>();
        // Only word characters are allowed between the pipes. Example: "a<|TAB|>b<|FOO|>c" yields
        // [a, Tab, b, c]; the unknown FOO marker is dropped and the text around it kept.
        var regex = new Regex(@"<\|(\w+)\|>");
        var matches = regex.Matches(text);

        var lastIndex = 0;

        foreach (Match match in matches)
        {
            // Add text segment
            if (match.Index > lastIndex)
            {
                var textSegment = text.Substring(lastIndex, match.Index - lastIndex);
                if (!string.IsNullOrEmpty(textSegment))
                {
                    segments.Add(new PasteSegment { Text = textSegment });
                }
            }

            // Parse command
            var commandString = match.Groups[1].Value;
            var commandInfo = ParseCommand(commandString);

            // Unrecognized names return null, so the marker text is removed without a command.
            if (commandInfo is not null)
            {
                segments.Add(new PasteSegment { Text = "", Command = commandInfo });
            }

            // Moves past the marker so the next text slice starts after "|>".
            lastIndex = match.Index + match.Length;
        }

        // Add remaining text
        if (lastIndex < text.Length)
        {
            var remainingText = text.Substring(lastIndex);
            if (!string.IsNullOrEmpty(remainingText))
            {
                // Text after the last marker becomes a final segment; text with no markers becomes
                // a single segment.
                segments.Add(new PasteSegment { Text = remainingText });
            }
        }

        return segments;
    }

    /// <summary>
    /// Parses command string into command info
    /// </summary>
    internal static CommandInfo? ParseCommand(string commandString)
    {
        // The uppercase form is used for WAIT and the plain keywords; the decoders get the
        // original string and match their prefixes case-insensitively.
        var upperCommand = commandString.ToUpperInvariant();

        // Handle WAIT_N command properly
        if (upperCommand.StartsWith("WAIT_"))
        {
            // Example: "WAIT_250" gives 250 ms. "WAIT_0" and "WAIT_x" return null, and bare "WAIT"
            // falls through to the switch and also yields null.
            var waitValue = upperCommand.Substring(5); // Remove "WAIT_" prefix
            if (int.TryParse(waitValue, out var milliseconds) && milliseconds > 0)
            {
                return new CommandInfo { Type = PasteCommand.Wait, Milliseconds = milliseconds };
            }
            return null;
        }

        // SUBMIT_IF_APP is tried before ENTER_IF_APP, and both before the plain keywords.
        var conditionalSubmit = DecodeConditionalSubmit(commandString);
        if (conditionalSubmit is not null)
        {
            return conditionalSubmit;
        }

        if (DecodeAutoEnterTarget(commandString) is { } target)
        {
            return new CommandInfo { Type = PasteCommand.EnterIfApp, Milliseconds = 0, Target = target };
        }

        // Anything unmatched returns null, which makes the parser drop the marker.
        return upperCommand switch
        {
            "TAB" => new CommandInfo { Type = PasteCommand.Tab, Milliseconds = 0 },
            "ENTER" => new CommandInfo { Type = PasteCommand.Enter, Milliseconds = 0 },
            "ENTER_CMD" => new CommandInfo { Type = PasteCommand.EnterCmd, Milliseconds = 0 },
            "ENTER_CTRL" => new CommandInfo { Type = PasteCommand.EnterCtrl, Milliseconds = 0 },
            "ENTER_SHIFT" => new CommandInfo { Type = PasteCommand.EnterShift, Milliseconds = 0 },
            "BACKSPACE" => new CommandInfo { Type = PasteCommand.Backspace, Milliseconds = 0 },
            _ => null,
        };
    }

    /// <summary>
    /// Decodes a strictly formatted app target from a conditional Enter command.
    /// </summary>
    internal static string? DecodeAutoEnterTarget(string commandString)
    {
        // The rest must be non-empty, an even number of hex digits and at most 4096 digits, which
        // is 2048 bytes.
        const string prefix = "ENTER_IF_APP_";
        if (!commandString.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        string hex = commandString[prefix.Length..];

        if (hex.Length == 0 || hex.Length > 4096 || hex.Length % 2 != 0)
        {
            return null;
        }

        try
        {
            // Bad hex throws FormatException and gives null. Invalid UTF-8 does not throw here,
            // because Encoding.UTF8 substitutes replacement characters.
            return System.Text.Encoding.UTF8.GetString(Convert.FromHexString(hex));
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// The decoded payload is "kind\ntarget". The kind must be one of four lowercase words,
    /// compared case-sensitively. Example: "ctrl_enter\nname:code" yields EnterCtrl with target
    /// "name:code".
    /// </summary>
    internal static CommandInfo? DecodeConditionalSubmit(string commandString)
    {
        const string prefix = "SUBMIT_IF_APP_";
        if (!commandString.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var payload = DecodeHexPayload(commandString[prefix.Length..]);
        if (payload is null)
        {
            return null;
        }

        var separator = payload.IndexOf('\n');
        // A separator at index 0 means an empty kind, one at the end means an empty target, and -1
        // means no separator; all three are rejected.
        if (separator <= 0 || separator == payload.Length - 1)
        {
            return null;
        }

        PasteCommand? type = payload[..separator] switch
        {
            "enter" => PasteCommand.Enter,
            "cmd_enter" => PasteCommand.EnterCmd,
            "ctrl_enter" => PasteCommand.EnterCtrl,
            "shift_enter" => PasteCommand.EnterShift,
            _ => null,
        };
        return type is null ? null : new CommandInfo
        {
            Type = type.Value,
            Milliseconds = 0,
            Target = payload[(separator + 1)..],
        };
    }

    private static string? DecodeHexPayload(string hex)
    {
        // Same length and format rules as DecodeAutoEnterTarget.
        if (hex.Length == 0 || hex.Length > 4096 || hex.Length % 2 != 0)
        {
            return null;
        }

        try
        {
            return System.Text.Encoding.UTF8.GetString(Convert.FromHexString(hex));
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Context fields are trimmed and lowercased, but target prefixes and values are compared as
    /// given, so a target with uppercase letters never matches. An unrecognized prefix returns
    /// false.
    /// </summary>
    internal static bool AutoEnterTargetMatchesContext(string target, Context context)
    {
        string identity = context.ActiveApplicationRuntimeId?.Trim().ToLowerInvariant() ?? "";
        string bundle = context.ActiveApplicationBundleId?.Trim().ToLowerInvariant() ?? "";
        string processName = context.ActiveApplication?.Trim().ToLowerInvariant() ?? "";
        // Example: "submit-context:comment\nname:code" needs a focused field classified "comment"
        // and a process matching "name:code". An empty line after the first fails, since it has no
        // known prefix.
        if (target.StartsWith("submit-context:", StringComparison.Ordinal))
        {
            var parts = target.Split('\n');
            if (parts.Length < 2)
            {
                return false;
            }

            string expectedField = parts[0]["submit-context:".Length..];
            return ClassifySubmitField(context.FocusedElementDescription) == expectedField &&
                   parts.Skip(1).All(part => AutoEnterTargetMatchesContext(part, context));
        }

        if (target.StartsWith("identity:", StringComparison.Ordinal))
        {
            // An empty context value never matches, even against an empty target value.
            return identity.Length > 0 && identity == target["identity:".Length..];
        }

        if (target.StartsWith("bundle:", StringComparison.Ordinal))
        {
            return bundle.Length > 0 && bundle == target["bundle:".Length..];
        }
        if (target.StartsWith("name:", StringComparison.Ordinal))
        {
            string expectedProcess = target["name:".Length..];
            // Example: "name:code" matches process "code" or "code:x" but not "codex".
            return processName.Length > 0 &&
                   (processName == expectedProcess || processName.StartsWith(expectedProcess + ":", StringComparison.Ordinal));
        }

        if (target.StartsWith("exact-name:", StringComparison.Ordinal))
        {
            string expectedProcess = target["exact-name:".Length..];
            return processName.Length > 0 && processName == expectedProcess;
        }

        return false;
    }

    internal static string ClassifySubmitField(string? description)
    {
        // The checks run in order: search, then comment, then commit. Example: "commit comment" is
        // "comment", and "commit notes.md" is "other" because it matches CommitFilePattern.
        string value = description?.Trim().ToLowerInvariant() ?? "";
        if (value.Length == 0)
        {
            return "unknown";
        }

        if (new[] { "axsearchfield", "uiasearchfield", "search field", "search bar", "search text field", "検索" }
            .Any(value.Contains))
        {
            return "search";
        }

        if (new[] { "comment", "コメント" }.Any(value.Contains))
        {
            return "comment";
        }

        // Descriptions that look like a commit file name are excluded, leaving them "other".
        if (new[] { "commit", "コミット" }.Any(value.Contains) && !CommitFilePattern.IsMatch(value))
        {
            return "commit";
        }

        return "other";
    }

    /// <summary>
    /// Checked against the bundle id by exact, case-insensitive membership.
    /// </summary>
    private static readonly HashSet<string> VsCodeLikeProcessNames = new HashSet<string>(
        new[]
        {
            "code", "code.exe", "cursor", "cursor.exe",
            "vscodium", "vscodium.exe",
            "code-insiders", "code-insiders.exe",
            "antigravity.exe"
        },
        StringComparer.OrdinalIgnoreCase
    );

    /// <summary>
    /// Checked as substrings of the lowercased app name. Example: "notes - cursor" matches
    /// "cursor".
    /// </summary>
    private static readonly HashSet<string> VsCodeLikeWindowTitles = new HashSet<string>(
        new[]
        {
            "visual studio code", "vscode", "cursor", "vscodium",
            "code - insiders",
            "antigravity"
        },
        StringComparer.OrdinalIgnoreCase
    );

    /// <summary>
    /// Matches "commit" followed by letters, digits, underscores, spaces or hyphens, then a dot and
    /// an extension.
    /// </summary>
    private static readonly Regex CommitFilePattern = new(
        @"commit[\p{L}\p{N}_ -]*\.[\p{L}\p{N}_-]+",
        RegexOptions.Compiled);

    internal static bool IsVSCodeLikeApp(string bundleId, string appName)
    {
        // A matching bundle id decides alone; otherwise the app name is tried.
        if (!string.IsNullOrEmpty(bundleId))
        {
            if (VsCodeLikeProcessNames.Contains(bundleId))
            {
                return true;
            }
        }

        var normalizedName = appName?.ToLower()?.Trim() ?? "";
        return VsCodeLikeWindowTitles.Any(title =>
            normalizedName.Equals(title, StringComparison.OrdinalIgnoreCase) ||
            normalizedName.Contains(title)
        );
    }

    private bool ContainsTaggingSyntax(string text)
    {
        // This is broader than the command parser: any "<|...|>" without a pipe inside counts.
        return Regex.IsMatch(text, @"<\|[^|]+\|>");
    }

    private string StripTaggingSyntax(string text)
    {
        // @name<|TAB|> -> name
        var stripped = Regex.Replace(text, @"@([^\s<]+)<\|TAB\|>", "$1");
        // remove <|WAIT_ms|>
        stripped = Regex.Replace(stripped, @"<\|WAIT(_\d+)?\|>", "");

        return stripped;
    }


    /// <summary>
    /// Represents a command to execute during paste
    /// </summary>
    internal class CommandInfo
    {
        /// <summary>
        /// Milliseconds is used only by Wait. Target is set only for ENTER_IF_APP and the decoded
        /// submit commands.
        /// </summary>
        public PasteCommand Type { get; set; }
        public int Milliseconds { get; set; }
        public string? Target { get; set; }
    }

    /// <summary>
    /// Represents a segment of text or command
    /// </summary>
    private class PasteSegment
    {
        /// <summary>
        /// The parser produces either non-empty Text with no Command, or empty Text with a Command.
        /// </summary>
        public CommandInfo? Command { get; set; }
        public string Text { get; set; } = "";
    }

    // Constants for command parsing
    internal enum PasteCommand
    {
        Wait,
        Tab,
        Enter,
        EnterCmd,
        EnterCtrl,
        EnterShift,
        EnterIfApp,
        Backspace,
    }
}
