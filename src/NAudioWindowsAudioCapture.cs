using NAudio.CoreAudioApi;
using NAudio.Wave;

/// <summary>
/// WASAPI shared-mode capture of one endpoint at its mix format, which the shared audio engine
/// delivers as 32-bit float. A clean stop leaves the capture Parked: its audio client stays
/// initialised, so the catalog can hand it out again and Start() resumes it without opening the
/// endpoint anew.
/// </summary>
internal sealed class NAudioWindowsAudioCapture : IWindowsAudioCapture
{
    private readonly object stateLock = new();
    private readonly MMDevice device;
    private readonly WasapiCapture wasapiCapture;
    private readonly WaveFormat format;
    private WindowsAudioCaptureState state = WindowsAudioCaptureState.Stopped;
    private bool disposed;

    public event EventHandler<WindowsAudioDataAvailableEventArgs>? DataAvailable;
    public event EventHandler<WindowsAudioCaptureStoppedEventArgs>? RecordingStopped;

    internal NAudioWindowsAudioCapture(string deviceId)
    {
        using (var enumerator = new MMDeviceEnumerator())
        {
            device = enumerator.GetDevice(deviceId);
        }

        // WasapiCapture posts RecordingStopped to the synchronization context current when it is
        // built. Without one it raises the event on its capture thread, where the recorder expects
        // it, whichever thread asked for the capture.
        var callerContext = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(null);
        try
        {
            wasapiCapture = new WasapiCapture(device);
        }
        catch
        {
            device.Dispose();
            throw;
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(callerContext);
        }

        format = wasapiCapture.WaveFormat;
        if (format.Encoding != WaveFormatEncoding.IeeeFloat || format.BitsPerSample != 32)
        {
            wasapiCapture.Dispose();
            device.Dispose();
            throw new NotSupportedException(
                $"Audio device mix format {format} is not 32-bit float.");
        }

        wasapiCapture.DataAvailable += OnDataAvailable;
        wasapiCapture.RecordingStopped += OnRecordingStopped;
    }

    public WindowsAudioCaptureState State
    {
        get
        {
            lock (stateLock)
            {
                return state;
            }
        }
    }

    public int SampleRate => format.SampleRate;

    public int Channels => format.Channels;

    public void Start()
    {
        lock (stateLock)
        {
            state = WindowsAudioCaptureState.Starting;
        }

        try
        {
            // The first start initialises the audio client; a parked capture still holds it, so
            // this only starts a new capture thread.
            wasapiCapture.StartRecording();
        }
        catch
        {
            lock (stateLock)
            {
                state = WindowsAudioCaptureState.Stopped;
            }

            throw;
        }

        lock (stateLock)
        {
            // A capture thread that failed at once has already reported Stopped, which stands.
            if (state == WindowsAudioCaptureState.Starting)
            {
                state = WindowsAudioCaptureState.Capturing;
            }
        }
    }

    public void Stop()
    {
        bool parked;
        lock (stateLock)
        {
            parked = state == WindowsAudioCaptureState.Parked;
            if (!parked)
            {
                if (state is not (WindowsAudioCaptureState.Starting or WindowsAudioCaptureState.Capturing))
                {
                    return;
                }

                state = WindowsAudioCaptureState.Stopping;
            }
        }

        if (parked)
        {
            // A parked capture handed out but never started has no thread to report its stop, so
            // the stop is reported here and the capture stays warm.
            RecordingStopped?.Invoke(this, new WindowsAudioCaptureStoppedEventArgs(null));
            return;
        }

        wasapiCapture.StopRecording();
    }

    private void OnDataAvailable(object? sender, WaveInEventArgs eventArgs)
    {
        // NAudio reports every poll, including polls that found no packet.
        if (eventArgs.BytesRecorded == 0)
        {
            return;
        }

        // The buffer is NAudio's own and is refilled by the next poll, so the bytes are copied out.
        DataAvailable?.Invoke(
            this,
            new WindowsAudioDataAvailableEventArgs(
                eventArgs.Buffer.AsSpan(0, eventArgs.BytesRecorded).ToArray()));
    }

    private void OnRecordingStopped(object? sender, StoppedEventArgs eventArgs)
    {
        lock (stateLock)
        {
            // Only a stop without error keeps the endpoint for reuse; NAudio stops its audio client
            // but releases it only on disposal.
            state = !disposed && eventArgs.Exception is null
                ? WindowsAudioCaptureState.Parked
                : WindowsAudioCaptureState.Stopped;
        }

        RecordingStopped?.Invoke(this, new WindowsAudioCaptureStoppedEventArgs(eventArgs.Exception));
    }

    public void Dispose()
    {
        lock (stateLock)
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
            state = WindowsAudioCaptureState.Stopped;
        }

        // Stops a running capture, waits for its thread and releases the audio client.
        wasapiCapture.Dispose();
        device.Dispose();
    }
}
