using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ZenviTro.PostSessionCapture;

/// <summary>What a user key means to a post-session watch. The key arrives as KeyboardManager's
/// UserKeyDown gives it: the virtual-key code with Keys.Control and Keys.Shift set while those are
/// held, and whether Alt (or AltGr) was held.</summary>
internal static class PostSessionKeys
{
    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int virtualKey);

    /// <summary>
    /// Returns the editor action the key means, or null for a lone modifier. The Windows key is
    /// read from the live key state, as the key does not carry it.
    /// </summary>
    public static PostSessionEvent? EventOf(Keys key, bool alt)
    {
        var vk = key & Keys.KeyCode;
        if (Hotkey.IsModifier((uint)vk)) return null;
        // Enter with any modifier still starts a send check, which decides from the field itself.
        if (vk == Keys.Return) return PostSessionEvent.Enter;

        var control = (key & Keys.Control) != 0;
        var shift = (key & Keys.Shift) != 0;
        if (IsDown(Keys.LWin) || IsDown(Keys.RWin)) return PostSessionEvent.OtherShortcut;
        // AltGr arrives as Ctrl+Alt and types characters, so only Ctrl without Alt is a shortcut.
        if (control && !alt)
        {
            return vk switch
            {
                Keys.Z => shift ? PostSessionEvent.Redo : PostSessionEvent.Undo,
                Keys.Y => PostSessionEvent.Redo,
                Keys.X => PostSessionEvent.Cut,
                Keys.V => PostSessionEvent.Paste,
                Keys.A => PostSessionEvent.SelectAll,
                // Ctrl+Backspace and Ctrl+Delete delete a word.
                Keys.Back or Keys.Delete => PostSessionEvent.Delete,
                // Ctrl+arrows, Home and End jump by word or to the ends of the text.
                _ when IsNavigation(vk) => PostSessionEvent.Navigate,
                _ => PostSessionEvent.OtherShortcut,
            };
        }
        if (alt && !control)
        {
            // Alt+Backspace is the edit controls' own undo.
            return vk == Keys.Back ? PostSessionEvent.Undo : PostSessionEvent.OtherShortcut;
        }
        return vk switch
        {
            // Shift+Delete and Shift+Insert are the older cut and paste.
            Keys.Delete when shift => PostSessionEvent.Cut,
            Keys.Insert when shift => PostSessionEvent.Paste,
            Keys.Back or Keys.Delete => PostSessionEvent.Delete,
            _ when IsNavigation(vk) => PostSessionEvent.Navigate,
            _ when IsText(vk) => PostSessionEvent.Insert,
            // Escape, function keys and the like change no text.
            _ => PostSessionEvent.OtherShortcut,
        };
    }

    private static bool IsDown(Keys key) => (GetAsyncKeyState((int)key) & 0x8000) != 0;

    /// <summary>The cursor cluster, and the numpad's keys with NumLock off, which send the same codes.</summary>
    private static bool IsNavigation(Keys key) =>
        key is Keys.Left or Keys.Right or Keys.Up or Keys.Down
            or Keys.Home or Keys.End or Keys.PageUp or Keys.PageDown;

    /// <summary>Keys that type a character: letters, digits, space, tab, punctuation, the numpad,
    /// and the codes IMEs and Unicode input send (ProcessKey, Packet).</summary>
    private static bool IsText(Keys key) =>
        key is >= Keys.A and <= Keys.Z
            or >= Keys.D0 and <= Keys.D9
            or >= Keys.NumPad0 and <= Keys.Divide
            or >= Keys.OemSemicolon and <= Keys.Oemtilde
            or >= Keys.OemOpenBrackets and <= Keys.Oem8
            or Keys.OemBackslash or Keys.Space or Keys.Tab
            or Keys.ProcessKey or Keys.Packet;
}
