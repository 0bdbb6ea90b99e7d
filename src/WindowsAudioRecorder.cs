/*
 * Captures audio from a Windows input endpoint, converts each buffer of 32-bit float samples to 16
 * kHz mono, cuts the stream into 100 ms chunks and passes them to a delegate through a serial
 * queue, along with start, device-change and error notices. Each start or switch creates a
 * RecorderIntent that cancels the one before it. Long operations check after each await whether
 * their intent is still current, and back out if it is not. Stop and cancel mark a terminal intent
 * instead. Public operations run one at a time under an async operation lock, while fields shared
 * with the capture callbacks are guarded by a separate state lock. On stop, a capture is either
 * parked in the device catalog for reuse or disposed.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.Dsp;
using NAudio.Wave;

/// <summary>
/// Records the selected Windows input device and converts it to 16 kHz mono float PCM.
/// </summary>
/// <remarks>
/// Delegate callbacks for one recorder run are delivered in native capture order and
/// are abandoned when the recording intent becomes stale.
/// </remarks>
internal sealed class WindowsAudioRecorder : IWindowsAudioRecorder, IAsyncDisposable
{
    internal const int SampleRate = 16000;
    internal const int Channels = 1;
    internal const int ChunkDurationMilliseconds = 100;
    /// <summary>
    /// Worked value: 16000 * 100 / 1000 = 1600 samples per chunk, which is 6400 bytes once posted
    /// as 32-bit floats.
    /// </summary>
    internal const int SamplesPerChunk = SampleRate * ChunkDurationMilliseconds / 1000;

    /// <summary>
    /// WaitForCaptureStartAsync checks the capture every 5 ms, and gives up with a TimeoutException
    /// once 8 s have passed.
    /// </summary>
    private static readonly TimeSpan CaptureStartPollInterval = TimeSpan.FromMilliseconds(5);
    private static readonly TimeSpan CaptureStartTimeout = TimeSpan.FromSeconds(8);
    /// <summary>
    /// CaptureStopTimeout applies only when a stop has no deadline. StopRecordingAsync instead
    /// gives GracefulStopBudget as a deadline, and that one deadline is shared by the wait for the
    /// stop signal and the delegate drain.
    /// </summary>
    private static readonly TimeSpan CaptureStopTimeout = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan GracefulStopBudget = TimeSpan.FromMilliseconds(1500);
    /// <summary>
    /// Used as the drain timeout only when no deadline is passed; with a deadline, the drain gets
    /// whatever time remains.
    /// </summary>
    private static readonly TimeSpan DelegateDrainTimeout = TimeSpan.FromMilliseconds(300);

    private readonly IWindowsAudioDeviceCatalog deviceCatalog;
    private readonly SerialAudioDelegateQueue delegateQueue;
    private readonly FloatAudioChunkBuffer chunkBuffer;
    /// <summary>
    /// Holds chunks completed while a capture is Starting with a start notice pending. This keeps
    /// AudioRecorderDidStart ahead of any audio from the same capture; the held chunks are posted
    /// right after it.
    /// </summary>
    private readonly List<float[]> heldStartupChunks = [];
    /// <summary>
    /// operationLock keeps start, stop, switch and cancel strictly one at a time, across their
    /// awaits. stateLock guards only short synchronous sections that are shared with the capture
    /// callbacks, and it is never held across an await.
    /// </summary>
    private readonly SemaphoreSlim operationLock = new(1, 1);
    private readonly object stateLock = new();

    private IWindowsAudioRecorderDelegate? audioDelegate;
    private IWindowsAudioCapture? capture;
    private WindowsAudioEndpoint? captureEndpoint;
    private WindowsAudioEndpoint? currentDevice;
    /// <summary>
    /// These default to the pipeline format, so CreateResamplerLocked returns null until a capture
    /// with a different rate is published.
    /// </summary>
    private int captureSampleRate = SampleRate;
    private int captureChannels = Channels;
    private WdlResampler? resampler;
    /// <summary>
    /// firstDataSignal completes on the first aligned, nonempty buffer. stoppedSignal completes
    /// with the exception from RecordingStopped (or null), or with the exception thrown by Start().
    /// </summary>
    private TaskCompletionSource<bool>? firstDataSignal;
    private TaskCompletionSource<Exception?>? stoppedSignal;
    /// <summary>
    /// Set when a capture stops while Recording. The next stop that finds no capture clears it, and
    /// rethrows it if that stop flushes and reports errors.
    /// </summary>
    private Exception? unexpectedStopFailure;
    private RecorderIntent? activeIntent;
    private RecorderState state = RecorderState.Idle;
    /// <summary>
    /// Set by stop and cancel. It makes every in-flight intent stale, and makes BeginRunIntent
    /// refuse switches until a new start clears it.
    /// </summary>
    private bool terminalIntentRequested;
    private bool holdChunksUntilStartNotification;
    private bool disposed;

    private enum RecorderState
    {
        Idle,
        Starting,
        Recording,
        StoppingGracefully,
        Cancelling
    }

    /// <summary>
    /// One RecorderIntent is made per start or switch request, and each owns its own token source.
    /// ShouldCapture tells a switch whether to open a capture or only to record the chosen device.
    /// </summary>
    private sealed class RecorderIntent(bool shouldCapture) : IDisposable
    {
        internal bool ShouldCapture { get; } = shouldCapture;

        internal CancellationToken Token => CancellationSource.Token;

        private CancellationTokenSource CancellationSource { get; } = new();

        internal void Cancel()
        {
            CancellationSource.Cancel();
        }

        public void Dispose()
        {
            CancellationSource.Dispose();
        }
    }

    internal WindowsAudioRecorder()
        : this(new NAudioWindowsAudioDeviceCatalog())
    {
    }

    internal WindowsAudioRecorder(IWindowsAudioDeviceCatalog deviceCatalog)
    {
        this.deviceCatalog = deviceCatalog;
        chunkBuffer = new FloatAudioChunkBuffer(SamplesPerChunk);
        delegateQueue = new SerialAudioDelegateQueue();
    }

    /// <summary>
    /// Enumerates Windows audio capture devices in the format consumed by the
    /// native bridge. Device identity comes directly from WASAPI endpoint IDs.
    /// </summary>
    internal static IReadOnlyList<AudioDeviceInfo> GetAudioDeviceInfos()
    {
        return WindowsAudioDeviceResolver.GetAudioDeviceInfos(
            new NAudioWindowsAudioDeviceCatalog());
    }

    /// <summary>
    /// Starts capture from the Windows input device with the given ID.
    /// </summary>
    public async Task StartRecordingAsync(
        string? deviceId,
        IWindowsAudioRecorderDelegate audioDelegate,
        bool isWarmUp = false)
    {
        // The intent is created before waiting for the lock, so a later request can supersede this
        // one while it is still queued. The null-forgiving operator holds because BeginRunIntent
        // returns null only when allowAfterTerminal is false.
        var intent = BeginRunIntent(shouldCapture: true, allowAfterTerminal: true, audioDelegate)!;

        try
        {
            await operationLock.WaitAsync();

            try
            {
                // Another request may have replaced this intent while the lock was awaited, so the
                // check is repeated here.
                if (!IsIntentCurrent(intent))
                {
                    return;
                }

                // The running capture is stopped without flushing, so its partial chunk is
                // dropped. Parking stays allowed, so a capture that delivered data and stopped
                // cleanly can be reused.
                if (capture != null)
                {
                    await StopCaptureLockedAsync(
                        flushPendingData: false,
                        reportErrors: true,
                        deadline: null,
                        allowParking: true);
                }

                // Stopping awaits, so the intent is checked again before a new device is opened.
                if (!IsIntentCurrent(intent))
                {
                    return;
                }

                // On failure, StartCaptureLockedAsync posts the error to the delegate and returns
                // false rather than rethrowing.
                await StartCaptureLockedAsync(deviceId, notifyStarted: true, intent, isWarmUp);
            }
            finally
            {
                operationLock.Release();
            }
        }
        finally
        {
            // Standby can replace this task without a stop path, including before
            // the operation lock is acquired. The intent token therefore owns
            // abandoned-start cleanup, while this ensures its registration cannot
            // outlive the operation.
            EndIntent(intent);
        }
    }

    /// <summary>
    /// Stops recording and flushes any partially-filled chunk.
    /// </summary>
    public async Task StopRecordingAsync()
    {
        // Marking the terminal intent before the lock wait cancels any start or switch that is
        // queued or running. That makes it abandon its work at its next check.
        RequestTerminalIntent();
        // The deadline is fixed before the lock wait, so waiting counts against the budget. For
        // example, if the lock takes 400 ms, about 1100 ms remain for the stop signal and the
        // drain.
        var deadline = Environment.TickCount64 + (long)GracefulStopBudget.TotalMilliseconds;
        await operationLock.WaitAsync();

        try
        {
            if (disposed)
            {
                return;
            }

            // Flushing posts the partial chunk and drains the delegate queue. It also rethrows a
            // stop error or a drain timeout to the caller.
            await StopCaptureLockedAsync(flushPendingData: true, deadline: deadline);
        }
        finally
        {
            operationLock.Release();
        }
    }

    /// <summary>
    /// Cancels capture without sending a final partial audio chunk.
    /// </summary>
    public async Task CancelRecordingAsync()
    {
        RequestTerminalIntent();
        await operationLock.WaitAsync();

        try
        {
            if (disposed)
            {
                return;
            }

            // Without flushing, StopCaptureLockedAsync neither drains the delegate queue nor
            // rethrows stop errors.
            await StopCaptureLockedAsync(flushPendingData: false);
        }
        finally
        {
            operationLock.Release();
        }
    }

    /// <summary>
    /// Switches the live recording to another Windows input device without
    /// flushing the old stream as if it had ended. The delegate is notified
    /// after the replacement stream has been verified as capturing.
    /// </summary>
    public async Task SwitchDeviceAsync(string? deviceId)
    {
        // Passing null lets BeginRunIntent inherit whether a run is active. After a stop or cancel
        // no intent is returned, so the switch does nothing.
        var intent = BeginRunIntent(shouldCapture: null, allowAfterTerminal: false);
        if (intent is null)
        {
            return;
        }

        try
        {
            await operationLock.WaitAsync();

            try
            {
                if (!IsIntentCurrent(intent))
                {
                    return;
                }

                // The old stream's partial chunk is delivered. Because reportErrors is false,
                // cleanup failures are only logged and a drain timeout does not throw.
                if (capture != null)
                {
                    await StopCaptureLockedAsync(
                        flushPendingData: true,
                        reportErrors: false);
                }

                if (!IsIntentCurrent(intent))
                {
                    return;
                }

                // While a run is active, the new device is opened without a second start notice. A
                // false return means either the error has already been posted or the switch was
                // superseded.
                if (intent.ShouldCapture)
                {
                    if (!await StartCaptureLockedAsync(
                            deviceId,
                            notifyStarted: false,
                            intent) ||
                        !IsIntentCurrent(intent))
                    {
                        return;
                    }
                }
                else
                {
                    // With no active run, the device is only resolved and stored as currentDevice,
                    // so that the change notice below can report its ID; no capture is opened.
                    intent.Token.ThrowIfCancellationRequested();
                    var resolution = WindowsAudioDeviceResolver.Resolve(
                        deviceCatalog,
                        deviceId);
                    if (!IsIntentCurrent(intent))
                    {
                        return;
                    }

                    currentDevice = resolution.Endpoint;
                    PostWarning(resolution.Warning);
                }

                // The final intent check and the post share one state-lock section, so a stop that
                // supersedes the switch cannot slip in between them.
                lock (stateLock)
                {
                    if (!IsIntentCurrentLocked(intent))
                    {
                        return;
                    }

                    var resolvedDeviceId = currentDevice?.Id;
                    var currentDelegate = audioDelegate;
                    if (resolvedDeviceId != null && currentDelegate != null)
                    {
                        delegateQueue.Post(
                            () => currentDelegate.AudioRecorderDeviceDidChange(
                                this,
                                resolvedDeviceId));
                    }
                }
            }
            catch (OperationCanceledException) when (!IsIntentCurrent(intent))
            {
                // The switch was superseded by a newer request: whatever capture it left open is
                // closed without flushing, and nothing is reported.
                await StopCaptureLockedAsync(
                    flushPendingData: false,
                    reportErrors: true);
            }
            catch (Exception exception)
            {
                // Any other failure closes the capture, and it is reported only if this switch is
                // still the latest request.
                await StopCaptureLockedAsync(
                    flushPendingData: false,
                    reportErrors: true);
                if (IsIntentCurrent(intent))
                {
                    PostError(MapError(exception));
                }
            }
            finally
            {
                operationLock.Release();
            }
        }
        finally
        {
            // EndIntent clears this intent if it is still active and disposes it,
            // even if the switch exits exceptionally.
            EndIntent(intent);
        }
    }

    /// <summary>
    /// Must run with operationLock held. It resolves the device, prefers a warm capture parked in
    /// the catalog, and falls back to a new capture when the warm one fails to start. It returns
    /// true once a capture has reached Recording. A superseded intent closes the capture silently
    /// and returns false. Any other failure logs, closes the capture without parking, posts the
    /// error if the intent is still current, and returns false.
    /// </summary>
    private async Task<bool> StartCaptureLockedAsync(
        string? deviceId,
        bool notifyStarted,
        RecorderIntent intent,
        bool isWarmUp = false)
    {
        try
        {
            ThrowIfIntentSuperseded(intent);

            // Resolution can carry a warning along with the endpoint. The warning is posted only
            // after the warm-up check below.
            var resolution = WindowsAudioDeviceResolver.Resolve(
                deviceCatalog,
                deviceId);

            ThrowIfIntentSuperseded(intent);

            // A warm-up that resolves to an endpoint requiring idle release (such as
            // a Bluetooth activation endpoint) backs off; the later real capture
            // opens that endpoint on first use.
            if (isWarmUp && resolution.Endpoint.RequiresIdleRelease)
            {
                // Returning false here leaves no capture open and posts nothing, not even the
                // resolution warning.
                return false;
            }

            PostWarning(resolution.Warning);
            ThrowIfIntentSuperseded(intent);

            // Standby never parks Bluetooth activation endpoints because idle speech
            // activation can be transient; the recorder still reuses the idle default
            // endpoint because that cannot activate Bluetooth audio management.
            var warmCapture = resolution.Endpoint.RequiresIdleRelease
                ? null
                : deviceCatalog.TakeWarmCapture(resolution.Endpoint);
            if (warmCapture != null)
            {
                try
                {
                    await StartCaptureInstanceLockedAsync(warmCapture, notifyStarted, resolution, intent);
                }
                catch (OperationCanceledException) when (!IsIntentCurrent(intent))
                {
                    // Rethrown so the outer handler treats it as supersession, rather than
                    // retrying with a fresh capture.
                    throw;
                }
                catch (Exception warmStartException)
                {
                    // The parked WasapiCapture's IMMDevice may have been invalidated by an
                    // RDP virtual audio driver (or similar). Fall back to a fresh capture.
                    SelsaTix.Shared.Warning(
                        $"Warm audio capture failed to restart, recreating: {warmStartException.Message}");

                    // Parking is disabled so the failed warm handle is disposed instead of being
                    // returned to the catalog. The device is then resolved again before a new
                    // capture is created.
                    await StopCaptureLockedAsync(
                        flushPendingData: false,
                        reportErrors: true,
                        deadline: null,
                        allowParking: false);

                    ThrowIfIntentSuperseded(intent);
                    resolution = WindowsAudioDeviceResolver.Resolve(deviceCatalog, deviceId);
                    ThrowIfIntentSuperseded(intent);
                    PostWarning(resolution.Warning);

                    var newCapture = deviceCatalog.CreateCapture(resolution.Endpoint);
                    await StartCaptureInstanceLockedAsync(
                        newCapture,
                        notifyStarted,
                        resolution,
                        intent);
                }
            }
            else
            {
                ThrowIfIntentSuperseded(intent);
                var newCapture = deviceCatalog.CreateCapture(resolution.Endpoint);
                await StartCaptureInstanceLockedAsync(newCapture, notifyStarted, resolution, intent);
            }

            return true;
        }
        catch (OperationCanceledException) when (!IsIntentCurrent(intent))
        {
            // The start was superseded: the capture is closed without flushing, and no error is
            // posted.
            await StopCaptureLockedAsync(
                flushPendingData: false,
                reportErrors: true);
            return false;
        }
        catch (Exception exception)
        {
            SelsaTix.Shared.Warning($"Audio capture start failed: {exception}");
            // Parking is refused after a failed start, so a capture left in an unknown state is
            // disposed.
            await StopCaptureLockedAsync(flushPendingData: false, reportErrors: true, allowParking: false);
            if (IsIntentCurrent(intent))
            {
                PostError(MapError(exception));
            }

            return false;
        }
    }

    /// <summary>
    /// Publishes the capture, attaches the handlers, starts it and waits for readiness. It then
    /// switches to Recording and posts the start notice followed by any held chunks. It throws
    /// OperationCanceledException when superseded, and the stop exception or a TimeoutException on
    /// failure; the caller does the cleanup.
    /// </summary>
    private async Task StartCaptureInstanceLockedAsync(
        IWindowsAudioCapture newCapture,
        bool notifyStarted,
        WindowsAudioDeviceResolution resolution,
        RecorderIntent intent)
    {
        // Both signals are completed by capture callbacks while stateLock is held. Asynchronous
        // continuations keep the awaiting code from running inline inside that lock.
        var currentFirstDataSignal = new TaskCompletionSource<bool>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var currentStoppedSignal = new TaskCompletionSource<Exception?>(
            TaskCreationOptions.RunContinuationsAsynchronously);

        // Own both the warm and freshly created captures before supersession is
        // checked. If a standby wake/stop won the race after `create` returned,
        // this publishes/parking-releases the capture under the same state lock.
        var ownershipAccepted = false;
        lock (stateLock)
        {
            ownershipAccepted = IsIntentCurrentLocked(intent);
            if (ownershipAccepted)
            {
                capture = newCapture;
                captureEndpoint = resolution.Endpoint;
                currentDevice = resolution.Endpoint;
                captureSampleRate = newCapture.SampleRate;
                captureChannels = newCapture.Channels;
                // This must follow the assignment of captureSampleRate, because
                // CreateResamplerLocked reads it.
                resampler = CreateResamplerLocked();
                firstDataSignal = currentFirstDataSignal;
                stoppedSignal = currentStoppedSignal;
                unexpectedStopFailure = null;
                chunkBuffer.Clear();
                heldStartupChunks.Clear();
                // Chunks are held only when a start notice will be posted. On a switch, chunks are
                // posted as soon as they complete.
                holdChunksUntilStartNotification = notifyStarted;
                state = RecorderState.Starting;
            }
        }

        if (!ownershipAccepted)
        {
            // The capture was never published, so it is parked or disposed here before the
            // cancellation is thrown.
            ReleaseUnpublishedCapture(newCapture, resolution);
            throw new OperationCanceledException(intent.Token);
        }

        // Handlers are attached only after publication, so callbacks from this capture pass the
        // ReferenceEquals checks in both handlers.
        newCapture.DataAvailable += HandleDataAvailable;
        newCapture.RecordingStopped += HandleRecordingStopped;

        ThrowIfIntentSuperseded(intent);

        try
        {
            newCapture.Start();
        }
        catch (Exception startException)
        {
            // Completing the stop signal with the Start() exception means a later stop of this
            // published capture finds a result, instead of waiting for a RecordingStopped that may
            // never arrive.
            currentStoppedSignal.TrySetResult(startException);
            throw;
        }

        await WaitForCaptureStartAsync(
            newCapture,
            currentFirstDataSignal.Task,
            currentStoppedSignal.Task,
            intent.Token);

        lock (stateLock)
        {
            // While readiness was awaited, the intent may have been superseded or capture
            // replaced; either case is treated as cancellation.
            if (!ReferenceEquals(capture, newCapture) ||
                !IsIntentCurrentLocked(intent))
            {
                throw new OperationCanceledException(intent.Token);
            }

            // A stop that raced with readiness fails the start. The stop's exception is used, or a
            // generic one when the stop carried none or only the capture state shows Stopped.
            if (currentStoppedSignal.Task.IsCompleted ||
                newCapture.State == WindowsAudioCaptureState.Stopped)
            {
                throw currentStoppedSignal.Task.IsCompleted
                    ? currentStoppedSignal.Task.GetAwaiter().GetResult() ??
                        new InvalidOperationException("Audio capture stopped before it started.")
                    : new InvalidOperationException("Audio capture stopped before it started.");
            }

            // From this point on, HandleRecordingStopped treats any stop as unexpected.
            state = RecorderState.Recording;
            if (notifyStarted && audioDelegate != null)
            {
                var currentDelegate = audioDelegate;
                delegateQueue.Post(() =>
                    currentDelegate.AudioRecorderDidStart(
                        this,
                        resolution.Endpoint.Id,
                        resolution.Endpoint.Name));
                // Held chunks are posted inside the same lock right after the start notice. The
                // delegate therefore receives them in capture order, before any chunk from the
                // next callback.
                foreach (var chunk in heldStartupChunks)
                {
                    PostChunk(currentDelegate, chunk);
                }
            }

            // Cleared in every case, so the next callback posts its chunks directly.
            heldStartupChunks.Clear();
            holdChunksUntilStartNotification = false;
        }
    }

    /// <summary>
    /// Polls the capture until it reports Capturing or its first data arrives. A stop seen first
    /// throws its exception. Cancelling the token throws OperationCanceledException, either from
    /// the check or from Task.Delay.
    /// </summary>
    private static async Task WaitForCaptureStartAsync(
        IWindowsAudioCapture expectedCapture,
        Task firstDataTask,
        Task<Exception?> stoppedTask,
        CancellationToken cancellationToken)
    {
        // TickCount64 is a monotonic millisecond counter, so changes to the wall clock do not move
        // the deadline.
        var deadline = Environment.TickCount64 + (long)CaptureStartTimeout.TotalMilliseconds;

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (stoppedTask.IsCompleted)
            {
                throw await stoppedTask ??
                    new InvalidOperationException("Audio capture stopped before it started.");
            }

            // Definitive, driver-independent readiness signal:
            // NAudio sets state = Capturing synchronously inside WasapiCapture.Start()
            // after successfully initializing the IAudioClient, so when Start()
            // returns without throwing the capture is genuinely Capturing. This is
            // instant and does not depend on the render activity-notification
            // timing, which can be missed on RDP virtual audio drivers.
            if (expectedCapture.State == WindowsAudioCaptureState.Capturing ||
                firstDataTask.IsCompletedSuccessfully)
            {
                // The stop signal is checked again once the capture is ready, so a
                // RecordingStopped raised on the capture thread apart from any data
                // is never missed.
                if (stoppedTask.IsCompleted)
                {
                    throw await stoppedTask ??
                        new InvalidOperationException("Audio capture stopped before it started.");
                }

                return;
            }

            if (Environment.TickCount64 >= deadline)
            {
                throw new TimeoutException("Timed out while waiting for audio capture to start.");
            }

            await Task.Delay(CaptureStartPollInterval, cancellationToken);
        }
    }

    /// <summary>
    /// Runs on the capture's thread for each buffer. Callbacks from a capture that is no longer
    /// current, or that arrive while Cancelling or Idle, are ignored. Accepted data is converted to
    /// floats, downmixed, resampled and appended to chunkBuffer, and each completed chunk is posted
    /// or held.
    /// </summary>
    private void HandleDataAvailable(object? sender, WindowsAudioDataAvailableEventArgs eventArgs)
    {
        if (sender is not IWindowsAudioCapture senderCapture)
        {
            return;
        }

        var misalignedDataReceived = false;

        lock (stateLock)
        {
            if (!ReferenceEquals(capture, senderCapture) ||
                state is not (RecorderState.Starting or
                    RecorderState.Recording or
                    RecorderState.StoppingGracefully))
            {
                return;
            }

            // Samples are 4-byte floats. For example, 3200 bytes give 800 samples, while 3202
            // bytes are misaligned and the whole buffer is dropped.
            misalignedDataReceived = eventArgs.Data.Length % 4 != 0;
            var sampleCount = eventArgs.Data.Length / 4;
            if (!misalignedDataReceived && sampleCount > 0)
            {
                // The first accepted buffer marks readiness for WaitForCaptureStartAsync. Later,
                // it also lets StopCaptureLockedAsync park the capture.
                firstDataSignal?.TrySetResult(true);
                var samples = new float[sampleCount];
                System.Buffer.BlockCopy(eventArgs.Data, 0, samples, 0, sampleCount * sizeof(float));
                samples = ConvertToPipelineFormatLocked(samples);

                var completedChunks = chunkBuffer.Append(samples);
                var currentDelegate = audioDelegate;
                if (currentDelegate != null)
                {
                    if (holdChunksUntilStartNotification)
                    {
                        heldStartupChunks.AddRange(completedChunks);
                    }
                    else
                    {
                        foreach (var chunk in completedChunks)
                        {
                            PostChunk(currentDelegate, chunk);
                        }
                    }
                }
            }
        }

        // The misalignment error is posted outside stateLock, followed by a cancel.
        if (!misalignedDataReceived)
        {
            return;
        }

        PostError(
            new WindowsAudioCaptureError(
                $"Audio capture returned {eventArgs.Data.Length} bytes, which is not aligned " +
                "to 32-bit float samples.",
                true,
                null,
                null));
        // The cancel is started without awaiting, so this callback returns while cancellation
        // waits for the operation lock. The error is posted first, so it reaches the queue ahead
        // of anything the cancel posts.
        _ = CancelRecordingAsync();
    }

    /// <summary>
    /// Completes the stop signal for the current capture. When the stop comes while Recording, it
    /// is treated as unexpected: capture is cleared, the failure is recorded and posted, the
    /// handlers are detached, and the capture is disposed on the thread pool. In Starting,
    /// StoppingGracefully or Cancelling, only the signal is completed and the waiting code handles
    /// the rest.
    /// </summary>
    private void HandleRecordingStopped(
        object? sender,
        WindowsAudioCaptureStoppedEventArgs eventArgs)
    {
        if (sender is not IWindowsAudioCapture senderCapture)
        {
            return;
        }

        var unexpectedStop = false;
        Exception? errorToPost = null;

        lock (stateLock)
        {
            if (!ReferenceEquals(capture, senderCapture))
            {
                return;
            }

            stoppedSignal?.TrySetResult(eventArgs.Exception);
            unexpectedStop = state == RecorderState.Recording;

            if (unexpectedStop)
            {
                errorToPost = eventArgs.Exception ??
                    new InvalidOperationException("Audio capture stopped unexpectedly.");
                unexpectedStopFailure = errorToPost;
                // With capture cleared, the next StopCaptureLockedAsync takes the no-capture
                // branch. It consumes unexpectedStopFailure there, and this capture is never
                // parked.
                capture = null;
                state = RecorderState.Idle;
                heldStartupChunks.Clear();
                holdChunksUntilStartNotification = false;
            }
        }

        if (!unexpectedStop)
        {
            return;
        }

        PostError(MapError(errorToPost));
        senderCapture.DataAvailable -= HandleDataAvailable;
        senderCapture.RecordingStopped -= HandleRecordingStopped;
        _ = Task.Run(senderCapture.Dispose);
    }

    /// <summary>
    /// Must run with operationLock held. It swaps state under stateLock, calls Stop and waits for
    /// the stop signal within the deadline or 3 s, detaches the handlers, then resets the shared
    /// fields under the lock. After that it parks or disposes the capture. It rethrows stop errors
    /// and drain timeouts only when flushing with reportErrors set.
    /// </summary>
    private async Task StopCaptureLockedAsync(
        bool flushPendingData,
        bool reportErrors = true,
        long? deadline = null,
        bool allowParking = true)
    {
        Exception? priorUnexpectedFailure = null;
        IWindowsAudioCapture? captureToStop;
        WindowsAudioEndpoint? endpointToPark;
        bool firstDataObserved;
        TaskCompletionSource<Exception?>? stopSignal;

        lock (stateLock)
        {
            captureToStop = capture;
            if (captureToStop == null)
            {
                // No capture is running, either because nothing started or because it already
                // stopped unexpectedly. The partial chunk is still flushed or cleared, and the run
                // is reset.
                priorUnexpectedFailure = unexpectedStopFailure;
                unexpectedStopFailure = null;
                // The partial chunk is flushed only when no start notice is pending. Otherwise it
                // is discarded, so no audio reaches the delegate before its start notice.
                if (flushPendingData && !holdChunksUntilStartNotification)
                {
                    FlushPendingChunkLocked();
                }
                else
                {
                    chunkBuffer.Clear();
                }

                heldStartupChunks.Clear();
                holdChunksUntilStartNotification = false;
                state = RecorderState.Idle;
            }
            else
            {
                // Leaving Recording makes the coming RecordingStopped count as expected.
                // StoppingGracefully still accepts late buffers, so they end up in the flushed
                // chunk, while Cancelling drops them.
                state = flushPendingData
                    ? RecorderState.StoppingGracefully
                    : RecorderState.Cancelling;
            }

            stopSignal = stoppedSignal;
        }

        if (captureToStop == null)
        {
            if (flushPendingData)
            {
                await DrainDelegatesAsync(reportErrors, deadline);
                if (priorUnexpectedFailure != null && reportErrors)
                {
                    throw priorUnexpectedFailure;
                }
            }

            return;
        }

        Exception? stopError = null;
        try
        {
            if (captureToStop.State != WindowsAudioCaptureState.Stopped)
            {
                captureToStop.Stop();
                if (stopSignal != null)
                {
                    // WaitAsync throws TimeoutException once the remaining time runs out. A
                    // deadline that has already passed gives a zero timeout, which fails at once
                    // unless the signal is already complete.
                    stopError = await stopSignal.Task.WaitAsync(
                        RemainingOrDefault(deadline, CaptureStopTimeout));
                }
            }
        }
        catch (TimeoutException exception)
        {
            stopError = new TimeoutException(
                "Timed out while stopping audio capture.",
                exception);
        }
        catch (Exception exception)
        {
            stopError = exception;
            if (!flushPendingData)
            {
                SelsaTix.Shared.Debug($"Ignoring audio cancellation error: {exception.Message}");
            }
        }

        captureToStop.DataAvailable -= HandleDataAvailable;
        captureToStop.RecordingStopped -= HandleRecordingStopped;

        lock (stateLock)
        {
            // When the wait produced no error of its own, for example because Stop was skipped on
            // an already stopped capture, the exception the stop signal completed with is used
            // instead.
            if ((stopSignal?.Task.IsCompletedSuccessfully ?? false) && stopError is null)
            {
                stopError = stopSignal.Task.Result;
            }

            firstDataObserved = firstDataSignal?.Task.IsCompletedSuccessfully ?? false;
            endpointToPark = captureEndpoint;

            // capture is cleared only if it still refers to the instance stopped here.
            if (ReferenceEquals(capture, captureToStop))
            {
                capture = null;
            }

            if (flushPendingData && !holdChunksUntilStartNotification)
            {
                FlushPendingChunkLocked();
            }
            else
            {
                chunkBuffer.Clear();
            }

            heldStartupChunks.Clear();
            holdChunksUntilStartNotification = false;
            firstDataSignal = null;
            stoppedSignal = null;
            unexpectedStopFailure = null;
            state = RecorderState.Idle;
        }

        try
        {
            // A capture is parked only if parking is allowed, it delivered data, it stopped with
            // no exception, and its endpoint does not need idle release. Otherwise it is disposed.
            // For example, a capture that started but never delivered a buffer is disposed even
            // after a clean stop.
            if (allowParking &&
                firstDataObserved &&
                (stopSignal?.Task.IsCompletedSuccessfully ?? false) &&
                stopError is null &&
                endpointToPark is not null &&
                !endpointToPark.RequiresIdleRelease)
            {
                deviceCatalog.ParkCapture(endpointToPark, captureToStop);
            }
            else
            {
                captureToStop.Dispose();
            }
        }
        catch (Exception exception)
        {
            // A failure to park or dispose counts as the stop error only on the flush path; on the
            // cancel path it is just logged.
            if (flushPendingData)
            {
                stopError ??= exception;
            }
            else
            {
                SelsaTix.Shared.Debug($"Ignoring audio disposal error: {exception.Message}");
            }
        }

        if (flushPendingData)
        {
            if (stopError != null)
            {
                if (reportErrors)
                {
                    PostError(MapError(stopError));
                }
                else
                {
                    SelsaTix.Shared.Warning(
                        "Audio capture cleanup failed while switching devices: " +
                        stopError.Message);
                }
            }

            // The error is posted before the drain, so the delegate receives it before this method
            // returns or throws.
            await DrainDelegatesAsync(reportErrors, deadline);
            if (stopError != null && reportErrors)
            {
                throw stopError;
            }
        }
    }

    /// <summary>
    /// Waits for the queued callbacks within the remaining budget. On timeout it logs, and throws
    /// NativeAudioDeliveryTimeoutException only when reportErrors is set.
    /// </summary>
    private async Task DrainDelegatesAsync(bool reportErrors, long? deadline)
    {
        var drained = await delegateQueue.DrainAsync(
            RemainingOrDefault(deadline, DelegateDrainTimeout));
        if (drained)
        {
            return;
        }

        SelsaTix.Shared.Warning(
            "Timed out while draining native audio delegate callbacks.");
        if (reportErrors)
        {
            throw new NativeAudioDeliveryTimeoutException();
        }
    }

    private static TimeSpan RemainingOrDefault(long? deadline, TimeSpan fallback)
    {
        if (!deadline.HasValue)
        {
            return fallback;
        }

        // Example: with a 1500 ms budget and 1600 ms already spent, the remainder is -100, which
        // is returned as zero.
        var remainingMilliseconds = deadline.Value - Environment.TickCount64;
        return remainingMilliseconds <= 0
            ? TimeSpan.Zero
            : TimeSpan.FromMilliseconds(remainingMilliseconds);
    }

    /// <summary>
    /// Returns null at 16 kHz, so buffers pass through unchanged. Otherwise it builds a resampler
    /// from captureSampleRate to 16 kHz in feed mode, where each call is given an input count.
    /// </summary>
    private WdlResampler? CreateResamplerLocked()
    {
        if (captureSampleRate == SampleRate)
        {
            return null;
        }

        var newResampler = new WdlResampler();
        newResampler.SetMode(false, 0, true, 64, 32);
        newResampler.SetRates(captureSampleRate, SampleRate);
        newResampler.SetFeedMode(true);
        return newResampler;
    }

    private float[] ConvertToPipelineFormatLocked(float[] samples)
    {
        // Interleaved channels are averaged. For example, a stereo frame (0.5, -0.1) becomes 0.2.
        // Integer division drops a trailing partial frame.
        if (captureChannels > 1)
        {
            var monoFrameCount = samples.Length / captureChannels;
            var mono = new float[monoFrameCount];
            for (var frameIndex = 0; frameIndex < monoFrameCount; frameIndex++)
            {
                var total = 0f;
                var sourceIndex = frameIndex * captureChannels;
                for (var channel = 0; channel < captureChannels; channel++)
                {
                    total += samples[sourceIndex + channel];
                }

                mono[frameIndex] = total / captureChannels;
            }

            samples = mono;
        }

        if (resampler == null || samples.Length == 0)
        {
            return samples;
        }

        // Upper bound on output frames. For example, 480 frames at 48 kHz give ceil(160.0) + 8 =
        // 168 slots, leaving room for the varying output per call.
        var maximumOutputFrames = (int)Math.Ceiling(
            samples.Length * (double)SampleRate / captureSampleRate) + 8;
        // The mono samples are copied into the resampler's own input buffer, at the offset it
        // returns.
        resampler.ResamplePrepare(samples.Length, 1, out var inbuf, out var inBufferOffset);
        Array.Copy(samples, 0, inbuf, inBufferOffset, samples.Length);

        var outputBuffer = new float[maximumOutputFrames];
        var writtenFrames = resampler.ResampleOut(
            outputBuffer,
            0,
            samples.Length,
            maximumOutputFrames,
            1);
        // The buffer is trimmed to the frames actually written, unless every slot was filled.
        if (writtenFrames == outputBuffer.Length)
        {
            return outputBuffer;
        }

        var exactSamples = new float[writtenFrames];
        Array.Copy(outputBuffer, exactSamples, writtenFrames);
        return exactSamples;
    }

    /// <summary>
    /// A partial chunk is posted only when a delegate is set; otherwise it is just taken out of
    /// chunkBuffer.
    /// </summary>
    private void FlushPendingChunkLocked()
    {
        var chunk = chunkBuffer.Flush();
        if (chunk != null && audioDelegate != null)
        {
            PostChunk(audioDelegate, chunk);
        }
    }

    /// <summary>
    /// Copies the floats into a new byte array in the platform's byte order. Duration comes from
    /// the sample count: 1600 samples give 100 ms, and 200 samples give 12.5 ms.
    /// </summary>
    private void PostChunk(IWindowsAudioRecorderDelegate currentDelegate, float[] samples)
    {
        var bytes = new byte[samples.Length * sizeof(float)];
        System.Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
        var durationMilliseconds = samples.Length * 1000.0 / SampleRate;
        delegateQueue.Post(() =>
            currentDelegate.AudioRecorderDidReceiveAudioChunk(
                this,
                bytes,
                durationMilliseconds));
    }

    private void PostWarning(WindowsAudioCaptureError? warning)
    {
        if (warning != null)
        {
            PostError(warning);
        }
    }

    /// <summary>
    /// Warnings and errors share one delegate method, and both are dropped when no delegate has
    /// been set.
    /// </summary>
    private void PostError(WindowsAudioCaptureError error)
    {
        var currentDelegate = audioDelegate;
        if (currentDelegate != null)
        {
            delegateQueue.Post(() =>
                currentDelegate.AudioRecorderDidEncounterError(this, error));
        }
    }

    /// <summary>
    /// A WindowsAudioCaptureException keeps its own CaptureError; any other exception, or null,
    /// goes through FromException.
    /// </summary>
    private static WindowsAudioCaptureError MapError(Exception? exception)
    {
        if (exception is WindowsAudioCaptureException captureException)
        {
            return captureException.CaptureError;
        }

        return WindowsAudioCaptureError.FromException(exception);
    }

    /// <summary>
    /// Starts a new recorder intent and cancels any older one. Once the
    /// current run has been stopped or cancelled, only a caller that passes
    /// allowAfterTerminal (a new start) gets an intent; others get null.
    /// </summary>
    private RecorderIntent? BeginRunIntent(
        bool? shouldCapture,
        bool allowAfterTerminal,
        IWindowsAudioRecorderDelegate? newAudioDelegate = null)
    {
        lock (stateLock)
        {
            ThrowIfDisposed();
            if (terminalIntentRequested && !allowAfterTerminal)
            {
                return null;
            }

            // Example: when idle with no capture and no live intent this is false; a switch during
            // a recording gets true.
            var effectiveShouldCapture = shouldCapture ??
                (capture != null ||
                    state != RecorderState.Idle ||
                    activeIntent?.ShouldCapture == true);
            // Cancelling the older intent's token makes its pending waits throw, and makes its
            // checks fail.
            activeIntent?.Cancel();

            var newIntent = new RecorderIntent(effectiveShouldCapture);
            activeIntent = newIntent;
            // Only a start reaches this line after a stop or cancel, so clearing the flag here is
            // what lets recording resume.
            terminalIntentRequested = false;
            // Switches pass no delegate, so the current one is kept.
            if (newAudioDelegate != null)
            {
                audioDelegate = newAudioDelegate;
            }

            return newIntent;
        }
    }

    private void RequestTerminalIntent()
    {
        lock (stateLock)
        {
            terminalIntentRequested = true;
            // Cancels the live intent under the same lock that sets the flag, so no check can see
            // one without the other.
            activeIntent?.Cancel();
        }
    }

    private bool IsIntentCurrent(RecorderIntent intent)
    {
        lock (stateLock)
        {
            return IsIntentCurrentLocked(intent);
        }
    }

    private bool IsIntentCurrentLocked(RecorderIntent intent)
    {
        // An intent is current only while the recorder is undisposed, no stop or cancel is
        // pending, it is still the active intent, and its token has not been cancelled.
        return !disposed &&
            !terminalIntentRequested &&
            ReferenceEquals(activeIntent, intent) &&
            !intent.Token.IsCancellationRequested;
    }

    private void ThrowIfIntentSuperseded(RecorderIntent intent)
    {
        // The exception carries the intent's token, like a cancelled wait on it.
        if (!IsIntentCurrent(intent))
        {
            throw new OperationCanceledException(intent.Token);
        }
    }

    private void EndIntent(RecorderIntent intent)
    {
        lock (stateLock)
        {
            // activeIntent is cleared only if it is still this intent, so a newer one is never
            // erased. The token source is disposed in every case.
            if (ReferenceEquals(activeIntent, intent))
            {
                activeIntent = null;
            }
        }

        intent.Dispose();
    }

    /// <summary>
    /// Releases a backend-created capture that could not be published under the
    /// recorder's state lock. Parking is preferred so rapid stale activations
    /// still reuse one warm handle; endpoints that require idle release are
    /// disposed instead. If parking fails, the capture is disposed.
    /// </summary>
    private void ReleaseUnpublishedCapture(
        IWindowsAudioCapture capture,
        WindowsAudioDeviceResolution resolution)
    {
        try
        {
            // Endpoints that need idle release are disposed; all others are parked for reuse. If
            // that fails, disposal is tried, and errors from both are logged and dropped.
            if (resolution.Endpoint.RequiresIdleRelease)
            {
                capture.Dispose();
            }
            else
            {
                deviceCatalog.ParkCapture(resolution.Endpoint, capture);
            }
        }
        catch (Exception cleanupException)
        {
            SelsaTix.Shared.Debug(
                "Ignoring superseded audio capture cleanup error: " +
                cleanupException.Message);
            try
            {
                capture.Dispose();
            }
            catch (Exception disposeException)
            {
                SelsaTix.Shared.Debug(
                    "Ignoring superseded audio capture disposal error: " +
                    disposeException.Message);
            }
        }
    }

    private void ThrowIfDisposed()
    {
        if (disposed)
        {
            throw new ObjectDisposedException(nameof(WindowsAudioRecorder));
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (disposed)
        {
            return;
        }

        // Cancel comes first, while operations can still run. After the flag is set, stop and
        // cancel return early and BeginRunIntent throws ObjectDisposedException. The delegate
        // queue is disposed before the operation lock.
        await CancelRecordingAsync();
        disposed = true;
        try
        {
            await delegateQueue.DisposeAsync();
        }
        finally
        {
            operationLock.Dispose();
        }
    }
}
