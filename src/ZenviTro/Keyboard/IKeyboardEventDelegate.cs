namespace ZenviTro.Keyboard;

/// <summary>
/// Receives what KeyboardManager makes of the user's keys. Most calls arrive on the UI thread
/// inside the keyboard hook, so they must return quickly; a scheduled stop arrives from a timer.
/// </summary>
public interface IKeyboardEventDelegate
{
    /// <summary>
    /// The current push-to-talk state. KeyboardManager reads it to decide whether a press starts,
    /// stops or cancels a session.
    /// </summary>
    PTTState PTTState { get; }

    void KeyboardManagerDidRequestStart();

    void KeyboardManagerDidRequestStop();

    void KeyboardManagerDidRequestCancel();

    void KeyboardManagerDidRequestLock();

    void KeyboardManagerDidRequestPasteLastTranscript();

    void KeyboardManagerDidRequestSend();

    void KeyboardManagerDidRequestPenToggle();

    /// <summary>A key swallowed while pen key capture is on, by its web key name.</summary>
    void KeyboardManagerDidPressPenKey(string key);

    void KeyboardManagerDidRequestMeetingToggle();

    /// <summary>A shortcut in the config that could not be parsed, or a hook that could not be installed.</summary>
    void KeyboardManagerDidFail(string error);

    /// <summary>A key pressed while a shortcut is being recorded; timestamp in Unix milliseconds.</summary>
    void KeyboardManagerDidDetectKeyDown(string key, double timestamp);

    /// <summary>
    /// The keys held while a shortcut is being recorded, after a key went down (pressed) or up.
    /// </summary>
    void KeyboardManagerDidChangeShortcutKeyState(string[] keys, bool pressed, bool anyApp);
}
