namespace ZenviTro.Keyboard;

/// <summary>
/// What a hotkey does: one value per shortcut list in BridgeConfig.
/// </summary>
public enum HotkeyAction
{
    /// <summary>Shortcuts: held to dictate, released to stop.</summary>
    PushToTalk,
    /// <summary>LockShortcuts: keeps the session running after the keys come up.</summary>
    Lock,
    /// <summary>CancelShortcuts: drops the running session.</summary>
    Cancel,
    /// <summary>PasteLastShortcuts.</summary>
    PasteLast,
    /// <summary>RecordMeetingShortcuts.</summary>
    RecordMeeting,
    /// <summary>PenShortcut.</summary>
    Pen,
    /// <summary>SendShortcuts.</summary>
    Send
}
