namespace ZenviTro.Audio;

/// <summary>
/// A capture stream of one input endpoint. DataAvailable carries interleaved 32-bit float frames
/// at SampleRate and Channels. Both events name the capture as sender, and a running capture
/// raises them on its own capture thread.
/// </summary>
internal interface IWindowsAudioCapture : IDisposable
{
    /// <summary>
    /// Stopped until started, Capturing once Start() has returned, Parked after a clean stop and
    /// Stopped again after a failed stop or disposal.
    /// </summary>
    WindowsAudioCaptureState State { get; }

    int SampleRate { get; }

    int Channels { get; }

    event EventHandler<WindowsAudioDataAvailableEventArgs>? DataAvailable;

    /// <summary>
    /// Raised once per run when capture has ended, carrying the failure if it ended with one.
    /// </summary>
    event EventHandler<WindowsAudioCaptureStoppedEventArgs>? RecordingStopped;

    void Start();

    /// <summary>
    /// Requests the stop; RecordingStopped reports when it has finished.
    /// </summary>
    void Stop();
}
