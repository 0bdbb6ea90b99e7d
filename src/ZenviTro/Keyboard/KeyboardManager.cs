using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ZenviTro.Keyboard;

/// <summary>
/// Turns the user's keys, mouse buttons and SpeechMike buttons into requests for its delegate,
/// through a low-level keyboard hook installed on the UI thread. Every key event is handled on
/// that thread; the modes set from other threads are flags it only reads.
/// </summary>
public class KeyboardManager : IDisposable
{
    private const int WH_KEYBOARD_LL = 13;
    private const uint LLKHF_EXTENDED = 0x01;
    private const uint LLKHF_ALTDOWN = 0x20;
    private const uint LLKHF_UP = 0x80;
    private const int VK_SHIFT = 0x10;
    private const int VK_CONTROL = 0x11;

    /// <summary>
    /// How long after the push-to-talk keys come up the stop is requested. The last words spoken
    /// still reach the recording, and a start or lock that follows at once withdraws the stop.
    /// </summary>
    private static readonly TimeSpan ScheduledStopDelay = TimeSpan.FromMilliseconds(300);

    private delegate nint LowLevelKeyboardProc(int nCode, nint wParam, nint lParam);

    [StructLayout(LayoutKind.Sequential)]
    private struct KBDLLHOOKSTRUCT
    {
        public uint VkCode;
        public uint ScanCode;
        public uint Flags;
        public uint Time;
        public nuint ExtraInfo;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int idHook, LowLevelKeyboardProc callback, nint module, uint threadId);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(nint hook);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hook, int nCode, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int virtualKey);

    [DllImport("kernel32.dll")]
    private static extern nint GetModuleHandle(string moduleName);

    // Held in a field: the native hook keeps only a pointer, which must outlive every callback.
    private readonly LowLevelKeyboardProc _callback;
    private readonly SelsaTix _logger = SelsaTix.Shared;
    private bool _monitoring;
    private nint _hook;
    private GlobalMouseHook _mouseHook;
    private SpeechMikeMonitor _speechMikes;
    private List<Hotkey> _hotkeys = [];
    /// <summary>
    /// Normalized codes of the keys and buttons held now, in the order they went down. Injected
    /// keys never enter it.
    /// </summary>
    private readonly List<uint> _heldKeys = [];
    /// <summary>
    /// Keys whose down was swallowed. Their up is swallowed too, so no app sees half a press;
    /// other ups always pass, so no key is left stuck down.
    /// </summary>
    private readonly HashSet<uint> _swallowedKeys = [];
    /// <summary>
    /// The push-to-talk hotkey whose press started the session; releasing one of its keys
    /// schedules the stop. A lock, a cancel or a stop by press ends the hold.
    /// </summary>
    private Hotkey _heldPushToTalk;
    /// <summary>
    /// Set when a press stopped a locked session. Nothing fires until every key is up, so the
    /// rest of the same chord (the Space of ControlRight+Space) cannot lock again.
    /// </summary>
    private bool _chordStoppedSession;
    private readonly object _scheduledStopLock = new();
    private CancellationTokenSource _scheduledStop;
    private volatile bool _penKeyCapture;
    private volatile bool _isRecordingShortcut;
    private volatile bool _recordingAnyApp;
    private volatile bool _onboardingHotkeyTestMode;

    public IKeyboardEventDelegate Delegate { get; set; }

    /// <summary>
    /// Every key the user presses, including repeats, for the post-session watch. The key is the
    /// virtual-key code as the app in front receives it, with Keys.Control and Keys.Shift set
    /// while those are held; the flag says Alt (or AltGr) is held. Raised on the UI thread.
    /// </summary>
    public event Action<Keys, bool> UserKeyDown;

    public KeyboardManager(IKeyboardEventDelegate keyboardDelegate)
    {
        Delegate = keyboardDelegate;
        _callback = HookCallback;
    }

    /// <summary>
    /// Replaces the hotkeys with those of the config; a name Hotkey rejects is reported through
    /// KeyboardManagerDidFail and left out. The first call installs the keyboard hook and joins
    /// the mouse and SpeechMike buttons, so it must run on the UI thread.
    /// </summary>
    public void SetupMonitoring(BridgeConfig config)
    {
        _hotkeys = ParseHotkeys(config);
        if (_monitoring)
        {
            return;
        }

        _monitoring = true;
        _hook = SetWindowsHookEx(WH_KEYBOARD_LL, _callback, GetModuleHandle(null), 0);
        if (_hook == 0)
        {
            var error = new Win32Exception(Marshal.GetLastWin32Error());
            Delegate?.KeyboardManagerDidFail($"Could not install the keyboard hook: {error.Message}");
        }

        _mouseHook = UIThreadService.Instance.MouseHook;
        if (_mouseHook != null)
        {
            _mouseHook.ButtonKeyChanged += HandleButtonKey;
        }

        _speechMikes = UIThreadService.Instance.SpeechMikes;
        if (_speechMikes != null)
        {
            _speechMikes.ButtonKeyChanged += HandleButtonKey;
        }
    }

    private List<Hotkey> ParseHotkeys(BridgeConfig config)
    {
        var hotkeys = new List<Hotkey>();

        void Add(IEnumerable<string> names, HotkeyAction action)
        {
            foreach (var name in names ?? [])
            {
                // A blank entry is a shortcut that was not set.
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                try
                {
                    // One point per key, so a combination outranks each of its parts.
                    hotkeys.Add(new Hotkey(name, action, name.Split('+').Length));
                }
                catch (ArgumentException ex)
                {
                    Delegate?.KeyboardManagerDidFail($"Invalid shortcut \"{name}\": {ex.Message}");
                }
            }
        }

        Add(config.Shortcuts, HotkeyAction.PushToTalk);
        Add(config.LockShortcuts, HotkeyAction.Lock);
        Add(config.CancelShortcuts, HotkeyAction.Cancel);
        Add(config.PasteLastShortcuts, HotkeyAction.PasteLast);
        Add(config.RecordMeetingShortcuts, HotkeyAction.RecordMeeting);
        Add([config.PenShortcut], HotkeyAction.Pen);
        Add(config.SendShortcuts, HotkeyAction.Send);
        return hotkeys;
    }

    /// <summary>
    /// Withdraws a stop scheduled by a push-to-talk release that has not been requested yet.
    /// Callable from any thread.
    /// </summary>
    public void CancelScheduledStop()
    {
        lock (_scheduledStopLock)
        {
            _scheduledStop?.Cancel();
            _scheduledStop = null;
        }
    }

    /// <summary>
    /// While on, key presses are swallowed and reported through KeyboardManagerDidPressPenKey, and
    /// no hotkey fires.
    /// </summary>
    public void SetPenKeyCapture(bool active)
    {
        _penKeyCapture = active;
    }

    /// <summary>
    /// While on, no hotkey fires, Escape is swallowed, and key downs and the held keys are
    /// reported. <paramref name="anyApp"/> is passed back with each held-keys report.
    /// </summary>
    public void SetIsRecordingShortcut(bool isRecording, bool anyApp = false)
    {
        _recordingAnyApp = anyApp;
        _isRecordingShortcut = isRecording;
    }

    /// <summary>
    /// While on, the push-to-talk keys are left out of pen key capture: the onboarding test right
    /// after a session expects them as the hotkey, not as a pen key that warns of a re-press.
    /// </summary>
    public void SetOnboardingHotkeyTestMode(bool enabled)
    {
        _onboardingHotkeyTestMode = enabled;
    }

    private nint HookCallback(int nCode, nint wParam, nint lParam)
    {
        if (nCode >= 0)
        {
            var data = Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(lParam);
            // PasteChangeApplier's own keys are neither hotkeys nor the user's typing.
            if (data.ExtraInfo != PasteChangeApplier.INJECTED_INPUT_MARKER)
            {
                try
                {
                    var isDown = (data.Flags & LLKHF_UP) == 0;
                    if (isDown)
                    {
                        RaiseUserKeyDown(data.VkCode, (data.Flags & LLKHF_ALTDOWN) != 0);
                    }

                    var key = Hotkey.NormalizeKeyCode(data.VkCode, (data.Flags & LLKHF_EXTENDED) != 0);
                    if (HandleKey(key, isDown))
                    {
                        // A nonzero result keeps the key from every app.
                        return 1;
                    }
                }
                catch (Exception ex)
                {
                    // An exception must not unwind into the native hook chain.
                    _logger.Error("Keyboard hook handler failed:", ex);
                }
            }
        }

        return CallNextHookEx(_hook, nCode, wParam, lParam);
    }

    private void RaiseUserKeyDown(uint virtualKey, bool alt)
    {
        var key = (Keys)virtualKey;
        if ((GetAsyncKeyState(VK_CONTROL) & 0x8000) != 0)
        {
            key |= Keys.Control;
        }
        if ((GetAsyncKeyState(VK_SHIFT) & 0x8000) != 0)
        {
            key |= Keys.Shift;
        }
        UserKeyDown?.Invoke(key, alt);
    }

    /// <summary>
    /// Mouse and SpeechMike buttons take the same path as keys, but cannot be swallowed.
    /// </summary>
    private void HandleButtonKey(uint key, bool isDown)
    {
        HandleKey(key, isDown);
    }

    /// <summary>
    /// Handles one key event by its normalized code; true when the key must be swallowed.
    /// </summary>
    private bool HandleKey(uint key, bool isDown)
    {
        if (!isDown)
        {
            HandleKeyUp(key);
            return _swallowedKeys.Remove(key);
        }

        // A key already held is the keyboard's auto-repeat, which fires no hotkey again.
        var isRepeat = _heldKeys.Contains(key);
        if (!isRepeat)
        {
            _heldKeys.Add(key);
        }

        if (_isRecordingShortcut)
        {
            return RecordKeyDown(key, isRepeat);
        }

        if (_penKeyCapture
            && !(_onboardingHotkeyTestMode && IsPushToTalkKey(key))
            && Hotkey.WebKeyName(key) is { } penKey)
        {
            Delegate?.KeyboardManagerDidPressPenKey(penKey);
            _swallowedKeys.Add(key);
            return true;
        }

        if (!isRepeat && !_chordStoppedSession && BestMatch(key) is { } hotkey)
        {
            Fire(hotkey);
        }
        return false;
    }

    private void HandleKeyUp(uint key)
    {
        if (!_heldKeys.Remove(key))
        {
            return;
        }

        if (_isRecordingShortcut && RecordedKeyName(key) != null)
        {
            ReportShortcutKeys(false);
        }

        if (_heldPushToTalk != null && _heldPushToTalk.AllKeyCodes.Contains(key))
        {
            _heldPushToTalk = null;
            // A session locked while the keys were down outlives their release.
            if (Delegate?.PTTState != PTTState.Locked)
            {
                ScheduleStop();
            }
        }

        if (_heldKeys.Count == 0)
        {
            _chordStoppedSession = false;
        }
    }

    private bool RecordKeyDown(uint key, bool isRepeat)
    {
        if (!isRepeat && RecordedKeyName(key) is { } name)
        {
            Delegate?.KeyboardManagerDidDetectKeyDown(name, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            ReportShortcutKeys(true);
        }

        // Escape belongs to the recorder; it must not also reach the app in front.
        if (key == (uint)Keys.Escape)
        {
            _swallowedKeys.Add(key);
            return true;
        }
        return false;
    }

    private void ReportShortcutKeys(bool pressed)
    {
        var keys = _heldKeys.Select(RecordedKeyName).Where(name => name != null).ToArray();
        Delegate?.KeyboardManagerDidChangeShortcutKeyState(keys, pressed, _recordingAnyApp);
    }

    /// <summary>
    /// A recorded shortcut must tell the sides apart, so a modifier is named by its side
    /// ("ControlRight", not the "Control" WebKeyName gives first). Null for a key without a name.
    /// </summary>
    private static string RecordedKeyName(uint key)
    {
        var names = Hotkey.WebKeyNames(key);
        return names.FirstOrDefault(name =>
                name.EndsWith("Left", StringComparison.Ordinal) || name.EndsWith("Right", StringComparison.Ordinal))
            ?? names.FirstOrDefault();
    }

    private bool IsPushToTalkKey(uint key)
    {
        return _hotkeys.Any(hotkey => hotkey.Action == HotkeyAction.PushToTalk && hotkey.AllKeyCodes.Contains(key));
    }

    /// <summary>
    /// The highest-priority hotkey the key just pressed completes: the key is one of its keys and
    /// every group has a held key. Other held keys do not prevent a match, so Escape still cancels
    /// while the push-to-talk key is down.
    /// </summary>
    private Hotkey BestMatch(uint key)
    {
        Hotkey best = null;
        foreach (var hotkey in _hotkeys)
        {
            if (hotkey.AllKeyCodes.Contains(key)
                && hotkey.KeyCodeGroups.All(group => group.Overlaps(_heldKeys))
                && (best == null || hotkey.Priority > best.Priority))
            {
                best = hotkey;
            }
        }
        return best;
    }

    private void Fire(Hotkey hotkey)
    {
        var state = Delegate?.PTTState ?? PTTState.Inactive;
        switch (hotkey.Action)
        {
            case HotkeyAction.PushToTalk:
                if (state == PTTState.Locked)
                {
                    StopByPress();
                }
                else
                {
                    _heldPushToTalk = hotkey;
                    CancelScheduledStop();
                    Delegate?.KeyboardManagerDidRequestStart();
                }
                break;

            case HotkeyAction.Lock:
                if (state == PTTState.Locked)
                {
                    StopByPress();
                }
                else
                {
                    // The session now runs on without the keys, so their release stops nothing.
                    _heldPushToTalk = null;
                    CancelScheduledStop();
                    Delegate?.KeyboardManagerDidRequestLock();
                }
                break;

            case HotkeyAction.Cancel:
                // Only a running session is cancelled, so an ordinary Escape elsewhere is left
                // alone.
                if (state is PTTState.Active or PTTState.Locked)
                {
                    _heldPushToTalk = null;
                    CancelScheduledStop();
                    Delegate?.KeyboardManagerDidRequestCancel();
                }
                break;

            case HotkeyAction.PasteLast:
                Delegate?.KeyboardManagerDidRequestPasteLastTranscript();
                break;

            case HotkeyAction.Send:
                Delegate?.KeyboardManagerDidRequestSend();
                break;

            case HotkeyAction.Pen:
                Delegate?.KeyboardManagerDidRequestPenToggle();
                break;

            case HotkeyAction.RecordMeeting:
                Delegate?.KeyboardManagerDidRequestMeetingToggle();
                break;
        }
    }

    /// <summary>
    /// Pressing the shortcut again in a locked session stops it.
    /// </summary>
    private void StopByPress()
    {
        _heldPushToTalk = null;
        _chordStoppedSession = true;
        CancelScheduledStop();
        Delegate?.KeyboardManagerDidRequestStop();
    }

    private void ScheduleStop()
    {
        var stop = new CancellationTokenSource();
        lock (_scheduledStopLock)
        {
            _scheduledStop?.Cancel();
            _scheduledStop = stop;
        }

        _ = Task.Delay(ScheduledStopDelay, stop.Token).ContinueWith(_ =>
        {
            lock (_scheduledStopLock)
            {
                // Withdrawn, or replaced by a later release, while the delay ran.
                if (_scheduledStop != stop)
                {
                    return;
                }
                _scheduledStop = null;
            }
            Delegate?.KeyboardManagerDidRequestStop();
        }, TaskContinuationOptions.OnlyOnRanToCompletion);
    }

    public void Dispose()
    {
        CancelScheduledStop();
        if (_hook != 0)
        {
            UnhookWindowsHookEx(_hook);
            _hook = 0;
        }
        if (_mouseHook != null)
        {
            _mouseHook.ButtonKeyChanged -= HandleButtonKey;
            _mouseHook = null;
        }
        if (_speechMikes != null)
        {
            _speechMikes.ButtonKeyChanged -= HandleButtonKey;
            _speechMikes = null;
        }
    }
}
