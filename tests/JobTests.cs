using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;

/// <summary>
/// The jobs the app asks for by message: each test drives the bridge over its pipe and checks the
/// reply and what it did to the clipboard, the window in front or the audio.
/// </summary>
public class JobTests
{
    private const string Delimiter = "<||EOM||>";

    [Fact]
    public async Task HeartbeatIsAcknowledgedWithItsSessionId()
    {
        await using var bridge = await BridgeClient.StartAsync(bootstrap: false);

        await bridge.SendAsync(new { type = "heartbeat", payload = new { sessionId = "s1" } });

        var ack = await bridge.ReceiveAsync("heartbeat_ack");
        Assert.Equal("s1", ack.GetProperty("payload").GetProperty("sessionId").GetString());
    }

    [Fact]
    public async Task BootstrapIsAcknowledgedThenReportsTheFrontAppOnce()
    {
        using var notepad = await Notepad.StartAsync();
        await using var bridge = await BridgeClient.StartAsync(bootstrap: false);

        await bridge.SendAsync(new { type = "bootstrap", payload = new { sessionId = "b1", config = BridgeClient.EmptyConfig } });

        var ack = await bridge.ReceiveAsync("bootstrap_ack");
        Assert.Equal("b1", ack.GetProperty("payload").GetProperty("sessionId").GetString());
        var app = await bridge.ReceiveAsync("front_app_changed");
        Assert.Equal(notepad.Process.Id, app.GetProperty("payload").GetProperty("pid").GetInt32());
        Assert.Null(await bridge.TryReceiveAsync("front_app_changed", 1000));
    }

    /// <summary>
    /// Clipboard history is one of the settings a config change sets up again: its copies then
    /// carry the format that keeps them out of the history.
    /// </summary>
    [Fact]
    public async Task ConfigChangeAppliesClipboardHistoryAvoidance()
    {
        await using var bridge = await BridgeClient.StartAsync();
        var config = new
        {
            shortcuts = Array.Empty<string>(),
            lockShortcuts = Array.Empty<string>(),
            cancelShortcuts = Array.Empty<string>(),
            pasteLastShortcuts = Array.Empty<string>(),
            avoidClipboardHistory = true,
        };

        await bridge.SendAsync(new { type = "bridge_config_change", payload = config });
        await bridge.SendAsync(new { type = "copy", payload = "private" });
        await SettleAsync(bridge);

        Assert.True(OnStaThread(() => Clipboard.ContainsData("ExcludeClipboardContentFromMonitorProcessing")));
    }

    [Fact]
    public async Task PastePutsTheTextOnTheClipboardAndIntoTheWindowInFront()
    {
        using var notepad = await Notepad.StartAsync();
        await using var bridge = await BridgeClient.StartAsync();
        // Windows of earlier tests closing while the bridge starts can take the focus back.
        await notepad.ActivateAsync();

        await bridge.SendAsync(new { type = "paste", id = "p1", payload = "hello" });

        var ack = await bridge.ReceiveAsync("paste_ack");
        Assert.Equal("p1", ack.GetProperty("id").GetString());
        Assert.True(ack.GetProperty("payload").GetProperty("success").GetBoolean());
        // Wine hands the clipboard to the X11 selection in the background, and a read at that
        // moment can come back empty.
        await WaitUntilAsync(() => OnStaThread(Clipboard.GetText) == "hello", 5_000);
        await WaitUntilAsync(() => notepad.Text == "hello");
    }

    [Fact]
    public async Task ReplacingACapturedSelectionWithoutOneIsBlockedAndPastesNothing()
    {
        await using var bridge = await BridgeClient.StartAsync();

        await bridge.SendAsync(new { type = "paste", id = "p2", payload = new { text = "blocked", mode = "replaceCapturedSelection" } });

        var ack = await bridge.ReceiveAsync("paste_ack");
        Assert.Equal("p2", ack.GetProperty("id").GetString());
        Assert.False(ack.GetProperty("payload").GetProperty("success").GetBoolean());
        Assert.Equal("edit_target_changed", ack.GetProperty("payload").GetProperty("failureReason").GetString());
        Assert.NotEqual("blocked", OnStaThread(Clipboard.GetText));
    }

    [Fact]
    public async Task CopyPutsTheTextOnTheClipboard()
    {
        await using var bridge = await BridgeClient.StartAsync();

        await bridge.SendAsync(new { type = "copy", payload = "copied" });
        await SettleAsync(bridge);

        Assert.Equal("copied", OnStaThread(Clipboard.GetText));
    }

    /// <summary>
    /// Only an absolute path may reach the clipboard, even when the relative one names an existing
    /// file in the current folder.
    /// </summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task ClipboardImagesNeedAnAbsolutePath(bool absolute)
    {
        await using var bridge = await BridgeClient.StartAsync();
        var name = $"image-{Guid.NewGuid():N}.png";
        var file = Path.GetFullPath(name);
        using (var bitmap = new System.Drawing.Bitmap(2, 2))
        {
            bitmap.Save(file, System.Drawing.Imaging.ImageFormat.Png);
        }
        var path = absolute ? file : name;

        await bridge.SendAsync(new { type = "set_clipboard_images", id = "i1", payload = new { images = new[] { new { path } } } });

        var ack = await bridge.ReceiveAsync("set_clipboard_images_ack");
        Assert.Equal("i1", ack.GetProperty("id").GetString());
        Assert.Equal(absolute, ack.GetProperty("payload").GetProperty("success").GetBoolean());
        Assert.Equal(absolute, OnStaThread(() => Clipboard.GetFileDropList().Contains(file)));
        File.Delete(file);
    }

    [Fact]
    public async Task ContextNamesTheAppInFront()
    {
        using var notepad = await Notepad.StartAsync();
        await using var bridge = await BridgeClient.StartAsync();

        await bridge.SendAsync(new { type = "get_context", id = "g1" });

        var context = await bridge.ReceiveAsync("context_update");
        Assert.Equal("g1", context.GetProperty("id").GetString());
        Assert.Contains("notepad", context.GetProperty("payload").GetProperty("activeApplication").GetString(), StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public async Task PushToTalkRequestsAreAnsweredWithTheirTransitions()
    {
        await using var bridge = await BridgeClient.StartAsync();

        await bridge.SendAsync(new { type = "push_to_talk_start_request" });
        await bridge.ReceiveAsync("push_to_talk_start");
        await bridge.ReceiveAsync("context_update");
        await bridge.SendAsync(new { type = "push_to_talk_lock_request" });
        await bridge.ReceiveAsync("push_to_talk_lock");
        await bridge.SendAsync(new { type = "push_to_talk_stop_request" });
        await bridge.ReceiveAsync("push_to_talk_stop");
        await bridge.SendAsync(new { type = "push_to_talk_start_request" });
        await bridge.ReceiveAsync("push_to_talk_start");
        await bridge.SendAsync(new { type = "push_to_talk_cancel_request" });

        await bridge.ReceiveAsync("push_to_talk_cancel");
    }

    /// <summary>
    /// A stop only ends an active session, so a stop answered after the sync shows the app's state
    /// became the bridge's.
    /// </summary>
    [Fact]
    public async Task SyncedActiveStateLetsAStopRequestEndTheSession()
    {
        await using var bridge = await BridgeClient.StartAsync();

        await bridge.SendAsync(new { type = "state_sync", payload = new { pttState = "active" } });
        await bridge.SendAsync(new { type = "push_to_talk_stop_request" });

        await bridge.ReceiveAsync("push_to_talk_stop");
    }

    [Fact]
    public async Task SystemAudioPermissionIsGranted()
    {
        await using var bridge = await BridgeClient.StartAsync();

        await bridge.SendAsync(new { type = "get_system_audio_recording_permission", id = "a1" });

        var answer = await bridge.ReceiveAsync("system_audio_recording_permission");
        Assert.Equal("a1", answer.GetProperty("id").GetString());
        Assert.Equal("granted", answer.GetProperty("payload").GetProperty("status").GetString());
    }

    [Fact]
    public async Task MeetingCaptureStreamsChunksUntilStopped()
    {
        await using var bridge = await BridgeClient.StartAsync();

        await bridge.SendAsync(new { type = "start_meeting_system_audio_capture", payload = new { requestId = "m1" } });

        var status = (await bridge.ReceiveAsync("system_audio_capture_status", 20_000)).GetProperty("payload");
        Assert.Equal("m1", status.GetProperty("requestId").GetString());
        Assert.Equal("capturing", status.GetProperty("state").GetString());
        var chunk = (await bridge.ReceiveAsync("system_audio_chunk", 20_000)).GetProperty("payload");
        Assert.Equal("m1", chunk.GetProperty("requestId").GetString());
        Assert.Equal(6400, Convert.FromBase64String(chunk.GetProperty("audio").GetString()!).Length);
        await bridge.SendAsync(new { type = "stop_meeting_system_audio_capture", payload = new { requestId = "m1" } });
        await AssertQuietAsync(bridge, "system_audio_chunk");
    }

    [Fact]
    public async Task ActiveSpeakerMonitorWithoutACallIsBlindUntilStopped()
    {
        await using var bridge = await BridgeClient.StartAsync();

        await bridge.SendAsync(new { type = "start_active_speaker_monitor", payload = new { requestId = "s1" } });

        var speakers = (await bridge.ReceiveAsync("active_speakers")).GetProperty("payload");
        Assert.Equal("s1", speakers.GetProperty("requestId").GetString());
        Assert.Equal("no_call_tab", speakers.GetProperty("blind").GetString());
        Assert.Empty(speakers.GetProperty("participants").EnumerateArray());
        await bridge.SendAsync(new { type = "stop_active_speaker_monitor", payload = new { requestId = "s1" } });
        await AssertQuietAsync(bridge, "active_speakers");
    }

    /// <summary>
    /// Wine answers no DWM frame query, so every window is left out of the list here.
    /// </summary>
    [Fact]
    public async Task PenWindowsAnswerCarriesTheRequestId()
    {
        await using var bridge = await BridgeClient.StartAsync();

        await bridge.SendAsync(new { type = "pen_windows", id = "w1" });

        var result = await bridge.ReceiveAsync("pen_windows_result");
        Assert.Equal("w1", result.GetProperty("id").GetString());
        Assert.Equal(JsonValueKind.Array, result.GetProperty("payload").GetProperty("windows").ValueKind);
    }

    /// <summary>
    /// UI Automation reads nothing here, so the watch has no field to follow; it still ends when
    /// another process comes to the front. Each window is brought to the front by hand, because
    /// Wine reports a new window's focus before that window is in front.
    /// </summary>
    [Fact]
    public async Task ObservedPasteReportsFocusChangedWhenAnotherAppComesToTheFront()
    {
        using var notepad = await Notepad.StartAsync();
        using var other = await Notepad.StartAsync();
        await using var bridge = await BridgeClient.StartAsync();
        await notepad.ActivateAsync();
        await bridge.SendAsync(new { type = "paste", id = "p3", payload = new { text = "observed", observeSessionId = 7, captureEdits = true } });
        await bridge.ReceiveAsync("paste_ack");

        await other.ActivateAsync();

        var telemetry = (await bridge.ReceiveAsync("post_session_telemetry", 20_000)).GetProperty("payload");
        Assert.Equal(7, telemetry.GetProperty("sessionId").GetInt32());
        Assert.Equal("focus_changed", telemetry.GetProperty("telemetry").GetProperty("outcome").GetString());
    }

    /// <summary>
    /// A client that comes back after a disconnect has to bootstrap again before a session starts.
    /// </summary>
    [Fact]
    public async Task AClientReconnectingAfterADisconnectIsNotBootstrapped()
    {
        await using var bridge = await BridgeClient.StartAsync();
        var pipeName = Environment.GetEnvironmentVariable("AQUA_BRIDGE_PIPE_NAME")!;
        await bridge.DisconnectAsync();
        await using var pipe = await ConnectAgainAsync(pipeName);

        await pipe.WriteAsync(Encoding.UTF8.GetBytes("{\"type\":\"push_to_talk_start_request\"}" + Delimiter));

        var buffer = new byte[4096];
        var count = await pipe.ReadAsync(buffer).AsTask().WaitAsync(TimeSpan.FromSeconds(10));
        var reply = JsonDocument.Parse(Encoding.UTF8.GetString(buffer, 0, count).Split(Delimiter)[0]).RootElement;
        Assert.Equal("error", reply.GetProperty("type").GetString());
    }

    /// <summary>
    /// Messages are handled one at a time, so once the heartbeat is answered every message sent
    /// before it has taken effect.
    /// </summary>
    private static async Task SettleAsync(BridgeClient bridge)
    {
        await bridge.SendAsync(new { type = "heartbeat", payload = new { sessionId = "settle" } });
        await bridge.ReceiveAsync("heartbeat_ack");
    }

    /// <summary>
    /// After the last message sent has been handled, drops what came before and expects no more of
    /// the type for a second.
    /// </summary>
    private static async Task AssertQuietAsync(BridgeClient bridge, string type)
    {
        await SettleAsync(bridge);
        while (await bridge.TryReceiveAsync(type, 0) is not null) { }
        Assert.Null(await bridge.TryReceiveAsync(type, 1000));
    }

    /// <summary>
    /// Under Wine a client that connects while the bridge is still replacing the closed pipe fails
    /// at once instead of waiting, so it tries again.
    /// </summary>
    private static async Task<NamedPipeClientStream> ConnectAgainAsync(string pipeName)
    {
        for (var attempt = 1; ; attempt++)
        {
            var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            try
            {
                await pipe.ConnectAsync(10_000);
                pipe.ReadMode = PipeTransmissionMode.Message;
                return pipe;
            }
            catch (IOException) when (attempt < 50)
            {
                await pipe.DisposeAsync();
                await Task.Delay(100);
            }
        }
    }

    private static async Task WaitUntilAsync(Func<bool> condition, int timeoutMs = 20_000)
    {
        var deadline = Environment.TickCount64 + timeoutMs;
        while (!condition())
        {
            if (Environment.TickCount64 > deadline) throw new TimeoutException("The condition never held.");
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// The clipboard needs a single-threaded apartment, which the test's own threads are not.
    /// </summary>
    private static T OnStaThread<T>(Func<T> read)
    {
        T result = default!;
        Exception error = null;
        var thread = new Thread(() =>
        {
            try { result = read(); }
            catch (Exception ex) { error = ex; }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        return error is null ? result : throw error;
    }

    /// <summary>
    /// A Wine notepad brought to the front; its edit control's text is what a paste typed into it.
    /// </summary>
    private sealed class Notepad : IDisposable
    {
        private const int GetText = 0x000D;

        [DllImport("user32.dll")]
        private static extern nint GetForegroundWindow();
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(nint window);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern nint FindWindowEx(nint parent, nint after, string className, string title);
        [DllImport("user32.dll")]
        private static extern bool GetGUIThreadInfo(uint threadId, ref GuiThreadInfo info);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern nint SendMessage(nint window, int message, nint capacity, StringBuilder text);

        [StructLayout(LayoutKind.Sequential)]
        private struct GuiThreadInfo
        {
            public int Size;
            public int Flags;
            public nint Active;
            public nint Focus;
            public nint Capture;
            public nint MenuOwner;
            public nint MoveSize;
            public nint Caret;
            public int CaretLeft, CaretTop, CaretRight, CaretBottom;
        }

        public Process Process { get; }
        private nint window;
        private nint edit;

        private Notepad(Process process) => Process = process;

        public string Text
        {
            get
            {
                var text = new StringBuilder(1024);
                SendMessage(edit, GetText, text.Capacity, text);
                return text.ToString();
            }
        }

        /// <summary>
        /// Waits for the window, then brings it to the front.
        /// </summary>
        public static async Task<Notepad> StartAsync()
        {
            var notepad = new Notepad(Process.Start("notepad.exe")!);
            try
            {
                await WaitUntilAsync(() =>
                {
                    notepad.Process.Refresh();
                    notepad.window = notepad.Process.MainWindowHandle;
                    return notepad.window != 0;
                });
                notepad.edit = FindWindowEx(notepad.window, 0, "Edit", null);
                await notepad.ActivateAsync();
                return notepad;
            }
            catch
            {
                notepad.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Done once the edit control has the keyboard focus: under Wine the window can be in front a
        /// moment before its focus arrives, and keys sent then are lost.
        /// </summary>
        public Task ActivateAsync() => WaitUntilAsync(() =>
        {
            var info = new GuiThreadInfo { Size = Marshal.SizeOf<GuiThreadInfo>() };
            if (GetForegroundWindow() == window && GetGUIThreadInfo(0, ref info) && info.Focus == edit) return true;
            SetForegroundWindow(window);
            return false;
        });

        public void Dispose()
        {
            Process.Kill();
            Process.WaitForExit(5000);
            Process.Dispose();
        }
    }
}
