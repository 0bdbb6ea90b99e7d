using System.Runtime.InteropServices;
using ZenviTro;
using ZenviTro.Audio;

/// <summary>
/// The rules under the microphone jobs: the recorder's 16 kHz mono chunking (on a capture of the
/// test's own), device resolution (on a catalog of the test's own), the stop reply's deadline and a
/// prestart that fails once attached.
/// </summary>
public class AudioRuleTests
{
    private static readonly WindowsAudioEndpoint Usb = new("usb", "USB Mic", IsBluetooth: false);
    private static readonly WindowsAudioEndpoint Headset = new("bt", "Headset", IsBluetooth: true, HasPlaybackEndpoint: true);

    /// <summary>
    /// 250 ms of capture, the first 150 ms delivered while the capture is still starting. Channel c
    /// carries 0.2 * (c + 1), so the mono mix is their mean.
    /// </summary>
    [Theory]
    [InlineData(16_000, 1, 0.2f, 0)]
    [InlineData(48_000, 2, 0.3f, 64)]
    public async Task RecorderSends100MsMonoChunksAfterTheStartAndFlushesTheRemainderOnStop(
        int rate, int channels, float level, int resamplerSlack)
    {
        var capture = new FakeCapture(rate, channels);
        // Fifteen 10 ms buffers arrive inside Start, before the state turns Capturing, so 150 ms
        // of audio is delivered while the capture is still starting.
        capture.OnStart = () => Push(capture, 15);
        var log = new RecorderLog();
        await using var recorder = new WindowsAudioRecorder(new FakeCatalog([Usb], Usb, capture));

        await recorder.StartRecordingAsync(null, log);
        Push(capture, 10);
        await recorder.StopRecordingAsync();

        // Chunks completed while starting are held until the start notice.
        Assert.Equal("start usb", log.Events[0]);
        // Every chunk but the last is exactly 100 ms of 16 kHz mono, whatever the source rate and
        // channel count.
        Assert.All(log.Chunks[..^1], chunk =>
        {
            Assert.Equal(1600, chunk.Samples.Length);
            Assert.Equal(100, chunk.DurationMs);
        });
        var tail = log.Chunks[^1];
        // 250 ms at 16 kHz is 4000 samples: two full chunks of 1600 and an 800-sample tail, so the
        // tail sent on stop lies strictly between empty and a full chunk.
        Assert.InRange(tail.Samples.Length, 1, 1599);
        // The tail's duration follows its length at 16 samples per ms; 800 samples give 50 ms.
        Assert.Equal(tail.Samples.Length / 16.0, tail.DurationMs);
        // At 48 kHz the resampler may hold back up to 64 samples at the end, so the total can fall
        // just short of 4000.
        Assert.InRange(log.Chunks.Sum(chunk => chunk.Samples.Length), 4000 - resamplerSlack, 4000);
        // Mid-chunk sample of the second chunk: mono reads 0.2 and stereo reads the mean of 0.2
        // and 0.4, which is 0.3.
        Assert.Equal(level, log.Chunks[1].Samples[800], 0.01f);
    }

    [Fact]
    public async Task CancelDropsThePartialChunk()
    {
        var capture = new FakeCapture(16_000, 1);
        var log = new RecorderLog();
        var recorder = new WindowsAudioRecorder(new FakeCatalog([Usb], Usb, capture));
        await recorder.StartRecordingAsync(null, log);

        // 120 ms is 1920 samples: one full chunk of 1600 is sent, and the 320 left over must not
        // survive the cancel.
        Push(capture, 12);
        await recorder.CancelRecordingAsync();
        // Disposal waits for the queued callbacks.
        await recorder.DisposeAsync();

        Assert.Equal(1600, Assert.Single(log.Chunks).Samples.Length);
    }

    [Fact]
    public async Task BufferNotMadeOfWholeFloatsIsAFatalErrorThatEndsTheRun()
    {
        var capture = new FakeCapture(16_000, 1);
        var log = new RecorderLog();
        var recorder = new WindowsAudioRecorder(new FakeCatalog([Usb], Usb, capture));
        await recorder.StartRecordingAsync(null, log);

        // 6402 is not a multiple of 4, so the buffer does not split into whole 32-bit floats.
        capture.Push(new byte[6_402]);
        await recorder.DisposeAsync();

        var error = Assert.Single(log.Errors);
        Assert.True(error.IsFatal);
        Assert.Contains("6402 bytes", error.Error);
        Assert.Empty(log.Chunks);
        // A fatal error ends the run as far as disposing the capture, which is the only thing that
        // sets Stopped here.
        Assert.Equal(WindowsAudioCaptureState.Stopped, capture.State);
    }

    [Fact]
    public void DeviceListPutsTheDefaultFirstUnderThePrefixBesideItsOwnEntry()
    {
        var listed = WindowsAudioDeviceResolver.GetAudioDeviceInfos(new FakeCatalog([Usb, Headset], Headset))
            .Select(device => $"{device.Uid} {device.Name} {device.IsDefault} {device.TransportType}");
        // With no default device there is no prefixed entry, only the devices themselves.
        var withoutDefault = WindowsAudioDeviceResolver.GetAudioDeviceInfos(new FakeCatalog([Usb], null));

        // The default comes first under the AQ_DEFAULT_ prefix, then every device in catalog
        // order, including the default again.
        Assert.Equal(["AQ_DEFAULT_bt Headset True bluetooth", "usb USB Mic False unknown", "bt Headset True bluetooth"], listed);
        Assert.Equal("usb", Assert.Single(withoutDefault).Uid);
    }

    [Theory]
    [InlineData(null, true, "bt", false)]
    [InlineData(" ", true, "bt", false)]
    [InlineData("AQ_DEFAULT_usb", true, "bt", false)] // a stale default entry follows today's default
    [InlineData("AQ_DEFAULT_bt", false, "usb", false)] // no default: the first active device
    [InlineData("usb", true, "usb", false)]
    [InlineData("USB", true, "bt", true)] // ids match exactly
    [InlineData("gone", false, "usb", true)]
    public void ResolveTakesTheDefaultForDefaultIntentsAndFallsBackFromAMissingDeviceWithAWarning(
        string? requested, bool hasDefault, string expected, bool warns)
    {
        // The catalog lists usb before bt, so "the first active device" means usb.
        var resolution = WindowsAudioDeviceResolver.Resolve(new FakeCatalog([Usb, Headset], hasDefault ? Headset : null), requested);

        Assert.Equal(expected, resolution.Endpoint.Id);
        Assert.Equal(warns, resolution.Warning is not null);
        if (warns)
        {
            Assert.False(resolution.Warning!.IsFatal);
            Assert.Equal($"Requested audio device ({requested}) not found. Falling back to device ({expected}).", resolution.Warning.Error);
        }
    }

    [Theory]
    [InlineData(null)]
    [InlineData("gone")]
    public void ResolveWithNoDeviceAtAllIsFatal(string? requested)
    {
        // With no device at all, neither a default intent nor a named device can fall back, and
        // Resolve throws instead of warning.
        var error = Assert.Throws<WindowsAudioCaptureException>(
            () => WindowsAudioDeviceResolver.Resolve(new FakeCatalog([], null), requested)).CaptureError;

        Assert.Equal("no_audio_device", error.Code);
        Assert.True(error.IsFatal);
    }

    /// <summary>
    /// The COM failure is wrapped, as callers see it, so its code must be dug out of the chain.
    /// </summary>
    [Theory]
    [InlineData(0x80070005u, "mic_permission_denied")]
    [InlineData(0x88890004u, "audio_device_invalidated")]
    [InlineData(0x80004005u, "audio_capture_failed")]
    public void CaptureFailuresMapToTheirCodeAndTheInnerComResult(uint hResult, string code)
    {
        // The COMException sits one level down, as it would when a capture call wraps it.
        var error = WindowsAudioCaptureError.FromException(
            new InvalidOperationException("wrapped", new COMException("com", unchecked((int)hResult))));

        Assert.Equal(code, error.Code);
        // The HRESULT is kept as eight uppercase hex digits, e.g. "0x80070005".
        Assert.Equal($"0x{hResult:X8}", error.HResult);
        Assert.True(error.IsFatal);
    }

    /// <summary>
    /// The parent's enumerator decides; the endpoint's own can only confirm Bluetooth.
    /// </summary>
    [Theory]
    [InlineData(null, "BTHENUM", true)]
    [InlineData("BTHENUM", "usb", false)]
    [InlineData("BthHfEnum", null, true)]
    [InlineData("USB", null, null)]
    [InlineData("MMDEVAPI", "SWD", null)]
    public void BluetoothIsDecidedByTheParentEnumerator(string? driver, string? parent, bool? expected)
    {
        // Null means Bluetooth could not be decided from either enumerator.
        Assert.Equal(expected, NAudioWindowsAudioDeviceCatalog.IsBluetoothEndpoint(driver, parent));
    }

    /// <summary>
    /// "a"/"b" are containers, "sys" the system container, "-" an unreadable one.
    /// </summary>
    [Theory]
    [InlineData("-", null, "a")]
    [InlineData("sys", null, "sys")]
    [InlineData("a", true, "b", "-", "a")]
    [InlineData("a", null, "b", "-")]
    [InlineData("a", false, "b")]
    public void PlaybackMatchIsUnknownUnlessEveryContainerWasRead(string capture, bool? expected, params string[] playback)
    {
        static Guid? Container(string name) => name switch
        {
            "a" => new Guid("0000000a-0000-0000-0000-000000000000"),
            "b" => new Guid("0000000b-0000-0000-0000-000000000000"),
            "sys" => new Guid("00000000-0000-0000-FFFF-FFFFFFFFFFFF"),
            _ => null,
        };

        // Null is expected when no match was found and some playback container could not be read,
        // and also when the capture's own container is unreadable or the system one.
        Assert.Equal(expected, NAudioWindowsAudioDeviceCatalog.HasMatchingPlaybackEndpoint(
            Container(capture), playback.Select(Container).ToArray()));
    }

    /// <summary>
    /// A stop that has finished is answered as it stands; a running one is given what is left of the
    /// deadline less 100 ms headroom, here nothing, and reported as a capture timeout.
    /// </summary>
    [Fact]
    public async Task StopReplyPastItsDeadlineStandsWhenFinishedAndTimesOutWhenNot()
    {
        await using var bridge = await BridgeClient.StartAsync();
        // A deadline one second in the past leaves no time to wait at all.
        var past = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 1_000;

        // With nothing recording the stop is still answered, under the request's id.
        await bridge.SendAsync(new { type = "stop_audio_recording", id = "s1", payload = new { captureId = "c1", deadlineUnixMs = past } });
        var idle = await bridge.ReceiveAsync("audio_recording_stopped");
        Assert.Equal("s1", idle.GetProperty("id").GetString());
        Assert.Equal("not_recording", idle.GetProperty("payload").GetProperty("status").GetString());

        await bridge.SendAsync(new { type = "start_audio_recording", payload = new { captureId = "c2" } });
        // Opening a real device can be slow, hence the longer wait.
        await bridge.ReceiveAsync("audio_device_confirmed", 20_000);
        await bridge.SendAsync(new { type = "stop_audio_recording", id = "s2", payload = new { captureId = "c2", deadlineUnixMs = past } });

        var late = await bridge.ReceiveAsync("audio_recording_stopped");
        var payload = late.GetProperty("payload");
        Assert.Equal("s2", late.GetProperty("id").GetString());
        Assert.Equal("incomplete", payload.GetProperty("status").GetString());
        Assert.Equal("capture_timeout", payload.GetProperty("reason").GetString());
        Assert.Equal("c2", payload.GetProperty("captureId").GetString());
    }

    /// <summary>
    /// A prestart attached to a capture whose start then fails reports the failure as that
    /// capture's audio error.
    /// </summary>
    [Fact]
    public async Task PrestartThatFailsAfterItWasAttachedReportsAnAudioErrorForItsCapture()
    {
        // The recorder's start stays pending until the test fails it, after the prestart is
        // attached.
        var start = new TaskCompletionSource();
        var sent = new List<Message>();
        await using var session = new WindowsNativeAudioSession(
            () => new PendingRecorder(start.Task),
            (message, _) => { lock (sent) sent.Add(message); return MessagePublishResult.Success; });
        session.ConfigurePrestart(true, null);
        Assert.NotNull(session.BeginPrestart());
        // Start on a running prestart attaches capture c1 to it rather than starting anew.
        session.Start(null, "c1");

        start.SetException(new InvalidOperationException("device lost"));

        // The failure is reported off the test's thread, so the test waits a fixed time rather
        // than awaiting a reply.
        await Task.Delay(500);
        lock (sent)
        {
            var error = Assert.Single(sent, message => message.Type == MessageType.AudioError);
            Assert.Equal("c1", error.GetPayload<AudioErrorPayload>()!.CaptureId);
        }
    }

    /// <summary>
    /// Delivers 10 ms buffers of interleaved float frames at the capture's own format.
    /// </summary>
    private static void Push(FakeCapture capture, int buffers)
    {
        // Floats per 10 ms buffer: 48000 / 100 * 2 = 960 for the stereo case, 160 for mono.
        var samples = new float[capture.SampleRate / 100 * capture.Channels];
        for (var index = 0; index < samples.Length; index++)
        {
            // Interleaved frames: channel c of every frame holds 0.2 * (c + 1).
            samples[index] = 0.2f * (index % capture.Channels + 1);
        }
        var bytes = MemoryMarshal.AsBytes(samples.AsSpan()).ToArray();
        for (var count = 0; count < buffers; count++)
        {
            capture.Push(bytes);
        }
    }

    private sealed class FakeCatalog(WindowsAudioEndpoint[] devices, WindowsAudioEndpoint? defaultDevice, IWindowsAudioCapture? capture = null)
        : IWindowsAudioDeviceCatalog
    {
        public IReadOnlyList<WindowsAudioEndpoint> GetActiveCaptureDevices() => devices;
        public WindowsAudioEndpoint? GetDefaultCaptureDevice() => defaultDevice;
        /// <summary>
        /// Only the recorder tests pass a capture; the resolver tests never ask for one.
        /// </summary>
        public IWindowsAudioCapture CreateCapture(WindowsAudioEndpoint endpoint) => capture!;
    }

    /// <summary>
    /// Stops at once and raises its events on the caller's thread.
    /// </summary>
    private sealed class FakeCapture(int sampleRate, int channels) : IWindowsAudioCapture
    {
        internal Action? OnStart;

        public WindowsAudioCaptureState State { get; private set; }
        public int SampleRate => sampleRate;
        public int Channels => channels;
        public event EventHandler<WindowsAudioDataAvailableEventArgs>? DataAvailable;
        public event EventHandler<WindowsAudioCaptureStoppedEventArgs>? RecordingStopped;

        public void Start()
        {
            // Runs before the state changes, so data pushed here arrives while the capture is
            // still starting.
            OnStart?.Invoke();
            State = WindowsAudioCaptureState.Capturing;
        }

        public void Stop()
        {
            State = WindowsAudioCaptureState.Parked;
            // Raised synchronously, so the recorder sees the stop inside its own Stop call.
            RecordingStopped?.Invoke(this, new(null));
        }

        /// <summary>
        /// The only path to Stopped, which the fatal-error test checks for.
        /// </summary>
        public void Dispose() => State = WindowsAudioCaptureState.Stopped;

        internal void Push(byte[] data) => DataAvailable?.Invoke(this, new(data));
    }

    /// <summary>
    /// A recorder whose start ends as the test decides.
    /// </summary>
    private sealed class PendingRecorder(Task start) : IWindowsAudioRecorder
    {
        public Task StartRecordingAsync(string? deviceId, IWindowsAudioRecorderDelegate audioDelegate, bool isWarmUp = false) => start;
        public Task StopRecordingAsync() => Task.CompletedTask;
        public Task CancelRecordingAsync() => Task.CompletedTask;
        public Task SwitchDeviceAsync(string? deviceId) => Task.CompletedTask;
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    private sealed class RecorderLog : IWindowsAudioRecorderDelegate
    {
        internal readonly List<string> Events = [];
        internal readonly List<(float[] Samples, double DurationMs)> Chunks = [];
        internal readonly List<WindowsAudioCaptureError> Errors = [];

        public void AudioRecorderDidStart(IWindowsAudioRecorder recorder, string deviceId, string deviceName) =>
            Events.Add("start " + deviceId);

        public void AudioRecorderDidReceiveAudioChunk(IWindowsAudioRecorder recorder, byte[] data, double chunkDurationMs)
        {
            Events.Add("chunk");
            // Copies the chunk as floats, so a later reuse of the byte array cannot alter what was
            // logged.
            Chunks.Add((MemoryMarshal.Cast<byte, float>(data).ToArray(), chunkDurationMs));
        }

        public void AudioRecorderDidEncounterError(IWindowsAudioRecorder recorder, WindowsAudioCaptureError error) =>
            Errors.Add(error);

        public void AudioRecorderDeviceDidChange(IWindowsAudioRecorder recorder, string deviceId)
        {
        }
    }
}
