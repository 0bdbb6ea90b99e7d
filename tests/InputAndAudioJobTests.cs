using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using NAudio.Wave;

/// <summary>
/// The jobs driven by the microphone, the user's keys and mouse, the window in front and the
/// command line. Keys and clicks are sent with SendInput, so they reach the bridge's low-level
/// hooks as the user's own input would.
/// </summary>
public class InputAndAudioJobTests
{
    /// <summary>
    /// Virtual-key codes; 0x01 and 0x05 are mouse buttons, which Send turns into mouse input.
    /// </summary>
    private const ushort LeftButton = 0x01;
    private const ushort XButton1 = 0x05;
    private const ushort Escape = 0x1B;
    private const ushort Space = 0x20;
    private const ushort ArrowRight = 0x27;
    private const ushort KeyA = 0x41;
    private const ushort LeftShift = 0xA0;
    private const ushort LeftControl = 0xA2;
    private const ushort RightControl = 0xA3;

    /// <summary>
    /// The shortcuts the hotkey job names: hold Right Ctrl to talk, add Space to lock, Escape to
    /// cancel, Ctrl+Shift+ArrowRight to paste the last transcript.
    /// </summary>
    private static readonly object HotkeyConfig = Config("ControlRight");

    /// <summary>
    /// A config must carry all four shortcut lists, or the bootstrap does not decode.
    /// </summary>
    private static object Config(string pushToTalk) => new
    {
        shortcuts = new[] { pushToTalk },
        lockShortcuts = new[] { "ControlRight+Space" },
        cancelShortcuts = new[] { "Escape" },
        pasteLastShortcuts = new[] { "Control+Shift+ArrowRight" },
    };

    [Fact]
    public async Task RecordingStreamsTheMicrophoneInChunksAndStopReportsFlushed()
    {
        await using var bridge = await BridgeClient.StartAsync(config: HotkeyConfig);

        await bridge.SendAsync(new { type = "start_audio_recording", payload = new { captureId = "c1" } });

        // Opening the real microphone can take a while, hence 20 s.
        var confirmed = await bridge.ReceiveAsync("audio_device_confirmed", 20_000);
        Assert.Equal("c1", confirmed.GetProperty("payload").GetProperty("captureId").GetString());
        // The test microphone speaks a sentence, so some early chunk carries sound.
        var heard = false;
        // At most 50 chunks, i.e. 5 s of audio, before the microphone counts as silent.
        for (var count = 0; count < 50 && !heard; count++)
        {
            var chunk = (await bridge.ReceiveAsync("audio_chunk", 20_000)).GetProperty("payload");
            Assert.Equal(16000, chunk.GetProperty("sampleRate").GetInt32());
            Assert.Equal(1, chunk.GetProperty("channels").GetInt32());
            Assert.Equal("c1", chunk.GetProperty("captureId").GetString());
            var bytes = Convert.FromBase64String(chunk.GetProperty("audioDataBase64").GetString()!);
            var samples = MemoryMarshal.Cast<byte, float>(bytes);
            // 1600 floats is 100 ms at 16 kHz mono.
            Assert.Equal(1600, samples.Length);
            heard = samples.ToArray().Any(sample => sample != 0);
        }
        Assert.True(heard, "Every chunk was silent.");

        await bridge.SendAsync(new { type = "stop_audio_recording", id = "r1", payload = new { captureId = "c1" } });

        var stopped = await bridge.ReceiveAsync("audio_recording_stopped", 20_000);
        Assert.Equal("r1", stopped.GetProperty("id").GetString());
        Assert.Equal("flushed", stopped.GetProperty("payload").GetProperty("status").GetString());
        Assert.Equal("c1", stopped.GetProperty("payload").GetProperty("captureId").GetString());
    }

    [Fact]
    public async Task NativeAudioDevicesListTheDefaultEntryBesideTheDevice()
    {
        await using var bridge = await BridgeClient.StartAsync(config: HotkeyConfig);

        await bridge.SendAsync(new { type = "get_native_audio_devices", id = "d1" });

        var answer = await bridge.ReceiveAsync("native_audio_devices", 20_000);
        Assert.Equal("d1", answer.GetProperty("id").GetString());
        var devices = answer.GetProperty("payload").GetProperty("devices").EnumerateArray().ToArray();
        var defaultEntry = Assert.Single(devices, device => device.GetProperty("uid").GetString()!.StartsWith("AQ_DEFAULT_"));
        Assert.True(defaultEntry.GetProperty("isDefault").GetBoolean());
        var device = Assert.Single(devices, device => "AQ_DEFAULT_" + device.GetProperty("uid").GetString() == defaultEntry.GetProperty("uid").GetString());
        Assert.True(device.GetProperty("isDefault").GetBoolean());
        Assert.Equal(defaultEntry.GetProperty("name").GetString(), device.GetProperty("name").GetString());
    }

    /// <summary>
    /// A mouse button bound as a shortcut takes the mouse hook's path to the same rule.
    /// </summary>
    [Theory]
    [InlineData("ControlRight", RightControl)]
    [InlineData("Mouse4", XButton1)]
    public async Task HoldingThePushToTalkKeyStartsAndReleasingItStops(string shortcut, ushort key)
    {
        await using var bridge = await BridgeClient.StartAsync(config: Config(shortcut));
        using var input = new UserInput();

        input.Down(key);
        await bridge.ReceiveAsync("push_to_talk_start");
        // While the key is still held there must be no stop, even after a second.
        Assert.Null(await bridge.TryReceiveAsync("push_to_talk_stop", 1000));
        input.Up(key);

        await bridge.ReceiveAsync("push_to_talk_stop");
    }

    [Fact]
    public async Task SpaceWhileHoldingLocksAndTheReleaseStopsNothing()
    {
        await using var bridge = await BridgeClient.StartAsync(config: HotkeyConfig);
        using var input = new UserInput();

        input.Down(RightControl);
        await bridge.ReceiveAsync("push_to_talk_start");
        input.Down(Space);
        await bridge.ReceiveAsync("push_to_talk_lock");
        input.Up(Space);
        input.Up(RightControl);

        // Well past the scheduled stop's delay.
        Assert.Null(await bridge.TryReceiveAsync("push_to_talk_stop", 2000));
    }

    [Fact]
    public async Task EscapeCancelsOnlyARunningSession()
    {
        await using var bridge = await BridgeClient.StartAsync(config: HotkeyConfig);
        using var input = new UserInput();

        input.Tap(Escape);
        // With no session running, Escape must produce no cancel.
        Assert.Null(await bridge.TryReceiveAsync("push_to_talk_cancel", 1500));

        // The session is started by request, so the cancel does not depend on a held key.
        await bridge.SendAsync(new { type = "push_to_talk_start_request" });
        await bridge.ReceiveAsync("push_to_talk_start");
        input.Tap(Escape);

        await bridge.ReceiveAsync("push_to_talk_cancel");
    }

    [Fact]
    public async Task PasteLastCombinationAsksForTheLastTranscript()
    {
        await using var bridge = await BridgeClient.StartAsync(config: HotkeyConfig);
        using var input = new UserInput();

        // Ctrl and Shift stay down through the tap; disposal releases them.
        input.Down(LeftControl);
        input.Down(LeftShift);
        input.Tap(ArrowRight);

        await bridge.ReceiveAsync("paste_last_transcript");
    }

    [Fact]
    public async Task AnUnknownShortcutNameGivesOneError()
    {
        await using var bridge = await BridgeClient.StartAsync(config: Config("KeyQQ"));

        var error = await bridge.ReceiveAsync("error");

        Assert.Contains("KeyQQ", error.GetProperty("payload").GetString());
        // The bad name is reported once, not once per use.
        Assert.Null(await bridge.TryReceiveAsync("error", 1000));
    }

    [Fact]
    public async Task PenKeyCaptureReportsThePressedKeyByItsWebName()
    {
        await using var bridge = await BridgeClient.StartAsync(config: HotkeyConfig);
        using var input = new UserInput();
        // Capture has to be on before the key is sent, so the reply to the heartbeat is awaited
        // first.
        await SendSettledAsync(bridge, new { type = "pen_keys", payload = new { active = true } });

        input.Tap(KeyA);

        var penKey = await bridge.ReceiveAsync("pen_key");
        Assert.Equal("KeyA", penKey.GetProperty("payload").GetProperty("key").GetString());
    }

    [Fact]
    public async Task RecordingAShortcutReportsKeysInsteadOfFiringHotkeys()
    {
        await using var bridge = await BridgeClient.StartAsync(config: HotkeyConfig);
        using var input = new UserInput();
        await SendSettledAsync(bridge, new { type = "is_recording_shortcut", payload = new { isRecording = true, anyApp = true } });

        input.Down(RightControl);

        var keyDown = await bridge.ReceiveAsync("key_down");
        Assert.Equal("ControlRight", keyDown.GetProperty("payload").GetProperty("key").GetString());
        var held = (await bridge.ReceiveAsync("shortcut_key_state_changed")).GetProperty("payload");
        Assert.Equal(["ControlRight"], held.GetProperty("keys").EnumerateArray().Select(key => key.GetString()));
        Assert.True(held.GetProperty("pressed").GetBoolean());
        Assert.True(held.GetProperty("anyApp").GetBoolean());
        input.Up(RightControl);
        var released = (await bridge.ReceiveAsync("shortcut_key_state_changed")).GetProperty("payload");
        Assert.False(released.GetProperty("pressed").GetBoolean());
        // While a shortcut is being recorded, the held push-to-talk key must not start a session.
        Assert.Null(await bridge.TryReceiveAsync("push_to_talk_start", 500));
    }

    /// <summary>
    /// Right after a session the onboarding test expects the push-to-talk key as the hotkey, not
    /// as a pen key; other keys stay captured.
    /// </summary>
    [Fact]
    public async Task OnboardingTestModeLeavesThePushToTalkKeyOutOfPenCapture()
    {
        await using var bridge = await BridgeClient.StartAsync(config: HotkeyConfig);
        using var input = new UserInput();
        await SendSettledAsync(bridge, new { type = "pen_keys", payload = new { active = true } });
        await SendSettledAsync(bridge, new { type = "onboarding_hotkey_test_mode", payload = new { enabled = true } });

        // Starts a session, which is what makes the next key fall under test mode.
        input.Tap(RightControl);
        await bridge.ReceiveAsync("push_to_talk_start");
        input.Tap(KeyA);

        var penKey = await bridge.ReceiveAsync("pen_key");
        Assert.Equal("KeyA", penKey.GetProperty("payload").GetProperty("key").GetString());
    }

    [Fact]
    public async Task SpotlightClickMonitorReportsTheFirstPrimaryClickOnly()
    {
        await using var bridge = await BridgeClient.StartAsync(config: HotkeyConfig);
        using var input = new UserInput();
        await SendSettledAsync(bridge, new { type = "post_onboarding_spotlight_click_monitor_start" });

        input.Tap(LeftButton);
        await bridge.ReceiveAsync("post_onboarding_spotlight_clicked");
        // Only the first click is reported; the second must go unreported.
        input.Tap(LeftButton);

        Assert.Null(await bridge.TryReceiveAsync("post_onboarding_spotlight_clicked", 1000));
    }

    /// <summary>
    /// Under Wine a new app's window takes the focus before it comes to the front, so its arrival
    /// may be missed; the report checked is that of switching between two apps already open.
    /// </summary>
    [Fact]
    public async Task AnotherAppComingToTheFrontIsReported()
    {
        await using var bridge = await BridgeClient.StartAsync(config: HotkeyConfig);
        var apps = new List<Process>();
        try
        {
            for (var count = 0; count < 2; count++)
            {
                apps.Add(Process.Start("notepad.exe")!);
                await BringToFrontAsync(apps[^1]);
            }
            await Task.Delay(1000, TestContext.Current.CancellationToken);
            // Front-app reports from launching both apps are drained, so only the switches below
            // are read.
            while (await bridge.TryReceiveAsync("front_app_changed", 0) is not null) { }

            // One of the two switches changes the app last reported, whichever that was.
            await BringToFrontAsync(apps[0]);
            await BringToFrontAsync(apps[1]);

            JsonElement app;
            do
            {
                app = (await bridge.ReceiveAsync("front_app_changed")).GetProperty("payload");
            }
            while (app.GetProperty("pid").GetInt32() != apps[1].Id);
            Assert.Equal("notepad", app.GetProperty("bundleId").GetString(), ignoreCase: true);
        }
        finally
        {
            foreach (var app in apps)
            {
                // Both apps are killed even if an assertion failed, so no window is left to take
                // the focus from the next test.
                app.Kill();
                app.Dispose();
            }
        }
    }

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint window);

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    private static async Task BringToFrontAsync(Process app)
    {
        app.WaitForInputIdle(30_000);
        var deadline = Environment.TickCount64 + 30_000;
        // MainWindowHandle is 0 until the window exists; Refresh rereads it on every try.
        while (GetForegroundWindow() != app.MainWindowHandle || app.MainWindowHandle == 0)
        {
            // Gives up after 30 s instead of looping forever.
            Assert.True(Environment.TickCount64 < deadline, "The app did not come to the front.");
            app.Refresh();
            SetForegroundWindow(app.MainWindowHandle);
            await Task.Delay(200);
        }
    }

    /// <summary>
    /// Runs the bridge's own executable as the app would; Program prints the failure on stderr.
    /// </summary>
    [Fact]
    public async Task CompressingAStereoRecordingFailsWithTheFormatMessage()
    {
        var source = Path.Combine(Path.GetTempPath(), $"stereo-{Environment.ProcessId}.wav");
        using (var writer = new WaveFileWriter(source, new WaveFormat(16_000, 16, 2)))
        {
            // 6400 bytes is 100 ms of 16 kHz 16-bit stereo; having two channels is what must be
            // rejected.
            writer.Write(new byte[6400], 0, 6400);
        }
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Bridge.exe"))
        {
            ArgumentList = { "--compress-meeting-audio", source, source + ".m4a" },
            RedirectStandardError = true,
        };

        using var bridgeProcess = Process.Start(start)!;
        // Stderr is read to the end before waiting for exit, so a full pipe cannot block the child
        // while the test waits on it.
        var stderr = await bridgeProcess.StandardError.ReadToEndAsync(TestContext.Current.CancellationToken);
        await bridgeProcess.WaitForExitAsync(TestContext.Current.CancellationToken);

        Assert.Equal(1, bridgeProcess.ExitCode);
        Assert.Contains("Meeting audio must be mono 16 kHz PCM16.", stderr);
        // Runs only when the assertions pass.
        File.Delete(source);
    }

    /// <summary>
    /// Messages are handled one at a time, so once the heartbeat is answered the message before it
    /// has taken effect.
    /// </summary>
    private static async Task SendSettledAsync(BridgeClient bridge, object message)
    {
        await bridge.SendAsync(message);
        await bridge.SendAsync(new { type = "heartbeat", payload = new { sessionId = "settle" } });
        await bridge.ReceiveAsync("heartbeat_ack");
    }

    /// <summary>
    /// Keys and mouse buttons sent with SendInput, with no marker in dwExtraInfo so they count as
    /// the user's. Whatever is still down when it is disposed is released, so a failing test
    /// leaves no key stuck for the next.
    /// </summary>
    private sealed class UserInput : IDisposable
    {
        private const uint InputMouse = 0;
        private const uint InputKeyboard = 1;
        private const uint KeyEventExtended = 0x0001;
        private const uint KeyEventUp = 0x0002;
        private const uint MouseLeftDown = 0x0002;
        private const uint MouseLeftUp = 0x0004;
        private const uint MouseXDown = 0x0080;
        private const uint MouseXUp = 0x0100;

        [StructLayout(LayoutKind.Sequential)]
        private struct Input
        {
            public uint Type;
            /// <summary>
            /// The union must give Input its native size, since SendInput checks the size passed
            /// with it.
            /// </summary>
            public InputData Data;
        }

        [StructLayout(LayoutKind.Explicit)]
        private struct InputData
        {
            [FieldOffset(0)] public MouseInput Mouse;
            [FieldOffset(0)] public KeyboardInput Keyboard;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct MouseInput
        {
            public int X;
            public int Y;
            public uint MouseData;
            public uint Flags;
            public uint Time;
            /// <summary>
            /// Pointer-sized and left zero: no marker, so the hooks take the input as the user's.
            /// </summary>
            public nuint ExtraInfo;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct KeyboardInput
        {
            public ushort VirtualKey;
            public ushort ScanCode;
            public uint Flags;
            public uint Time;
            public nuint ExtraInfo;
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint SendInput(uint count, Input[] inputs, int size);

        /// <summary>
        /// Keys in the order they went down; disposal releases them in reverse.
        /// </summary>
        private readonly List<ushort> held = new();

        public void Down(ushort key)
        {
            Send(key, up: false);
            held.Add(key);
        }

        public void Up(ushort key)
        {
            // Removed before sending, so a failed send does not leave the key listed.
            held.Remove(key);
            Send(key, up: true);
        }

        public void Tap(ushort key)
        {
            Down(key);
            Up(key);
        }

        public void Dispose()
        {
            // A copy is iterated because Up removes keys from the list.
            foreach (var key in Enumerable.Reverse(held.ToArray()))
                Up(key);
        }

        private static void Send(ushort key, bool up)
        {
            var input = key switch
            {
                LeftButton => new Input { Type = InputMouse, Data = { Mouse = { Flags = up ? MouseLeftUp : MouseLeftDown } } },
                // XBUTTON1 is 1 in mouseData.
                XButton1 => new Input { Type = InputMouse, Data = { Mouse = { Flags = up ? MouseXUp : MouseXDown, MouseData = 1 } } },
                _ => new Input
                {
                    Type = InputKeyboard,
                    Data =
                    {
                        Keyboard =
                        {
                            VirtualKey = key,
                            // Right Ctrl and the arrows are extended keys; without the flag they
                            // read as Left Ctrl and the numpad.
                            Flags = (up ? KeyEventUp : 0) | (key is RightControl or ArrowRight ? KeyEventExtended : 0),
                        },
                    },
                },
            };
            // SendInput returns how many inputs it inserted; anything other than 1 means the input
            // was blocked.
            if (SendInput(1, [input], Marshal.SizeOf<Input>()) != 1)
                throw new InvalidOperationException($"SendInput failed: {Marshal.GetLastWin32Error()}");
        }
    }
}
