/*
 * Captures what every active playback device is playing, mixes it into 100 ms chunks of 16 kHz
 * mono float audio, and sends each chunk as a base64 message tagged with the request id. It also
 * converts a finished WAV file to AAC MP4 and checks the result, and defines the JSON records that
 * describe processes using input devices. Start launches one background Capture task per request.
 * Start, Stop and Publish share the gate lock, so messages from a capture that was replaced or
 * cancelled are dropped. Each playback lane buffers loopback data, averages its channels to mono
 * and resamples it to 16 kHz.
 */
using System.Text.Json.Serialization;
using NAudio.CoreAudioApi;
using NAudio.MediaFoundation;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

/// <summary>
/// Owns one meeting's playback loopbacks and streams their mixed 16 kHz mono audio.
/// </summary>
internal sealed class WindowsMeetingAudioSession(Action<Message> send) : IAsyncDisposable
{
    private const int SampleRate = 16000;
    /// <summary>
    /// 1600 samples, which is 100 ms at 16000 Hz. This matches the timer period and the durationMs
    /// sent with each chunk.
    /// </summary>
    private const int ChunkSamples = SampleRate / 10;
    private readonly object gate = new();
    private readonly List<Task> workers = [];
    private CancellationTokenSource? cancellation;
    /// <summary>
    /// A non-null value means a capture is current. cancellation always holds the token source of
    /// that same capture.
    /// </summary>
    private string? requestId;

    internal bool IsRecording { get { lock (gate) return requestId != null; } }

    /// <summary>
    /// Cancels any previous capture without waiting for it. Each capture gets its own token source,
    /// so Publish and the finally block can tell an old capture from the current one.
    /// </summary>
    internal void Start(string id)
    {
        CancellationTokenSource next;
        lock (gate)
        {
            cancellation?.Cancel();
            requestId = id;
            next = new CancellationTokenSource();
            cancellation = next;
            // Finished workers are pruned here, so superseded tasks stay in the list until a later
            // Start or DisposeAsync.
            workers.RemoveAll(static task => task.IsCompleted);
            workers.Add(Task.Run(() => Capture(id, next)));
        }
    }

    internal void Stop(string? id = null)
    {
        lock (gate)
        {
            // With an id, only that request is stopped, so a late Stop for an old request cannot
            // end a newer one. With null, the stop is unconditional.
            if (id != null && id != requestId) return;
            requestId = null;
            cancellation?.Cancel();
            cancellation = null;
        }
    }

    private void Publish(string id, CancellationTokenSource owner, Message message)
    {
        lock (gate)
        {
            // send runs while gate is held. Once Stop returns, this check fails for the stopped
            // capture, so none of its messages can follow.
            if (requestId == id && ReferenceEquals(cancellation, owner) && !owner.IsCancellationRequested)
                send(message);
        }
    }

    private async Task Capture(string id, CancellationTokenSource owner)
    {
        // Lanes are keyed by device ID and touched only by this worker task.
        Dictionary<string, PlaybackLane> lanes = [];
        try
        {
            using var devices = new MMDeviceEnumerator();
            // MinValue forces a device scan on the first pass.
            var nextScan = DateTime.MinValue;
            var reported = false;
            using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(100));
            while (!owner.IsCancellationRequested)
            {
                if (DateTime.UtcNow >= nextScan)
                {
                    var active = new HashSet<string>();
                    foreach (var device in devices.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
                        using (device)
                        {
                            active.Add(device.ID);
                            // A lane that is still recording is kept. A lane whose recording
                            // stopped is disposed and rebuilt.
                            if (lanes.TryGetValue(device.ID, out var existing) && !existing.Stopped) continue;
                            if (lanes.Remove(device.ID, out var broken)) broken.Dispose();
                            // A device whose lane cannot start is logged and skipped. If every
                            // device fails, the count check below reports unavailable.
                            try { lanes[device.ID] = new PlaybackLane(device); }
                            catch (Exception ex) { SelsaTix.Shared.Warning($"Meeting output could not start: {ex.Message}"); }
                        }
                    // The keys are copied with ToArray because the dictionary is modified inside
                    // the loop.
                    foreach (var key in lanes.Keys.Where(key => !active.Contains(key)).ToArray())
                    { lanes[key].Dispose(); lanes.Remove(key); }
                    nextScan = DateTime.UtcNow.AddSeconds(2);
                    // This check also runs on later scans, so losing every device mid-capture ends
                    // the capture with an unavailable status.
                    if (lanes.Count == 0)
                    {
                        Publish(id, owner, Message.Create(MessageType.SystemAudioCaptureStatus,
                            new { requestId = id, state = "unavailable", code = "audio_capture_failed", message = "No playback device is available." }));
                        return;
                    }
                    if (!reported)
                    {
                        Publish(id, owner, Message.Create(MessageType.SystemAudioCaptureStatus,
                            new { requestId = id, state = "capturing" }));
                        reported = true;
                    }
                }
                // Cancelling the token makes the wait throw, and the filtered catch below absorbs
                // that.
                if (!await timer.WaitForNextTickAsync(owner.Token)) break;
                var mix = new float[ChunkSamples];
                var scratch = new float[ChunkSamples];
                foreach (var lane in lanes.Values)
                {
                    if (lane.Stopped) continue;
                    // Only the returned count is added, so stale scratch values beyond it are
                    // ignored. For example, two devices each playing 0.6 sum to 1.2, which the
                    // next loop clamps to 1.0.
                    for (int count = lane.Read(scratch), index = 0; index < count; index++) mix[index] += scratch[index];
                }
                for (var index = 0; index < mix.Length; index++) mix[index] = Math.Clamp(mix[index], -1f, 1f);
                // 4 bytes per float. 1600 samples give 6400 bytes in the machine's native float
                // layout.
                var raw = new byte[mix.Length * 4];
                Buffer.BlockCopy(mix, 0, raw, 0, raw.Length);
                Publish(id, owner, Message.Create(MessageType.SystemAudioChunk,
                    new { requestId = id, audio = Convert.ToBase64String(raw), sampleRate = SampleRate, channels = 1, durationMs = 100 }));
            }
        }
        catch (OperationCanceledException) when (owner.IsCancellationRequested) { }
        catch (Exception ex)
        {
            Publish(id, owner, Message.Create(MessageType.SystemAudioCaptureStatus,
                new { requestId = id, state = "unavailable", code = "audio_capture_failed", message = ex.Message }));
        }
        finally
        {
            foreach (var lane in lanes.Values) lane.Dispose();
            lock (gate)
            {
                // The shared state is cleared only if no newer Start has replaced this capture.
                // Clearing it under gate before disposal means Start and Stop never cancel a
                // disposed source.
                if (ReferenceEquals(cancellation, owner)) { cancellation = null; requestId = null; }
            }
            owner.Dispose();
        }
    }

    public async ValueTask DisposeAsync()
    {
        Task[] active;
        // Awaits every tracked worker, including ones already superseded, so all lanes are
        // disposed before this returns.
        lock (gate) { Stop(); active = workers.ToArray(); }
        await Task.WhenAll(active);
    }

    private sealed class PlaybackLane : IDisposable
    {
        private readonly WasapiLoopbackCapture capture;
        private readonly ISampleProvider samples;
        private volatile bool stopped;
        internal bool Stopped => stopped;

        internal PlaybackLane(MMDevice device)
        {
            capture = new WasapiLoopbackCapture(device);
            try
            {
                // The buffer holds one second of audio and drops overflow. ReadFully pads with
                // silence when data is short.
                var buffer = new BufferedWaveProvider(capture.WaveFormat)
                { BufferDuration = TimeSpan.FromSeconds(1), DiscardOnBufferOverflow = true, ReadFully = true };
                capture.DataAvailable += (_, data) => buffer.AddSamples(data.Buffer, 0, data.BytesRecorded);
                // A lane whose recording stops is marked, and the next scan disposes and rebuilds
                // it.
                capture.RecordingStopped += (_, _) => stopped = true;
                // The pipeline runs from device-format bytes to float samples, then to averaged
                // mono, then to 16 kHz.
                samples = new WdlResamplingSampleProvider(new MonoSamples(buffer.ToSampleProvider()), SampleRate);
                capture.StartRecording();
            }
            catch { capture.Dispose(); throw; }
        }

        internal int Read(float[] target) => samples.Read(target, 0, target.Length);
        public void Dispose() { capture.StopRecording(); capture.Dispose(); }
    }

    /// <summary>
    /// Downmixes any channel count to one channel by averaging each frame.
    /// </summary>
    private sealed class MonoSamples : ISampleProvider
    {
        private readonly ISampleProvider source;
        private float[] input;
        public MonoSamples(ISampleProvider source)
        {
            this.source = source;
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(source.WaveFormat.SampleRate, 1);
            input = [];
        }
        public WaveFormat WaveFormat { get; }
        public int Read(float[] buffer, int offset, int count)
        {
            var channels = source.WaveFormat.Channels;
            // The buffer only grows and is reused across reads.
            if (input.Length < count * channels) input = new float[count * channels];
            // Integer division drops a trailing partial frame. For example, a stereo frame of 0.4
            // and 0.2 becomes 0.3.
            var frames = source.Read(input, 0, count * channels) / channels;
            for (var frame = 0; frame < frames; frame++)
            {
                var sum = 0f;
                for (var channel = 0; channel < channels; channel++) sum += input[frame * channels + channel];
                buffer[offset + frame] = sum / channels;
            }
            return frames;
        }
    }
}

/// <summary>
/// Encodes finalized PCM16 WAV into a web-playable mono AAC MP4 file.
/// </summary>
internal static class WindowsMeetingAudioArchive
{
    internal static void Encode(string source, string destination)
    {
        // Media Foundation is started for this one call and shut down in finally, even when
        // validation throws.
        MediaFoundationApi.Startup();
        try
        {
            using var reader = new WaveFileReader(source);
            if (reader.WaveFormat.Channels != 1 || reader.WaveFormat.SampleRate != 16_000 ||
                reader.WaveFormat.BitsPerSample != 16)
                throw new InvalidDataException("Meeting audio must be mono 16 kHz PCM16.");
            // A PCM16 mono block is 2 bytes, so one minute of input gives 960000 expected frames.
            var expectedFrames = reader.Length / reader.WaveFormat.BlockAlign;
            // Encodes to AAC at 48000 bits per second.
            MediaFoundationEncoder.EncodeToAac(reader, destination, 48_000);
            // Synchronously validate the just-written MP4 before reporting a usable local file.
            using var archived = new MediaFoundationReader(destination);
            var buffer = new byte[32 * 1024];
            long archivedBytes = 0;
            int read;
            while ((read = archived.Read(buffer, 0, buffer.Length)) > 0) archivedBytes += read;
            var archivedFrames = archivedBytes / archived.WaveFormat.BlockAlign;
            // The decoded audio must be mono 16 kHz and within 2048 frames of the input length,
            // which is 128 ms at 16 kHz.
            if (archived.WaveFormat.Channels != 1 || archived.WaveFormat.SampleRate != 16_000 ||
                Math.Abs(archivedFrames - expectedFrames) > 2048)
                throw new InvalidDataException("The compressed meeting audio is incomplete.");
        }
        finally { MediaFoundationApi.Shutdown(); }
    }
}

// Device identity together with its display name.
internal sealed record MeetingInputDevice(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name);

// A process that uses input devices, identified by its Windows process id.
internal sealed record MeetingInputProcess(
    [property: JsonPropertyName("pid")] int Pid,
    [property: JsonPropertyName("applicationId")] string? ApplicationId,
    [property: JsonPropertyName("name")] string? Name,
    [property: JsonPropertyName("excludedAsAqua")] bool ExcludedAsAqua,
    [property: JsonPropertyName("devices")] MeetingInputDevice[] Devices)
{
    // Fixed values kept for the shared contract; Windows reports no bundle id.
    [JsonPropertyName("bundleId")] public string? BundleId => null;
    [JsonPropertyName("deviceQuerySucceeded")] public bool DeviceQuerySucceeded => true;
}

// Immutable snapshot of the processes currently using input devices.
internal sealed record MeetingInputSnapshot(
    [property: JsonPropertyName("activeProcesses")] MeetingInputProcess[] ActiveProcesses,
    [property: JsonPropertyName("defaultDevice")] MeetingInputDevice DefaultDevice,
    [property: JsonPropertyName("observedAtMs")] long ObservedAtMs,
    [property: JsonPropertyName("processListQuerySucceeded")] bool ProcessListQuerySucceeded,
    [property: JsonPropertyName("processPropertyFailureCount")] int ProcessPropertyFailureCount)
{
    /// <summary>
    /// A fixed platform tag for the serialized snapshot.
    /// </summary>
    [JsonPropertyName("platform")] public string Platform => "win32";

    /// <summary>
    /// Groups the devices of processes that are not excluded by device id. The name comes from the
    /// first entry, and processCount counts the entries. Two processes using device A give one
    /// entry for A with processCount 2.
    /// </summary>
    [JsonPropertyName("devices")]
    public object[] Devices => [.. ActiveProcesses.Where(process => !process.ExcludedAsAqua)
        .SelectMany(process => process.Devices).GroupBy(device => device.Id)
        .Select(group => new { id = group.Key, name = group.First().Name, processCount = group.Count() })];

    /// <summary>
    /// Flattens the processes that are not excluded into one entry per process and device, sorted
    /// by pid and then by device id, so equal snapshots produce the same order.
    /// </summary>
    internal object Activity() => new
    {
        version = 1,
        platform = Platform,
        observedAtMs = ObservedAtMs,
        processes = ActiveProcesses.Where(process => !process.ExcludedAsAqua)
            .SelectMany(process => process.Devices.Select(device =>
                new { pid = process.Pid, applicationId = process.ApplicationId, deviceId = device.Id }))
            .OrderBy(process => process.pid).ThenBy(process => process.deviceId).ToArray()
    };
}
