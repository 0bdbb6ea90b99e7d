/*
 * Runs native audio capture for a host and turns recorder callbacks (device confirmed, audio
 * chunks, errors, device changes) into published messages tagged with a capture id. All
 * bookkeeping sits under stateLock: the current recorder, a flushing recorder that still delivers
 * its tail after a graceful stop, an optional prestart recorder that records ahead of Start and
 * buffers its output, and one cleanup record per recorder being stopped. Start either adopts a
 * matching prestart recorder and replays its buffered messages, or creates a fresh recorder. Stop,
 * Cancel and DisposeAsync hand recorders to BeginCleanupLocked, which stops or cancels, disposes
 * and then completes a task; StopWithResult awaits that task and reports Flushed, Incomplete with
 * a reason, or NotRecording. Epoch counters and reference checks make callbacks from recorders
 * that are no longer current drop out, and locks are taken in the order stopRouteLock, stateLock,
 * outboundOrderLock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

internal sealed class WindowsNativeAudioSession : IWindowsAudioRecorderDelegate, IAsyncDisposable
{
    private const int DefaultPrestartAttachTimeoutMs = 2000;
    /// <summary>
    /// Upper bound on chunks held for a prestart that has not been attached; the 41st chunk
    /// abandons the prestart.
    /// </summary>
    private const int PrestartMaxBufferedChunks = 40;
    /// <summary>
    /// Capacity of the FIFO of remembered incomplete outcomes; the oldest capture id is evicted
    /// when a 33rd distinct one is added.
    /// </summary>
    private const int MaxIncompleteCaptureOutcomes = 32;

    /// <summary>
    /// Read once when each prestart begins, so changing it affects only later prestarts.
    /// </summary>
    internal int PrestartAttachTimeoutMs { get; set; } = DefaultPrestartAttachTimeoutMs;

    private readonly Func<IWindowsAudioRecorder> recorderFactory;
    /// <summary>
    /// Publishes a message, optionally bound to an expected connection generation (null when
    /// unbound), and reports success, backpressure or another failure.
    /// </summary>
    private readonly Func<Message, long?, MessagePublishResult> publishMessage;
    private readonly object stateLock = new();
    /// <summary>
    /// Held while a stop installs a cleanup's connection generation and while SendMessageOrdered
    /// reads that generation and publishes, so a message is either sent before the stop or carries
    /// the stop's generation.
    /// </summary>
    private readonly object stopRouteLock = new();
    /// <summary>
    /// Serialises publishing so buffered prestart messages replayed by Start go out before any live
    /// message from the same recorder.
    /// </summary>
    private readonly object outboundOrderLock = new();
    private readonly SelsaTix logger;
    private IWindowsAudioRecorder currentRecorder;
    private string currentCaptureId;
    private IWindowsAudioRecorder flushingRecorder;
    private string flushingCaptureId;
    /// <summary>
    /// One in-flight cleanup per recorder, keyed by reference identity; the entry is removed just
    /// before the cleanup's task completes.
    /// </summary>
    private readonly Dictionary<IWindowsAudioRecorder, RecorderCleanup> cleanupTasks =
        new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Delivery failures seen while a recorder was still live, moved into its cleanup record when
    /// BeginCleanupLocked creates one.
    /// </summary>
    private readonly Dictionary<IWindowsAudioRecorder, NativeAudioStopReason> pendingDeliveryFailures =
        new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Reasons for captures that ended incomplete, kept so a later StopWithResult for that id can
    /// still report the reason after the recorder is gone.
    /// </summary>
    private readonly Dictionary<string, NativeAudioStopReason> incompleteCaptureOutcomes =
        new(StringComparer.Ordinal);
    private readonly Queue<string> incompleteCaptureOrder = new();
    /// <summary>
    /// Advanced by every start, stop, cancel and dispose; a callback counts as coming from the
    /// current capture only while pendingStartEpoch still equals it, that is while no stop, cancel
    /// or dispose has happened since the last start.
    /// </summary>
    private long audioStartEpoch;
    private long pendingStartEpoch;
    private bool disposed;

    private bool prestartEnabled;
    private string prestartPreferredDeviceId;
    private bool warmUpInFlight;
    private string lastWarmUpDeviceId;
    private IWindowsAudioRecorder prestartRecorder;
    private string prestartRequestedDeviceId;
    private string prestartConfirmedDeviceId;
    private string prestartConfirmedDeviceName;
    /// <summary>
    /// Advanced on begin, abandon and attach, so timeout tasks and AbandonPrestart calls holding an
    /// older generation do nothing.
    /// </summary>
    private long prestartGeneration;
    /// <summary>
    /// Chunks received from the prestart recorder before Start adopts it; cleared on abandon and
    /// attach.
    /// </summary>
    private readonly List<(byte[] Data, double ChunkDurationMs)> prestartChunks = new();

    /// <summary>
    /// Snapshot taken under stateLock at attach time, so the replay can run after stateLock is
    /// released without racing new prestart state.
    /// </summary>
    private sealed record PrestartAttachment(
        IWindowsAudioRecorder Recorder,
        string CaptureId,
        string ConfirmedDeviceId,
        string ConfirmedDeviceName,
        IReadOnlyList<(byte[] Data, double ChunkDurationMs)> Chunks);

    internal WindowsNativeAudioSession(Func<Message, long?, MessagePublishResult> publishMessage)
        : this(() => new WindowsAudioRecorder(), publishMessage)
    {
    }

    /// <summary>
    /// Recorder bookkeeping compares recorders by reference, so instances returned by the factory
    /// are told apart by identity rather than equality.
    /// </summary>
    internal WindowsNativeAudioSession(
        Func<IWindowsAudioRecorder> recorderFactory,
        Func<Message, long?, MessagePublishResult> publishMessage)
    {
        this.recorderFactory = recorderFactory;
        this.publishMessage = publishMessage;
        logger = SelsaTix.Shared;
    }

    /// <summary>
    /// Begins a capture under captureId on deviceId, adopting a prestart recorder when its device
    /// matches; otherwise any previous recorder is cancelled and its capture is recorded as
    /// Superseded.
    /// </summary>
    internal void Start(string deviceId, string captureId = null)
    {
        IWindowsAudioRecorder recorder;
        PrestartAttachment attachment = null;
        MessagePublishResult? attachResult = null;
        var outboundLockTaken = false;

        try
        {
            lock (stateLock)
            {
                if (disposed) return;

                if (prestartRecorder is not null)
                {
                    if (PrestartMatchesLocked(deviceId))
                    {
                        // Taken while stateLock is still held: once currentRecorder points at the
                        // prestart recorder, its live callbacks can publish, and holding this lock
                        // makes them wait until the buffered confirmation and chunks have been
                        // replayed.
                        Monitor.Enter(outboundOrderLock);
                        outboundLockTaken = true;
                        attachment = AttachPrestartLocked(captureId);
                    }
                    else
                    {
                        // A prestart armed for another device is stopped, and the fresh-recorder
                        // path below runs instead.
                        AbandonPrestartLocked(stopGracefully: true);
                    }
                }

                if (attachment is not null)
                {
                    recorder = attachment.Recorder;
                }
                else
                {
                    // Both epochs are set equal so callbacks from the new recorder count as
                    // current until the next stop, cancel or dispose advances audioStartEpoch.
                    audioStartEpoch += 1;
                    pendingStartEpoch = audioStartEpoch;
                    // A new start ends any tail still flushing from an earlier stop; that capture
                    // is marked Superseded.
                    SupersedeFlushingRecorderLocked();

                    var oldRecorder = currentRecorder;
                    var oldCaptureId = currentCaptureId;
                    recorder = recorderFactory();
                    currentRecorder = recorder;
                    currentCaptureId = captureId;

                    if (oldRecorder is not null)
                    {
                        RecordIncompleteCaptureLocked(oldCaptureId, NativeAudioStopReason.Superseded);
                        BeginCleanupLocked(oldRecorder, stopGracefully: false);
                    }
                }
            }

            if (attachment is not null)
            {
                // Published while outboundOrderLock is held but after stateLock is released, so
                // the replay is not done inside stateLock.
                attachResult = PublishPrestartAttachment(attachment);
            }
        }
        finally
        {
            if (outboundLockTaken) Monitor.Exit(outboundOrderLock);
        }

        if (attachment is not null)
        {
            if (attachResult is { } result)
            {
                // Recorded only after outboundOrderLock is released, because RecordDeliveryFailure
                // takes stateLock.
                RecordDeliveryFailure(attachment.Recorder, result);
            }

            return;
        }

        // Fire-and-forget; a failed start is logged and passed to the error callback, which
        // publishes an AudioError only if this recorder is still current.
        _ = RunRecorderOperationAsync(
            recorder,
            () => recorder.StartRecordingAsync(deviceId, this, false),
            "start");
    }

    /// <summary>
    /// Disabling abandons any armed prestart at once; enabling only stores the preference, and
    /// BeginPrestart or WarmUpConfiguredDevice act on it later.
    /// </summary>
    internal void ConfigurePrestart(bool enabled, string deviceId)
    {
        lock (stateLock)
        {
            prestartEnabled = enabled;
            prestartPreferredDeviceId = deviceId;
            if (!enabled) AbandonPrestartLocked(stopGracefully: true);
        }
    }

    /// <summary>
    /// Starts a background warm-up of the preferred device at most once per distinct device value;
    /// a null id and an empty id count as the same device, and nothing runs while a capture or a
    /// prestart is active.
    /// </summary>
    internal void WarmUpConfiguredDevice()
    {
        string deviceId;
        lock (stateLock)
        {
            if (disposed || !prestartEnabled || warmUpInFlight
                || currentRecorder is not null || prestartRecorder is not null) return;

            deviceId = prestartPreferredDeviceId;
            if (lastWarmUpDeviceId == (deviceId ?? string.Empty)) return;

            warmUpInFlight = true;
            lastWarmUpDeviceId = deviceId ?? string.Empty;
        }

        _ = WarmUpAsync(deviceId);
    }

    /// <summary>
    /// The warm-up recorder never becomes current, prestart or flushing, so all its callbacks are
    /// dropped; it is always stopped gracefully afterwards, or disposed directly if the session has
    /// been disposed meanwhile.
    /// </summary>
    private async Task WarmUpAsync(string deviceId)
    {
        var deviceLabel = string.IsNullOrEmpty(deviceId) ? "default" : deviceId;
        logger.Info($"Native audio warm-up started (device: {deviceLabel})");
        var stopwatch = Stopwatch.StartNew();
        var recorder = recorderFactory();
        try
        {
            await recorder.StartRecordingAsync(deviceId, this, isWarmUp: true);
            logger.Info($"Native audio warm-up completed in {stopwatch.ElapsedMilliseconds} ms (device: {deviceLabel})");
        }
        catch (Exception e)
        {
            logger.Warning($"Native audio warm-up failed: {e.Message}");
        }
        finally
        {
            lock (stateLock)
            {
                warmUpInFlight = false;
                if (disposed)
                {
                    _ = DisposeRecorderAsync(recorder);
                }
                else
                {
                    BeginCleanupLocked(recorder, stopGracefully: true);
                }
            }

            // Runs again after the flag is cleared so a preferred device changed during this
            // warm-up is warmed next; the same device is skipped by the lastWarmUpDeviceId check.
            WarmUpConfiguredDevice();
        }
    }

    /// <summary>
    /// Arms a prestart recorder on the preferred device and returns its generation, or null when
    /// prestart is disabled, the session is disposed, or a capture or prestart already exists.
    /// </summary>
    internal long? BeginPrestart()
    {
        IWindowsAudioRecorder recorder;
        string deviceId;
        long generation;
        lock (stateLock)
        {
            if (disposed || !prestartEnabled || currentRecorder is not null || prestartRecorder is not null)
            {
                return null;
            }

            recorder = recorderFactory();
            prestartRecorder = recorder;
            deviceId = prestartPreferredDeviceId;
            prestartRequestedDeviceId = deviceId;
            prestartConfirmedDeviceId = null;
            prestartConfirmedDeviceName = null;
            prestartChunks.Clear();
            generation = ++prestartGeneration;
        }

        _ = RunPrestartAsync(recorder, deviceId);
        // The returned generation lets this timer and callers of AbandonPrestart act only on this
        // prestart and not on a later one.
        _ = ExpirePrestartAfterTimeoutAsync(recorder, generation);
        return generation;
    }

    /// <summary>
    /// Without a generation the armed prestart is always abandoned; with one, only when it is still
    /// that generation.
    /// </summary>
    internal void AbandonPrestart(long? expectedGeneration = null)
    {
        lock (stateLock)
        {
            if (expectedGeneration.HasValue && prestartGeneration != expectedGeneration.Value)
            {
                return;
            }
            AbandonPrestartLocked(stopGracefully: true);
        }
    }

    private async Task RunPrestartAsync(
        IWindowsAudioRecorder recorder,
        string deviceId)
    {
        try
        {
            await recorder.StartRecordingAsync(deviceId, this, false);
        }
        catch (Exception e)
        {
            logger.Error("Native audio prestart failed:", e);
            lock (stateLock)
            {
                // Only this prestart is abandoned. If it was replaced, the failure does not touch
                // the newer state.
                if (ReferenceEquals(prestartRecorder, recorder))
                {
                    AbandonPrestartLocked(stopGracefully: false);
                    return;
                }
            }
            // Once attached, the recorder serves a capture, whose host gets the failed start as
            // an audio error, as with a recorder started by Start.
            AudioRecorderDidEncounterError(recorder, WindowsAudioCaptureError.FromException(e));
        }
    }

    private async Task ExpirePrestartAfterTimeoutAsync(
        IWindowsAudioRecorder recorder,
        long generation)
    {
        // If Start has not attached the prestart within the delay (2000 ms by default), it is
        // stopped gracefully; attach or abandon advances the generation first, so this check then
        // fails.
        await Task.Delay(PrestartAttachTimeoutMs);
        lock (stateLock)
        {
            if (prestartGeneration == generation && ReferenceEquals(prestartRecorder, recorder))
            {
                AbandonPrestartLocked(stopGracefully: true);
            }
        }
    }

    /// <summary>
    /// Clears all prestart state, including buffered chunks, and hands the recorder to cleanup;
    /// stopping gracefully does not route any tail, because the recorder is neither current nor
    /// flushing.
    /// </summary>
    private void AbandonPrestartLocked(bool stopGracefully)
    {
        var recorder = prestartRecorder;
        if (recorder is null) return;

        prestartRecorder = null;
        prestartRequestedDeviceId = null;
        prestartConfirmedDeviceId = null;
        prestartConfirmedDeviceName = null;
        prestartChunks.Clear();
        prestartGeneration += 1;
        BeginCleanupLocked(recorder, stopGracefully);
    }

    /// <summary>
    /// Must be called with stateLock held and a non-null prestartRecorder; it promotes that
    /// recorder to current the same way Start installs a fresh one, then snapshots and clears the
    /// buffered state.
    /// </summary>
    private PrestartAttachment AttachPrestartLocked(string captureId)
    {
        var recorder = prestartRecorder;
        prestartRecorder = null;
        prestartGeneration += 1;
        audioStartEpoch += 1;
        pendingStartEpoch = audioStartEpoch;
        SupersedeFlushingRecorderLocked();

        var oldRecorder = currentRecorder;
        var oldCaptureId = currentCaptureId;
        currentRecorder = recorder;
        currentCaptureId = captureId;
        if (oldRecorder is not null)
        {
            RecordIncompleteCaptureLocked(oldCaptureId, NativeAudioStopReason.Superseded);
            BeginCleanupLocked(oldRecorder, stopGracefully: false);
        }

        var result = new PrestartAttachment(
            recorder,
            captureId,
            prestartConfirmedDeviceId,
            prestartConfirmedDeviceName,
            prestartChunks.ToArray());

        prestartChunks.Clear();
        prestartRequestedDeviceId = null;
        prestartConfirmedDeviceId = null;
        prestartConfirmedDeviceName = null;

        return result;
    }

    /// <summary>
    /// Returns null on full success or when there is nothing to replay, otherwise the first failing
    /// result, and stops publishing at that message. With no confirmed device nothing is replayed,
    /// buffered chunks included; the recorder's later start callback then publishes the
    /// confirmation as the current recorder.
    /// </summary>
    private MessagePublishResult? PublishPrestartAttachment(PrestartAttachment attachment)
    {
        MessagePublishResult result;

        if (attachment.ConfirmedDeviceId is null) return null;

        result = TryPublishMessage(
            Message.Create(
                MessageType.AudioDeviceConfirmed,
                new AudioDeviceConfirmedPayload(
                    attachment.ConfirmedDeviceId,
                    attachment.ConfirmedDeviceName ?? string.Empty,
                    attachment.CaptureId)));
        if (result != MessagePublishResult.Success) return result;

        foreach (var (data, chunkDurationMs) in attachment.Chunks)
        {
            result = TryPublishMessage(CreateAudioChunkMessage(data, chunkDurationMs, attachment.CaptureId));
            if (result != MessagePublishResult.Success) return result;
        }

        return null;
    }

    /// <summary>
    /// Two default intents always match. Otherwise, with DefaultDevicePrefix + "mic1" requested and
    /// "mic1" armed and unconfirmed, both normalise to "mic1" and match; a device confirmed by the
    /// recorder takes priority over the armed request.
    /// </summary>
    private bool PrestartMatchesLocked(string requestedDeviceId)
    {
        var requestedDefault = IsDefaultDeviceIntent(requestedDeviceId);
        var armedDefault = IsDefaultDeviceIntent(prestartRequestedDeviceId);
        if (requestedDefault && armedDefault) return true;

        var requested = NormalizeDeviceIntent(requestedDeviceId);
        var armed = prestartConfirmedDeviceId ?? NormalizeDeviceIntent(prestartRequestedDeviceId);
        return requested is not null && armed is not null
            && string.Equals(requested, armed, StringComparison.Ordinal);
    }

    private static bool IsDefaultDeviceIntent(string deviceId) =>
        string.IsNullOrWhiteSpace(deviceId)
        || deviceId.StartsWith(WindowsAudioDeviceResolver.DefaultDevicePrefix, StringComparison.Ordinal);

    /// <summary>
    /// Returns null for blank input and strips DefaultDevicePrefix when present, so a
    /// default-prefixed id compares by the part after the prefix.
    /// </summary>
    private static string NormalizeDeviceIntent(string deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId)) return null;
        return deviceId.StartsWith(WindowsAudioDeviceResolver.DefaultDevicePrefix, StringComparison.Ordinal)
            ? deviceId[WindowsAudioDeviceResolver.DefaultDevicePrefix.Length..]
            : deviceId;
    }

    /// <summary>
    /// Gracefully stops the capture and waits until its tail has been delivered and the recorder
    /// disposed. When expectedCaptureId is given and names a capture that is not the active one, it
    /// reports without touching the active recorder.
    /// </summary>
    internal async Task<NativeAudioSessionStopResult> StopWithResult(
        string expectedCaptureId,
        long? connectionGeneration = null)
    {
        var stoppedCaptureId = expectedCaptureId;
        RecorderCleanup cleanup;
        lock (stopRouteLock)
        {
            lock (stateLock)
            {
                // After disposal only remembered outcomes can be reported; every recorder has
                // already been cancelled.
                if (disposed)
                {
                    if (expectedCaptureId is not null
                        && incompleteCaptureOutcomes.TryGetValue(expectedCaptureId, out var outcome))
                    {
                        return StopResult(NativeAudioStopStatus.Incomplete, expectedCaptureId, outcome, connectionGeneration);
                    }
                    return StopResult(NativeAudioStopStatus.NotRecording, expectedCaptureId, null, connectionGeneration);
                }

                // Another capture is current, so the expected one must have been replaced; the
                // current recorder is left alone.
                if (expectedCaptureId is not null && currentRecorder is not null
                    && !string.Equals(currentCaptureId, expectedCaptureId, StringComparison.Ordinal))
                {
                    return StopResult(
                        NativeAudioStopStatus.Incomplete,
                        expectedCaptureId,
                        NativeAudioStopReason.Superseded,
                        connectionGeneration);
                }
                if (expectedCaptureId is not null
                    && currentRecorder is null
                    && flushingRecorder is not null
                    && !string.Equals(flushingCaptureId, expectedCaptureId, StringComparison.Ordinal))
                {
                    return StopResult(
                        NativeAudioStopStatus.Incomplete,
                        expectedCaptureId,
                        NativeAudioStopReason.Superseded,
                        connectionGeneration);
                }
                // Nothing active: a remembered reason gives Incomplete, and an unknown id gives
                // NotRecording.
                if (expectedCaptureId is not null && currentRecorder is null && flushingRecorder is null)
                {
                    return incompleteCaptureOutcomes.TryGetValue(
                        expectedCaptureId,
                        out var recordedReason)
                        ? StopResult(NativeAudioStopStatus.Incomplete, expectedCaptureId, recordedReason, connectionGeneration)
                        : StopResult(NativeAudioStopStatus.NotRecording, expectedCaptureId, null, connectionGeneration);
                }

                AbandonPrestartLocked(stopGracefully: true);
                audioStartEpoch += 1;
                var recorder = currentRecorder;
                if (recorder is null)
                {
                    // A stop for a capture already flushing joins that cleanup; the result then
                    // carries the earlier stop's connection generation, not the one passed here.
                    if (flushingRecorder is not null
                        && cleanupTasks.TryGetValue(flushingRecorder, out cleanup))
                    {
                        stoppedCaptureId = flushingCaptureId;
                    }
                    else
                    {
                        return StopResult(NativeAudioStopStatus.NotRecording, expectedCaptureId, null, connectionGeneration);
                    }
                }
                else
                {
                    currentRecorder = null;
                    stoppedCaptureId = currentCaptureId;
                    currentCaptureId = null;
                    // The stopped recorder becomes the flushing recorder so chunks it still
                    // delivers are published under its capture id until cleanup finishes.
                    flushingRecorder = recorder;
                    flushingCaptureId = stoppedCaptureId;
                    cleanup = BeginCleanupLocked(recorder, stopGracefully: true, connectionGeneration);
                }
            }
        }

        // Never throws; the task's result is the stop or disposal exception, or null.
        var failure = await cleanup.Task;
        var incompleteReason = GetIncompleteReason(cleanup, failure);
        return incompleteReason is null
            ? StopResult(NativeAudioStopStatus.Flushed, stoppedCaptureId, null, cleanup.ConnectionGeneration)
            : StopResult(NativeAudioStopStatus.Incomplete, stoppedCaptureId, incompleteReason, cleanup.ConnectionGeneration);
    }

    /// <summary>
    /// Priority order: superseded tail, then the first delivery failure, then the exception type.
    /// The switch arms are tried top to bottom, so the first matching exception type decides the
    /// reason.
    /// </summary>
    private static NativeAudioStopReason? GetIncompleteReason(
        RecorderCleanup cleanup,
        Exception failure)
    {
        if (cleanup.TailDeliverySuperseded) return NativeAudioStopReason.Superseded;
        if (cleanup.DeliveryFailureReason is { } deliveryFailure) return deliveryFailure;
        return failure switch
        {
            null => null,
            NativeAudioDeliveryTimeoutException => NativeAudioStopReason.DeliveryTimeout,
            TimeoutException => NativeAudioStopReason.CaptureTimeout,
            _ => NativeAudioStopReason.CaptureError
        };
    }

    private static NativeAudioSessionStopResult StopResult(
        NativeAudioStopStatus status,
        string captureId,
        NativeAudioStopReason? reason,
        long? connectionGeneration) =>
        new(status, captureId, reason, connectionGeneration);

    /// <summary>
    /// Ends the flushing tail: its capture is recorded as Superseded, its cleanup is flagged so the
    /// waiting stop also reports Superseded even if the flush succeeds, and later tail chunks are
    /// dropped.
    /// </summary>
    private void SupersedeFlushingRecorderLocked()
    {
        RecordIncompleteCaptureLocked(flushingCaptureId, NativeAudioStopReason.Superseded);
        if (flushingRecorder is not null
            && cleanupTasks.TryGetValue(flushingRecorder, out var cleanup))
        {
            cleanup.TailDeliverySuperseded = true;
        }
        flushingRecorder = null;
        flushingCaptureId = null;
    }

    /// <summary>
    /// A null id is ignored. A repeated id only updates its reason and keeps its place in the
    /// eviction order; a new id that pushes the count past 32 evicts the oldest id.
    /// </summary>
    private void RecordIncompleteCaptureLocked(
        string captureId,
        NativeAudioStopReason reason = NativeAudioStopReason.Superseded)
    {
        if (captureId is null) return;
        if (!incompleteCaptureOutcomes.TryAdd(captureId, reason))
        {
            incompleteCaptureOutcomes[captureId] = reason;
            return;
        }

        incompleteCaptureOrder.Enqueue(captureId);
        while (incompleteCaptureOrder.Count > MaxIncompleteCaptureOutcomes)
        {
            incompleteCaptureOutcomes.Remove(incompleteCaptureOrder.Dequeue());
        }
    }

    /// <summary>
    /// Drops prestart, flushing tail and current capture without waiting; the current recorder is
    /// cancelled rather than stopped, and its capture is remembered as Superseded.
    /// </summary>
    internal void Cancel()
    {
        lock (stateLock)
        {
            if (disposed) return;

            AbandonPrestartLocked(stopGracefully: true);
            audioStartEpoch += 1;
            SupersedeFlushingRecorderLocked();
            var recorder = currentRecorder;
            RecordIncompleteCaptureLocked(currentCaptureId, NativeAudioStopReason.Superseded);
            currentRecorder = null;
            currentCaptureId = null;
            if (recorder is not null)
            {
                BeginCleanupLocked(recorder, stopGracefully: false);
            }
        }
    }

    /// <summary>
    /// Acts only on the current recorder, and only when expectedCaptureId is null or matches the
    /// current capture; prestart and flushing recorders are never switched.
    /// </summary>
    internal void SwitchDevice(string deviceId, string expectedCaptureId = null)
    {
        IWindowsAudioRecorder recorder;
        lock (stateLock)
        {
            recorder = disposed
                || expectedCaptureId is not null
                    && !string.Equals(currentCaptureId, expectedCaptureId, StringComparison.Ordinal)
                ? null
                : currentRecorder;
        }

        if (recorder is not null)
        {
            _ = RunRecorderOperationAsync(
                recorder,
                () => recorder.SwitchDeviceAsync(deviceId),
                "switch device");
        }
    }

    public void AudioRecorderDidStart(
        IWindowsAudioRecorder recorder,
        string deviceId,
        string deviceName)
    {
        string captureId;
        lock (stateLock)
        {
            // Prestart confirmations are stored, not published; attach replays them or
            // PrestartMatchesLocked uses them.
            if (ReferenceEquals(prestartRecorder, recorder))
            {
                prestartConfirmedDeviceId = deviceId;
                prestartConfirmedDeviceName = deviceName;
                return;
            }
            if (disposed
                || !ReferenceEquals(currentRecorder, recorder)
                || pendingStartEpoch != audioStartEpoch)
            {
                return;
            }
            captureId = currentCaptureId;
        }
        SendMessageOrdered(
            recorder,
            Message.Create(
                MessageType.AudioDeviceConfirmed,
                new AudioDeviceConfirmedPayload(deviceId, deviceName, captureId)));
    }

    public void AudioRecorderDidReceiveAudioChunk(
        IWindowsAudioRecorder recorder,
        byte[] data,
        double chunkDurationMs)
    {
        string captureId;
        lock (stateLock)
        {
            // Prestart chunks are buffered in arrival order; once more than
            // PrestartMaxBufferedChunks are held the prestart is abandoned and the buffer is
            // discarded.
            if (ReferenceEquals(prestartRecorder, recorder))
            {
                prestartChunks.Add((data, chunkDurationMs));
                if (prestartChunks.Count > PrestartMaxBufferedChunks)
                    AbandonPrestartLocked(stopGracefully: true);
                return;
            }

            var isCurrentCapture = ReferenceEquals(currentRecorder, recorder)
                && pendingStartEpoch == audioStartEpoch;
            // Chunks from a flushing recorder are still published, tagged with the stopped
            // capture's id.
            var isTailCapture = ReferenceEquals(flushingRecorder, recorder);
            if (disposed || (!isCurrentCapture && !isTailCapture)) return;
            captureId = isCurrentCapture ? currentCaptureId : flushingCaptureId;
        }
        SendMessageOrdered(
            recorder,
            CreateAudioChunkMessage(data, chunkDurationMs, captureId));
    }


    public void AudioRecorderDidEncounterError(
        IWindowsAudioRecorder recorder,
        WindowsAudioCaptureError error)
    {
        string captureId;
        lock (stateLock)
        {
            // A prestart error publishes nothing; the prestart is cancelled and a later Start
            // creates a fresh recorder.
            if (ReferenceEquals(prestartRecorder, recorder))
            {
                logger.Warning($"Native audio prestart error: {error.Error}");
                AbandonPrestartLocked(stopGracefully: false);
                return;
            }
            if (disposed
                || !ReferenceEquals(currentRecorder, recorder)
                || pendingStartEpoch != audioStartEpoch)
            {
                return;
            }
            captureId = currentCaptureId;
        }
        SendMessageOrdered(
            recorder,
            Message.Create(
                MessageType.AudioError,
                new AudioErrorPayload(
                    error.Error,
                    error.IsFatal,
                    error.Code,
                    captureId,
                    error.HResult)));
    }

    public void AudioRecorderDeviceDidChange(IWindowsAudioRecorder recorder, string deviceId)
    {
        string captureId;
        lock (stateLock)
        {
            // Only the device id is updated; the confirmed name from the start callback is kept.
            if (ReferenceEquals(prestartRecorder, recorder))
            {
                prestartConfirmedDeviceId = deviceId;
                return;
            }
            if (disposed
                || !ReferenceEquals(currentRecorder, recorder)
                || pendingStartEpoch != audioStartEpoch)
            {
                return;
            }
            captureId = currentCaptureId;
        }
        SendMessageOrdered(
            recorder,
            Message.Create(
                MessageType.AudioDeviceChanged,
                new AudioDeviceChangedPayload(deviceId, captureId)));
    }

    /// <summary>
    /// Idempotent per recorder: a second call returns the existing cleanup, so its stop mode and
    /// connection generation come from the first call.
    /// </summary>
    private RecorderCleanup BeginCleanupLocked(
        IWindowsAudioRecorder recorder,
        bool stopGracefully,
        long? connectionGeneration = null)
    {
        if (cleanupTasks.TryGetValue(recorder, out var existing)) return existing;

        var cleanup = new RecorderCleanup { ConnectionGeneration = connectionGeneration };
        // A failure recorded while the recorder was still live becomes the cleanup's delivery
        // failure reason.
        if (pendingDeliveryFailures.Remove(recorder, out var pendingFailure))
        {
            cleanup.DeliveryFailureReason = pendingFailure;
        }
        cleanupTasks.Add(recorder, cleanup);
        _ = CleanupRecorderAsync(recorder, stopGracefully, cleanup);
        return cleanup;
    }

    private async Task CleanupRecorderAsync(
        IWindowsAudioRecorder recorder,
        bool stopGracefully,
        RecorderCleanup cleanup)
    {
        // Yielding means StopRecordingAsync or CancelRecordingAsync never runs on the caller's
        // thread while it still holds stateLock.
        await Task.Yield();
        Exception operationFailure = null;
        try
        {
            try
            {
                if (stopGracefully)
                {
                    await recorder.StopRecordingAsync();
                }
                else
                {
                    await recorder.CancelRecordingAsync();
                }
            }
            catch (Exception error)
            {
                operationFailure = error;
                if (stopGracefully)
                {
                    // A failed graceful stop is logged and passed to the error callback, which
                    // publishes only if the recorder still counts as current.
                    HandleRecorderOperationError(recorder, "stop", error);
                }
                else
                {
                    logger.Error("Failed to cancel native audio recorder:", error);
                }
            }
        }
        finally
        {
            // Disposal runs whether or not the stop succeeded; its failure counts toward the
            // outcome only for a graceful stop that did not already fail.
            var disposeFailure = await DisposeRecorderAsync(recorder);

            if (stopGracefully && operationFailure is null)
            {
                operationFailure = disposeFailure;
            }

            lock (stateLock)
            {
                // Only graceful stops release current or flushing references here and record a
                // reason; a cancelled recorder's references were already cleared by its caller.
                if (stopGracefully)
                {
                    string incompleteCaptureId = null;
                    if (ReferenceEquals(flushingRecorder, recorder))
                    {
                        incompleteCaptureId = flushingCaptureId;
                        flushingRecorder = null;
                        flushingCaptureId = null;
                    }
                    if (ReferenceEquals(currentRecorder, recorder))
                    {
                        incompleteCaptureId ??= currentCaptureId;
                        currentRecorder = null;
                        currentCaptureId = null;
                    }
                    if (GetIncompleteReason(cleanup, operationFailure) is { } reason)
                    {
                        RecordIncompleteCaptureLocked(incompleteCaptureId, reason);
                    }
                }
                // Removed before completion so a waiter that resumes never sees this recorder
                // still listed as cleaning up.
                cleanupTasks.Remove(recorder);
                cleanup.Complete(operationFailure);
            }
        }
    }

    private async Task RunRecorderOperationAsync(
        IWindowsAudioRecorder recorder,
        Func<Task> operation,
        string operationName)
    {
        try
        {
            await operation();
        }
        catch (Exception error)
        {
            HandleRecorderOperationError(recorder, operationName, error);
        }
    }

    private void HandleRecorderOperationError(
        IWindowsAudioRecorder recorder,
        string operationName,
        Exception exception)
    {
        logger.Error($"Native audio {operationName} failed:", exception);
        AudioRecorderDidEncounterError(recorder, WindowsAudioCaptureError.FromException(exception));
    }

    private async Task<Exception> DisposeRecorderAsync(IWindowsAudioRecorder recorder)
    {
        try
        {
            await recorder.DisposeAsync();
            return null;
        }
        catch (Exception e)
        {
            logger.Error("Failed to dispose native audio recorder:", e);
            return e;
        }
    }

    /// <summary>
    /// A throwing publisher is treated as Disconnected, which RecordDeliveryFailure maps to
    /// TransportDisconnected.
    /// </summary>
    private MessagePublishResult TryPublishMessage(Message message, long? expectedConnectionGeneration = null)
    {
        try
        {
            return publishMessage(message, expectedConnectionGeneration);
        }
        catch (Exception e)
        {
            logger.Error("Failed to send native audio message:", e);
            return MessagePublishResult.Disconnected;
        }
    }

    /// <summary>
    /// Messages from a recorder that is being stopped carry the connection generation given to that
    /// stop; other messages are published unbound.
    /// </summary>
    private void SendMessageOrdered(IWindowsAudioRecorder recorder, Message message)
    {
        MessagePublishResult result;
        lock (stopRouteLock)
        {
            long? generation;
            lock (stateLock)
            {
                generation = cleanupTasks.TryGetValue(recorder, out var cleanup)
                    ? cleanup.ConnectionGeneration
                    : null;
            }

            lock (outboundOrderLock)
            {
                result = TryPublishMessage(message, generation);
            }
        }
        if (result != MessagePublishResult.Success) RecordDeliveryFailure(recorder, result);
    }

    private void RecordDeliveryFailure(
        IWindowsAudioRecorder recorder,
        MessagePublishResult result)
    {
        // Every failure other than Backpressured, including Disconnected, maps to
        // TransportDisconnected. Only the first failure per recorder is kept.
        var reason = result == MessagePublishResult.Backpressured
            ? NativeAudioStopReason.DeliveryBackpressure
            : NativeAudioStopReason.TransportDisconnected;
        var shouldLog = false;
        lock (stateLock)
        {
            if (cleanupTasks.TryGetValue(recorder, out var cleanup))
            {
                if (cleanup.DeliveryFailureReason is null)
                {
                    cleanup.DeliveryFailureReason = reason;
                    shouldLog = true;
                }
            }
            else if (ReferenceEquals(currentRecorder, recorder)
                || ReferenceEquals(flushingRecorder, recorder)
                || ReferenceEquals(prestartRecorder, recorder))
            {
                if (!pendingDeliveryFailures.ContainsKey(recorder))
                {
                    pendingDeliveryFailures.Add(recorder, reason);
                    shouldLog = true;
                }
            }
        }

        if (shouldLog) logger.Warning($"Native audio delivery failed: {result}");
    }

    /// <summary>
    /// Raw bytes are Base64-encoded, and the format fields come from
    /// WindowsAudioRecorder.SampleRate and Channels, not from the recorder that produced the chunk.
    /// </summary>
    private static Message CreateAudioChunkMessage(
        byte[] data,
        double chunkDurationMs,
        string captureId) =>
        Message.Create(
            MessageType.AudioChunk,
            new AudioChunkPayload(
                Convert.ToBase64String(data),
                WindowsAudioRecorder.SampleRate,
                WindowsAudioRecorder.Channels,
                chunkDurationMs,
                captureId));

    /// <summary>
    /// Idempotent. Prestart and current recorders are cancelled, while graceful stops already in
    /// progress keep running; the snapshot taken under the lock lets the wait happen outside it.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Task[] cleanupTasksToFinish;
        lock (stateLock)
        {
            if (disposed) return;

            disposed = true;
            AbandonPrestartLocked(stopGracefully: false);
            audioStartEpoch += 1;
            SupersedeFlushingRecorderLocked();
            var recorder = currentRecorder;
            RecordIncompleteCaptureLocked(currentCaptureId, NativeAudioStopReason.Superseded);
            currentRecorder = null;
            currentCaptureId = null;
            if (recorder is not null)
            {
                BeginCleanupLocked(recorder, stopGracefully: false);
            }
            cleanupTasksToFinish = cleanupTasks.Values.Select(cleanup => cleanup.Task).ToArray();
        }
        await Task.WhenAll(cleanupTasksToFinish);
    }

    /// <summary>
    /// Shared between the cleanup task, the stop awaiting it and delivery-failure recording; its
    /// fields are written under stateLock.
    /// </summary>
    private sealed class RecorderCleanup
    {
        /// <summary>
        /// Continuations run asynchronously, so awaiting stops do not resume inline while Complete
        /// is called under stateLock.
        /// </summary>
        private readonly TaskCompletionSource<Exception> completion =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        internal Task<Exception> Task => completion.Task;
        internal bool TailDeliverySuperseded { get; set; }
        internal NativeAudioStopReason? DeliveryFailureReason { get; set; }
        internal long? ConnectionGeneration { get; set; }
        internal void Complete(Exception failure)
        {
            // Never faults; TrySetResult leaves the first result in place if Complete is called
            // again.
            completion.TrySetResult(failure);
        }
    }
}
