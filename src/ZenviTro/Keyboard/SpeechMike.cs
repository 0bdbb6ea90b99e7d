namespace ZenviTro.Keyboard;

/// <summary>
/// Key codes for SpeechMike buttons, so the buttons can be matched as hotkeys like keyboard keys.
/// </summary>
public static class SpeechMike
{
    /// <summary>
    /// Tag above every one-byte virtual-key code and apart from NumpadEnter's 0x10000 tag, so a
    /// button code never collides with a key.
    /// </summary>
    private const uint KeyCodeBase = 0x20000;

    public static uint KeyCode(SpeechMikeButton button) => KeyCodeBase + (uint)button;

    /// <summary>
    /// True only for the codes KeyCode gives for a defined button.
    /// </summary>
    public static bool IsButton(uint keyCode)
    {
        return keyCode > KeyCodeBase && Enum.IsDefined((SpeechMikeButton)(keyCode - KeyCodeBase));
    }
}
