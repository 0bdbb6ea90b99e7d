using System;
using System.Collections.Generic;
using System.Linq;
using ZenviTro;
using Keyboard = ZenviTro.Keyboard;

/// <summary>
/// A parsed hotkey holds an ordered list of key-code groups, the action it fires and its priority.
/// It is built from a config string of web key names joined by "+", and the static helpers
/// translate between those names and Windows virtual-key codes.
/// </summary>
public class Hotkey
{
    /// <summary>
    /// Neutral key code for the Numpad Enter key. Windows reports both Enter and NumpadEnter as
    /// VK_RETURN and tells them apart only by the extended-key flag. Keep NumpadEnter as a distinct
    /// neutral key code so real numpad shortcuts such as Control+NumpadEnter are preserved.
    /// </summary>
    private const uint NumpadEnterKeyCode = 65549; // VK_RETURN with a distinct neutral key-code tag.

    /// <summary>
    /// Numeric-only hooks report numpad navigation virtual keys with non-extended flags but
    /// convey numpad meaning through NumLock state. Normalize those keys for filtering while
    /// leaving keyboard Return distinct from NumpadEnter.
    /// </summary>
    private static readonly Dictionary<uint, uint> NonExtendedNavigationToNumpadKeys = new()
    {
        [(uint)System.Windows.Forms.Keys.Insert] = (uint)System.Windows.Forms.Keys.NumPad0,
        [(uint)System.Windows.Forms.Keys.End] = (uint)System.Windows.Forms.Keys.NumPad1,
        [(uint)System.Windows.Forms.Keys.Down] = (uint)System.Windows.Forms.Keys.NumPad2,
        [(uint)System.Windows.Forms.Keys.Next] = (uint)System.Windows.Forms.Keys.NumPad3,
        [(uint)System.Windows.Forms.Keys.Left] = (uint)System.Windows.Forms.Keys.NumPad4,
        [(uint)System.Windows.Forms.Keys.Clear] = (uint)System.Windows.Forms.Keys.NumPad5,
        [(uint)System.Windows.Forms.Keys.Right] = (uint)System.Windows.Forms.Keys.NumPad6,
        [(uint)System.Windows.Forms.Keys.Home] = (uint)System.Windows.Forms.Keys.NumPad7,
        [(uint)System.Windows.Forms.Keys.Up] = (uint)System.Windows.Forms.Keys.NumPad8,
        [(uint)System.Windows.Forms.Keys.Prior] = (uint)System.Windows.Forms.Keys.NumPad9,
        [(uint)System.Windows.Forms.Keys.Delete] = (uint)System.Windows.Forms.Keys.Decimal,
    };

    /// <summary>
    /// Maps web keyboard event codes (KeyboardEvent.code) to Windows virtual key codes,
    /// for lookup by keyboard name in configs. For example "Control" maps to
    /// both VK_LCONTROL (162) and VK_RCONTROL (163)
    /// </summary>
    private static readonly Dictionary<string, uint[]> WebToWindowsKeys = new()
    {
        // Modifier keys
        ["Meta"] = [(uint)System.Windows.Forms.Keys.LWin, (uint)System.Windows.Forms.Keys.RWin],
        ["Shift"] = [(uint)System.Windows.Forms.Keys.LShiftKey, (uint)System.Windows.Forms.Keys.RShiftKey],
        ["Control"] = [(uint)System.Windows.Forms.Keys.LControlKey, (uint)System.Windows.Forms.Keys.RControlKey],
        ["Alt"] = [(uint)System.Windows.Forms.Keys.LMenu, (uint)System.Windows.Forms.Keys.RMenu],
        ["ShiftRight"] = [(uint)System.Windows.Forms.Keys.RShiftKey],
        ["ShiftLeft"] = [(uint)System.Windows.Forms.Keys.LShiftKey],
        ["ControlLeft"] = [(uint)System.Windows.Forms.Keys.LControlKey],
        ["ControlRight"] = [(uint)System.Windows.Forms.Keys.RControlKey],
        ["AltLeft"] = [(uint)System.Windows.Forms.Keys.LMenu],
        ["AltRight"] = [(uint)System.Windows.Forms.Keys.RMenu],
        ["MetaLeft"] = [(uint)System.Windows.Forms.Keys.LWin],
        ["MetaRight"] = [(uint)System.Windows.Forms.Keys.RWin],
        
        // Letter keys
        ["KeyA"] = [(uint)System.Windows.Forms.Keys.A],
        ["KeyB"] = [(uint)System.Windows.Forms.Keys.B],
        ["KeyC"] = [(uint)System.Windows.Forms.Keys.C],
        ["KeyD"] = [(uint)System.Windows.Forms.Keys.D],
        ["KeyE"] = [(uint)System.Windows.Forms.Keys.E],
        ["KeyF"] = [(uint)System.Windows.Forms.Keys.F],
        ["KeyG"] = [(uint)System.Windows.Forms.Keys.G],
        ["KeyH"] = [(uint)System.Windows.Forms.Keys.H],
        ["KeyI"] = [(uint)System.Windows.Forms.Keys.I],
        ["KeyJ"] = [(uint)System.Windows.Forms.Keys.J],
        ["KeyK"] = [(uint)System.Windows.Forms.Keys.K],
        ["KeyL"] = [(uint)System.Windows.Forms.Keys.L],
        ["KeyM"] = [(uint)System.Windows.Forms.Keys.M],
        ["KeyN"] = [(uint)System.Windows.Forms.Keys.N],
        ["KeyO"] = [(uint)System.Windows.Forms.Keys.O],
        ["KeyP"] = [(uint)System.Windows.Forms.Keys.P],
        ["KeyQ"] = [(uint)System.Windows.Forms.Keys.Q],
        ["KeyR"] = [(uint)System.Windows.Forms.Keys.R],
        ["KeyS"] = [(uint)System.Windows.Forms.Keys.S],
        ["KeyT"] = [(uint)System.Windows.Forms.Keys.T],
        ["KeyU"] = [(uint)System.Windows.Forms.Keys.U],
        ["KeyV"] = [(uint)System.Windows.Forms.Keys.V],
        ["KeyW"] = [(uint)System.Windows.Forms.Keys.W],
        ["KeyX"] = [(uint)System.Windows.Forms.Keys.X],
        ["KeyY"] = [(uint)System.Windows.Forms.Keys.Y],
        ["KeyZ"] = [(uint)System.Windows.Forms.Keys.Z],
        
        // Number keys
        ["Digit0"] = [(uint)System.Windows.Forms.Keys.D0],
        ["Digit1"] = [(uint)System.Windows.Forms.Keys.D1],
        ["Digit2"] = [(uint)System.Windows.Forms.Keys.D2],
        ["Digit3"] = [(uint)System.Windows.Forms.Keys.D3],
        ["Digit4"] = [(uint)System.Windows.Forms.Keys.D4],
        ["Digit5"] = [(uint)System.Windows.Forms.Keys.D5],
        ["Digit6"] = [(uint)System.Windows.Forms.Keys.D6],
        ["Digit7"] = [(uint)System.Windows.Forms.Keys.D7],
        ["Digit8"] = [(uint)System.Windows.Forms.Keys.D8],
        ["Digit9"] = [(uint)System.Windows.Forms.Keys.D9],
        
        // Numpad keys
        ["Numpad0"] = [(uint)System.Windows.Forms.Keys.NumPad0],
        ["Numpad1"] = [(uint)System.Windows.Forms.Keys.NumPad1],
        ["Numpad2"] = [(uint)System.Windows.Forms.Keys.NumPad2],
        ["Numpad3"] = [(uint)System.Windows.Forms.Keys.NumPad3],
        ["Numpad4"] = [(uint)System.Windows.Forms.Keys.NumPad4],
        ["Numpad5"] = [(uint)System.Windows.Forms.Keys.NumPad5],
        ["Numpad6"] = [(uint)System.Windows.Forms.Keys.NumPad6],
        ["Numpad7"] = [(uint)System.Windows.Forms.Keys.NumPad7],
        ["Numpad8"] = [(uint)System.Windows.Forms.Keys.NumPad8],
        ["Numpad9"] = [(uint)System.Windows.Forms.Keys.NumPad9],
        ["NumpadDecimal"] = [(uint)System.Windows.Forms.Keys.Decimal],
        ["NumpadAdd"] = [(uint)System.Windows.Forms.Keys.Add],
        ["NumpadSubtract"] = [(uint)System.Windows.Forms.Keys.Subtract],
        ["NumpadMultiply"] = [(uint)System.Windows.Forms.Keys.Multiply],
        ["NumpadDivide"] = [(uint)System.Windows.Forms.Keys.Divide],
        // NumpadEnter is tagged distinctly for config matching.
        ["NumpadEnter"] = [NumpadEnterKeyCode],
        ["NumLock"] = [(uint)System.Windows.Forms.Keys.NumLock],
        
        // Punctuation and symbols
        ["Semicolon"] = [(uint)System.Windows.Forms.Keys.OemSemicolon],
        ["Equal"] = [(uint)System.Windows.Forms.Keys.Oemplus],
        ["Comma"] = [(uint)System.Windows.Forms.Keys.Oemcomma],
        ["Minus"] = [(uint)System.Windows.Forms.Keys.OemMinus],
        ["Period"] = [(uint)System.Windows.Forms.Keys.OemPeriod],
        ["Slash"] = [(uint)System.Windows.Forms.Keys.OemQuestion],
        ["BracketLeft"] = [(uint)System.Windows.Forms.Keys.OemOpenBrackets],
        ["Backslash"] = [(uint)System.Windows.Forms.Keys.OemPipe],
        ["BracketRight"] = [(uint)System.Windows.Forms.Keys.Oem6],
        ["Quote"] = [(uint)System.Windows.Forms.Keys.OemQuotes],
        ["Backquote"] = [(uint)System.Windows.Forms.Keys.Oemtilde],
        
        // Special keys
        ["Space"] = [(uint)System.Windows.Forms.Keys.Space],
        ["Tab"] = [(uint)System.Windows.Forms.Keys.Tab],
        
        // Function keys
        ["F1"] = [(uint)System.Windows.Forms.Keys.F1],
        ["F2"] = [(uint)System.Windows.Forms.Keys.F2],
        ["F3"] = [(uint)System.Windows.Forms.Keys.F3],
        ["F4"] = [(uint)System.Windows.Forms.Keys.F4],
        ["F5"] = [(uint)System.Windows.Forms.Keys.F5],
        ["F6"] = [(uint)System.Windows.Forms.Keys.F6],
        ["F7"] = [(uint)System.Windows.Forms.Keys.F7],
        ["F8"] = [(uint)System.Windows.Forms.Keys.F8],
        ["F9"] = [(uint)System.Windows.Forms.Keys.F9],
        ["F10"] = [(uint)System.Windows.Forms.Keys.F10],
        ["F11"] = [(uint)System.Windows.Forms.Keys.F11],
        ["F12"] = [(uint)System.Windows.Forms.Keys.F12],
        ["F13"] = [(uint)System.Windows.Forms.Keys.F13],
        ["F14"] = [(uint)System.Windows.Forms.Keys.F14],
        ["F15"] = [(uint)System.Windows.Forms.Keys.F15],
        ["F16"] = [(uint)System.Windows.Forms.Keys.F16],
        ["F17"] = [(uint)System.Windows.Forms.Keys.F17],
        ["F18"] = [(uint)System.Windows.Forms.Keys.F18],
        ["F19"] = [(uint)System.Windows.Forms.Keys.F19],
        
        // Arrow keys
        ["ArrowUp"] = [(uint)System.Windows.Forms.Keys.Up],
        ["ArrowDown"] = [(uint)System.Windows.Forms.Keys.Down],
        ["ArrowLeft"] = [(uint)System.Windows.Forms.Keys.Left],
        ["ArrowRight"] = [(uint)System.Windows.Forms.Keys.Right],
        ["PageUp"] = [(uint)System.Windows.Forms.Keys.PageUp],
        ["PageDown"] = [(uint)System.Windows.Forms.Keys.PageDown],
        ["Home"] = [(uint)System.Windows.Forms.Keys.Home],
        ["End"] = [(uint)System.Windows.Forms.Keys.End],
        ["Escape"] = [(uint)System.Windows.Forms.Keys.Escape],

        // Mouse buttons
        ["Mouse3"] = [(uint)System.Windows.Forms.Keys.MButton],
        ["Mouse4"] = [(uint)System.Windows.Forms.Keys.XButton1],
        ["Mouse5"] = [(uint)System.Windows.Forms.Keys.XButton2],

        // SpeechMike buttons
        ["SpeechMikeRecord"] = [Keyboard.SpeechMike.KeyCode(Keyboard.SpeechMikeButton.Record)],
        ["SpeechMikeStop"] = [Keyboard.SpeechMike.KeyCode(Keyboard.SpeechMikeButton.Stop)],
        ["SpeechMikePlay"] = [Keyboard.SpeechMike.KeyCode(Keyboard.SpeechMikeButton.Play)],
        ["SpeechMikeRewind"] = [Keyboard.SpeechMike.KeyCode(Keyboard.SpeechMikeButton.Rewind)],
        ["SpeechMikeForward"] = [Keyboard.SpeechMike.KeyCode(Keyboard.SpeechMikeButton.Forward)],
        ["SpeechMikeInsertOverwrite"] = [Keyboard.SpeechMike.KeyCode(Keyboard.SpeechMikeButton.InsertOverwrite)],
        ["SpeechMikeEndOfLetter"] = [Keyboard.SpeechMike.KeyCode(Keyboard.SpeechMikeButton.EndOfLetter)],
        ["SpeechMikeInstruction"] = [Keyboard.SpeechMike.KeyCode(Keyboard.SpeechMikeButton.Instruction)],
        ["SpeechMikeCommand"] = [Keyboard.SpeechMike.KeyCode(Keyboard.SpeechMikeButton.Command)],
        ["SpeechMikeF1"] = [Keyboard.SpeechMike.KeyCode(Keyboard.SpeechMikeButton.F1)],
        ["SpeechMikeF2"] = [Keyboard.SpeechMike.KeyCode(Keyboard.SpeechMikeButton.F2)],
        ["SpeechMikeF3"] = [Keyboard.SpeechMike.KeyCode(Keyboard.SpeechMikeButton.F3)],
        ["SpeechMikeF4"] = [Keyboard.SpeechMike.KeyCode(Keyboard.SpeechMikeButton.F4)],
    };


    /// <summary>
    /// First list contains variations of the first key, second list contains variations of the second key, etc.
    /// So `Alt+A` will be [[LeftAlt (VK_LMENU), RightAlt (VK_RMENU)], [A]]
    /// </summary>
    public readonly List<HashSet<uint>> KeyCodeGroups; // 1-2 element sets of Windows Virtual-Key Codes (VK_*) to match

    public readonly HotkeyAction Action;

    /// <summary>
    /// Priority of the hotkey. If multiple hotkeys are pressed, the one with the highest priority will be triggered.
    /// </summary>
    public readonly int Priority;

    /// <summary>
    /// Each "+"-separated name becomes one group, in the order written, and surrounding whitespace
    /// is trimmed. Lookup is case-sensitive and ordinal. An empty string, a doubled "+" or a
    /// trailing "+" gives an empty name, which throws. Repeated names, as in "KeyA+KeyA", give two
    /// identical groups.
    /// </summary>
    public Hotkey(string keyComboString, HotkeyAction action, int priority = 0)
    {
        // Parse the key combo string into variations (each key can have variations, e.g. `Control` is `ControlLeft` and `ControlRight`)
        KeyCodeGroups = [];
        foreach (var keyNameVariation in keyComboString.Split('+'))
        {
            if (WebToWindowsKeys.TryGetValue(keyNameVariation.Trim(), out var keyCodeGroup))
            {
                // The collection expression builds a new set for each group, so later changes to
                // KeyCodeGroups never reach the shared arrays in WebToWindowsKeys.
                KeyCodeGroups.Add([.. keyCodeGroup]);
            }
            else
            {
                // The message shows the name before trimming, so stray spaces in the config stay
                // visible.
                throw new ArgumentException($"Invalid key code: {keyNameVariation}");
            }
        }

        Action = action;
        Priority = priority;
    }


    /// <summary>
    /// Returns all key codes used in the hotkey, e.g. Control+F8 will return [162, 163 (Control), 119 (F8)]
    /// </summary>
    public HashSet<uint> AllKeyCodes
    {
        // Each call builds a new set that flattens all groups, with duplicates collapsed. For
        // example, "Shift+ShiftLeft" gives {160, 161}, and changing the returned set leaves the
        // hotkey untouched.
        get
        {
            HashSet<uint> allKeys = [];
            foreach (var group in KeyCodeGroups)
            {
                allKeys.UnionWith(group);
            }
            return allKeys;
        }
    } 

    /// <summary>
    /// Returns the web key name (KeyboardEvent.code) for a given Windows key code, or null if not found
    /// </summary>
    public static string? WebKeyName(uint windowsKeyCode)
    {
        // This is a linear scan over every table entry. A code listed under several names, such as
        // VK_LSHIFT under "Shift" and "ShiftLeft", returns whichever entry the dictionary
        // enumerates first.
        foreach (var entry in WebToWindowsKeys)
        {
            if (entry.Value.Contains(windowsKeyCode))
                return entry.Key;
        }
        // Codes absent from the table return null. Raw VK_RETURN is one of them, since only the
        // NumpadEnter tag is listed.
        return null;
    }

    /// <summary>
    /// Returns all web key names (KeyboardEvent.code) that map to the given Windows key code,
    /// e.g. VK_LSHIFT returns ["Shift", "ShiftLeft"]
    /// </summary>
    public static string[] WebKeyNames(uint windowsKeyCode)
    {
        // Unlike WebKeyName, this returns an empty array rather than null when nothing matches.
        return WebToWindowsKeys
            .Where(entry => entry.Value.Contains(windowsKeyCode))
            .Select(entry => entry.Key)
            .ToArray();
    }

    /// <summary>
    /// Returns true if the keyCode is a modifier key (Shift, Control, Alt, Meta)
    /// </summary>
    public static bool IsModifier(uint keyCode)
    {
        var key = (System.Windows.Forms.Keys)keyCode;
        // Only the left and right variants count. The generic VK_SHIFT (0x10), VK_CONTROL (0x11)
        // and VK_MENU (0x12) codes return false because the table never produces them.
        return key is System.Windows.Forms.Keys.LShiftKey or System.Windows.Forms.Keys.RShiftKey
            or System.Windows.Forms.Keys.LControlKey or System.Windows.Forms.Keys.RControlKey
            or System.Windows.Forms.Keys.LMenu or System.Windows.Forms.Keys.RMenu
            or System.Windows.Forms.Keys.LWin or System.Windows.Forms.Keys.RWin;
    }

    /// <summary>
    /// Returns true if the keyCode is a mouse button (Middle=4, XButton1=5, XButton2=6)
    /// </summary>
    public static bool IsMouseButton(uint keyCode)
    {
        return keyCode == (uint)System.Windows.Forms.Keys.MButton
            || keyCode == (uint)System.Windows.Forms.Keys.XButton1
            || keyCode == (uint)System.Windows.Forms.Keys.XButton2;
    }

    /// <summary>
    /// Returns true if the keyCode is a mouse button or a SpeechMike button
    /// </summary>
    public static bool IsButton(uint keyCode)
    {
        // The mouse check runs first, and any other code is decided by the SpeechMike check.
        return IsMouseButton(keyCode) || Keyboard.SpeechMike.IsButton(keyCode);
    }

    /// <summary>
    /// Normalizes a raw platform key code into the neutral key code used for hotkey matching.
    /// The normalization contract is:
    /// - navigation keys with non-extended flags (the numpad's navigation keys) become their
    ///   dedicated numpad keys;
    /// - real keyboard-only keys stay unchanged;
    /// - extended navigation cursor-cluster keys stay unchanged so Right arrow keeps
    ///   `Keys.Right` instead of becoming `Keys.NumPad6`;
    /// - non-extended keyboard Return stays VK_RETURN, while extended (numpad) Return
    ///   becomes the distinct neutral `NumpadEnter` key code.
    /// Physical platform keyboard monitors must pass the platform's raw extended/E0 flag
    /// when a non-Windows platform exposes it.
    /// </summary>
    public static uint NormalizeKeyCode(uint windowsKeyCode, bool isExtended)
    {
        // Only an extended Return becomes NumpadEnter. A non-extended Return is not in the
        // navigation table, so it falls through below and stays VK_RETURN (13), separate from
        // NumpadEnterKeyCode (65549 = 0x10000 + 13, above any one-byte virtual-key code).
        if (windowsKeyCode == (uint)System.Windows.Forms.Keys.Return && isExtended)
        {
            return NumpadEnterKeyCode;
        }

        // Extended keys pass through unchanged, and so does any non-extended key missing from the
        // table, such as letters, digits or F-keys. For example, VK_RIGHT (0x27) without the
        // extended flag becomes NumPad6 (0x66), but with the flag it stays 0x27 and can still
        // match "ArrowRight".
        if (isExtended || !NonExtendedNavigationToNumpadKeys.TryGetValue(windowsKeyCode, out var numpadKeyCode))
        {
            return windowsKeyCode;
        }

        // A numpad navigation key pressed without NumLock ends up here. It then matches only
        // "Numpad0" to "Numpad9" or "NumpadDecimal" in configs, never the arrow, Home, End or Page
        // names.
        return numpadKeyCode;
    }
}
