/// <summary>
/// One microphone recording run: start, graceful stop, cancel and device switch, each
/// serialised by the implementation. Disposal cancels whatever is still running.
/// </summary>
internal interface IWindowsAudioRecorder : IAsyncDisposable
{
    /// <summary>
    /// A warm-up start only primes the device and backs off from endpoints that must be released
    /// when idle.
    /// </summary>
    Task StartRecordingAsync(
        string? deviceId,
        IWindowsAudioRecorderDelegate audioDelegate,
        bool isWarmUp = false);

    Task StopRecordingAsync();

    Task CancelRecordingAsync();

    Task SwitchDeviceAsync(string? deviceId);
}

/// <summary>
/// Receives a recorder's notifications in capture order, on the recorder's delegate queue rather
/// than on the capture thread. Chunks are 16 kHz mono 32-bit float PCM.
/// </summary>
internal interface IWindowsAudioRecorderDelegate
{
    void AudioRecorderDidStart(
        IWindowsAudioRecorder recorder,
        string deviceId,
        string deviceName);

    void AudioRecorderDidReceiveAudioChunk(
        IWindowsAudioRecorder recorder,
        byte[] data,
        double chunkDurationMs);

    void AudioRecorderDidEncounterError(
        IWindowsAudioRecorder recorder,
        WindowsAudioCaptureError error);

    /// <summary>
    /// Sent after a device switch, with the endpoint now recorded.
    /// </summary>
    void AudioRecorderDeviceDidChange(IWindowsAudioRecorder recorder, string deviceId);
}
