using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ZenviTro;
using ZenviTro.Keyboard;

/// <summary>
/// The rules the hotkey jobs rest on: Hotkey's parsing and key normalization, and KeyboardManager's
/// priorities and scheduled stop, driven by keys sent through SendInput to its real hook.
/// </summary>
public class KeyboardRuleTests
{
    /// <summary>
    /// Each name in the combo becomes one group of codes that can satisfy it. A plain "Control"
    /// gives both the left and right codes, F8 gives one, and the leading space is ignored.
    /// </summary>
    [Fact]
    public void AComboGivesOneGroupPerNameInOrderAndAPlainModifierBothSides()
    {
        var hotkey = new Hotkey(" Control + F8", HotkeyAction.PushToTalk);

        // Codes inside a group are sorted so the check does not depend on the order Hotkey stores
        // them in.
        var groups = hotkey.KeyCodeGroups.Select(group => string.Join(",", group.Order()));
        Assert.Equal($"{(uint)Keys.LControlKey},{(uint)Keys.RControlKey}|{(uint)Keys.F8}", string.Join("|", groups));
    }

    /// <summary>
    /// "Control+" ends in an empty name, which is refused just like an unknown one.
    /// </summary>
    [Theory]
    [InlineData("KeyQQ")]
    [InlineData("Control+")]
    public void AnUnknownOrEmptyKeyNameIsRejected(string combo)
    {
        Assert.Throws<ArgumentException>(() => new Hotkey(combo, HotkeyAction.PushToTalk));
    }

    /// <summary>
    /// Return and the arrows share codes with numpad keys, and the extended flag decides which key
    /// is meant. The extended Return becomes a code of its own (named NumpadEnter below). Right
    /// without the flag is taken as NumPad6. Modifier sides pass through unchanged.
    /// </summary>
    [Theory]
    [InlineData(Keys.Return, true, (Keys)65549)]
    [InlineData(Keys.Return, false, Keys.Return)]
    [InlineData(Keys.Right, false, Keys.NumPad6)]
    [InlineData(Keys.Right, true, Keys.Right)]
    [InlineData(Keys.RControlKey, true, Keys.RControlKey)]
    public void NormalizationTellsNumpadKeysByTheExtendedFlagAndKeepsModifierSides(Keys key, bool extended, Keys expected)
    {
        Assert.Equal((uint)expected, Hotkey.NormalizeKeyCode((uint)key, extended));
    }

    [Fact]
    public void OnlyTheExtendedReturnIsNamedNumpadEnter()
    {
        Assert.Equal("NumpadEnter", Hotkey.WebKeyName(Hotkey.NormalizeKeyCode((uint)Keys.Return, true)));
        Assert.Null(Hotkey.WebKeyName((uint)Keys.Return));
        // A sided modifier gets the generic web name first, then its sided one.
        Assert.Equal(["Shift", "ShiftLeft"], Hotkey.WebKeyNames((uint)Keys.LShiftKey));
    }

    /// <summary>
    /// Writes down each request and answers with the state the app would then report.
    /// </summary>
    private sealed class RecordingDelegate : IKeyboardEventDelegate
    {
        private readonly List<string> calls = new();
        /// <summary>
        /// Volatile because the hook's callbacks read it on the UI thread while the test thread
        /// writes and reads it.
        /// </summary>
        public volatile PTTState State;
        public PTTState PTTState => State;

        public string[] Calls
        {
            get { lock (calls) return calls.ToArray(); }
        }

        /// <summary>
        /// A null state leaves the reported state as it was, so paste, send and the other
        /// non-session requests never change it.
        /// </summary>
        private void Record(string call, PTTState? state = null)
        {
            lock (calls) calls.Add(call);
            State = state ?? State;
        }

        public void KeyboardManagerDidRequestStart() => Record("start", PTTState.Active);
        public void KeyboardManagerDidRequestStop() => Record("stop", PTTState.Inactive);
        public void KeyboardManagerDidRequestCancel() => Record("cancel", PTTState.Inactive);
        public void KeyboardManagerDidRequestLock() => Record("lock", PTTState.Locked);
        public void KeyboardManagerDidRequestPasteLastTranscript() => Record("paste last");
        public void KeyboardManagerDidRequestSend() => Record("send");
        public void KeyboardManagerDidRequestPenToggle() => Record("pen");
        public void KeyboardManagerDidPressPenKey(string key) => Record("pen key " + key);
        public void KeyboardManagerDidRequestMeetingToggle() => Record("meeting");
        public void KeyboardManagerDidFail(string error) => Record("fail " + error);
        public void KeyboardManagerDidDetectKeyDown(string key, double timestamp) => Record("key down " + key);
        public void KeyboardManagerDidChangeShortcutKeyState(string[] keys, bool pressed, bool anyApp) => Record("keys");

        public async Task WaitForAsync(int count)
        {
            // Gives up after five seconds without failing; the assertions that follow then report
            // the missing call.
            var deadline = Environment.TickCount64 + 5000;
            while (Calls.Length < count && Environment.TickCount64 < deadline)
            {
                await Task.Delay(10);
            }
        }
    }

    /// <summary>
    /// Mirrors the 64-bit INPUT structure: type at 0, the keyboard member's virtual key at 8 and
    /// its flags at 12, 40 bytes in all. Scan code, time and extra info stay zero. SendInput
    /// refuses a size that differs from its own INPUT and returns 0.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 40)]
    private struct KeyboardInput
    {
        [FieldOffset(0)] public uint Type;
        [FieldOffset(8)] public ushort VirtualKey;
        [FieldOffset(12)] public uint Flags;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, KeyboardInput[] inputs, int size);

    private const uint InputKeyboard = 1;
    private const uint KeyEventExtendedKey = 0x1;
    private const uint KeyEventKeyUp = 0x2;

    private static void Press(Keys key, bool down = true)
    {
        // The right-hand Control is an extended key, as a keyboard reports it.
        var flags = (key == Keys.RControlKey ? KeyEventExtendedKey : 0) | (down ? 0 : KeyEventKeyUp);
        KeyboardInput[] input = [new KeyboardInput { Type = InputKeyboard, VirtualKey = (ushort)key, Flags = flags }];
        // SendInput returns how many events it inserted, so anything but 1 means the key never
        // reached the hook.
        Assert.Equal(1u, SendInput(1, input, Marshal.SizeOf<KeyboardInput>()));
    }

    private static void Release(Keys key) => Press(key, false);

    /// <summary>
    /// Presses keys with push-to-talk on ControlRight and lock on ControlRight+Space, the hook
    /// installed on the UI thread as the bridge does it.
    /// </summary>
    private static async Task WithHookAsync(RecordingDelegate recorder, Func<KeyboardManager, Task> keys)
    {
        var manager = new KeyboardManager(recorder);
        var config = new BridgeConfig
        {
            Shortcuts = ["ControlRight"],
            LockShortcuts = ["ControlRight+Space"],
            CancelShortcuts = [],
            PasteLastShortcuts = [],
        };
        // Setup and disposal both run on the UI thread, so the hook is removed on the thread that
        // installed it.
        await UIThreadService.Instance.InvokeAsync(() => manager.SetupMonitoring(config));
        try
        {
            await keys(manager);
        }
        finally
        {
            // Disposed in finally so a failed test does not leave the hook catching the next
            // test's keys.
            await UIThreadService.Instance.InvokeAsync(manager.Dispose);
        }
    }

    [Fact]
    public async Task ReleasingThePushToTalkKeyRequestsTheStopAMomentLater()
    {
        var recorder = new RecordingDelegate();
        var watch = new Stopwatch();
        await WithHookAsync(recorder, async _ =>
        {
            Press(Keys.RControlKey);
            await recorder.WaitForAsync(1);
            // Timing starts just before the release, so the range below measures from release to
            // stop.
            watch.Start();
            Release(Keys.RControlKey);
            await recorder.WaitForAsync(2);
        });

        Assert.Equal(["start", "stop"], recorder.Calls);
        // At least 250 ms shows the stop is scheduled rather than sent at the release itself.
        Assert.InRange(watch.ElapsedMilliseconds, 250, 3000);
    }

    [Fact]
    public async Task AComboOutranksItsOwnKeyAndItsReleaseStopsNothing()
    {
        var recorder = new RecordingDelegate();
        await WithHookAsync(recorder, async _ =>
        {
            // ControlRight completes both shortcuts; the two-key lock wins.
            Press(Keys.Space);
            // Space is already down, so this press completes both shortcuts at once.
            Press(Keys.RControlKey);
            Release(Keys.RControlKey);
            Release(Keys.Space);
            // Longer than the 250 ms a scheduled stop takes, so a stop would have shown up by now.
            await Task.Delay(700);
        });

        // Not even a start: the push-to-talk shortcut does not also fire under the lock.
        Assert.Equal(["lock"], recorder.Calls);
    }

    [Theory]
    [InlineData("withdrawn")]
    [InlineData("locked by the shortcut")]
    [InlineData("locked while held")]
    public async Task AScheduledStopIsWithdrawnByACancelOrALock(string how)
    {
        var recorder = new RecordingDelegate();
        await WithHookAsync(recorder, async manager =>
        {
            Press(Keys.RControlKey);
            await recorder.WaitForAsync(1);
            if (how == "locked while held")
            {
                // The app now reports Locked, so the release must not end the session.
                recorder.State = PTTState.Locked;
            }
            Release(Keys.RControlKey);
            if (how == "withdrawn")
            {
                manager.CancelScheduledStop();
            }
            else if (how == "locked by the shortcut")
            {
                Press(Keys.Space);
                Press(Keys.RControlKey);
                Release(Keys.RControlKey);
                Release(Keys.Space);
            }
            await Task.Delay(700);
        });

        Assert.Equal("start", recorder.Calls[0]);
        Assert.DoesNotContain("stop", recorder.Calls);
    }

    [Fact]
    public async Task APressStopsALockedSessionAndTheRestOfItsChordDoesNotLockAgain()
    {
        // The session is already locked before any key is pressed.
        var recorder = new RecordingDelegate { State = PTTState.Locked };
        await WithHookAsync(recorder, async _ =>
        {
            Press(Keys.RControlKey);
            Press(Keys.Space);
            Release(Keys.Space);
            Release(Keys.RControlKey);
            // Once every key is up, the shortcut works again.
            Press(Keys.RControlKey);
            // Two calls: the stop from the first press and the start from this one.
            await recorder.WaitForAsync(2);
            Release(Keys.RControlKey);
        });

        // Only the first two calls are checked, not what the final release leads to.
        Assert.Equal(["stop", "start"], recorder.Calls[..2]);
    }
}
