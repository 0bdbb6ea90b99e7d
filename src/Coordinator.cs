using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ZenviTro.Keyboard;

public class Coordinator : IKeyboardEventDelegate, IAsyncDisposable
{
    /// <summary>
    /// Upper bound on how long a stop waits for the capture to finish before it is acknowledged as
    /// incomplete. A caller's deadline can only shorten this wait.
    /// </summary>
    private const int NativeAudioStopMaxWaitMs = 1750;
    /// <summary>
    /// Margin kept before the caller's deadline so the acknowledgement can still arrive in time.
    /// With a deadline 1000 ms away, the wait becomes 900 ms.
    /// </summary>
    private const int NativeAudioStopAckHeadroomMs = 100;
    /// <summary>
    /// A device scan that runs longer than this leaves its queued requests unanswered.
    /// </summary>
    private const int NativeAudioDeviceEnumerationTimeoutMs = 8_000;
    /// <summary>
    /// Settings used only by SetupDev, so the bridge can run without the main app sending a
    /// Bootstrap.
    /// </summary>
    private static BridgeConfig devConfig = new BridgeConfig
    {
        Shortcuts = new[] { "ControlRight" },
        LockShortcuts = new[] { "ControlRight+Space" },
        CancelShortcuts = new[] { "Escape" },
        PasteLastShortcuts = new[] { "Control+Shift+ArrowRight" },
        DeepContext = true,
        CorrectionsEnabled = false,
        AvoidClipboardHistory = false,
        MuteBackgroundAudio = true
    };

    private BridgeConfig config;
    private readonly KeyboardManager keyboardManager;
    private readonly MessageBroker messageBroker;
    private readonly ContextGatherer contextGatherer;
    private readonly IChangeApplier changeApplier;
    private readonly SelsaTix logger;
    private readonly WindowsAudioManager audioManager;
    private readonly WindowsNativeAudioSession nativeAudioSession;
    private readonly WindowsMeetingAudioSession meetingAudio;
    private readonly WindowsActiveSpeakerMonitor activeSpeakers;
    private readonly WindowsMeetingMicrophones meetingMicrophones;
    private readonly PttSessionGate pttSession;
    private readonly WnsPushNotificationService wnsPushNotifications;

    public PTTState PTTState => pttSession.State;

    private readonly PostSessionHost postSessionHost;
    private readonly PostSessionMonitor postSession;

    /// <summary>
    /// Context captured at PTT start. HandleInsert consumes it once, to check that a "replace
    /// captured selection" paste still targets the same field. It is cleared on each new PTT and on
    /// disconnect.
    /// </summary>
    private Context pendingPasteContext;
    private const string ReplaceCapturedSelectionMode = "replaceCapturedSelection";
    /// <summary>
    /// Delays before each successive field read after a paste. The reads stop at the first one that
    /// differs from the baseline, so the worst case adds about 500 ms of waiting plus four reads.
    /// </summary>
    private static readonly int[] PasteLandingWaitsMs = new[] { 0, 25, 125, 350 };
    /// <summary>
    /// Passed to pttSession.Stop with each stop.
    /// </summary>
    private static readonly TimeSpan BaseContextFlushTimeout =
        TimeSpan.FromMilliseconds(450);
    private ForegroundAppMonitor foregroundApps;
    private GlobalMouseHook postOnboardingSpotlightClickHook;
    /// <summary>
    /// Request ids waiting on the device scan that is in flight. Null means no scan is running.
    /// Guarded by nativeAudioDeviceRequestsLock.
    /// </summary>
    private List<string> pendingNativeAudioDeviceRequests;
    private readonly object nativeAudioDeviceRequestsLock = new();
    private bool isBootstrapped;
    private bool isBrokerInitialized;
    private bool meetingRecording;
    private bool _disposed;

    /// <summary>
    /// Construction order matters here. The broker must exist before the audio, meeting and
    /// notification services, because each of them is handed one of its send methods.
    /// </summary>
    public Coordinator()
    {
        logger = SelsaTix.Shared;

        keyboardManager = new KeyboardManager(null);

        contextGatherer = new ContextGatherer();

        changeApplier = new PasteChangeApplier(() => contextGatherer.GetSubmitContext());
        audioManager = new WindowsAudioManager();
        pttSession = new PttSessionGate(HandlePttStateChanged);
        // An environment override lets several bridges, or a test harness, use separate pipes. A
        // null or empty value falls back to the default name.
        var pipeName = Environment.GetEnvironmentVariable("AQUA_BRIDGE_PIPE_NAME");
        var transport = new NamedPipeTransport(
            string.IsNullOrEmpty(pipeName) ? "aqua-bridge-pipe" : pipeName
        );
        messageBroker = new MessageBroker(transport);
        meetingAudio = new WindowsMeetingAudioSession(messageBroker.SendMessage);
        activeSpeakers = new WindowsActiveSpeakerMonitor(messageBroker.TrySendMessage);
        meetingMicrophones = new WindowsMeetingMicrophones(messageBroker.SendMessage);
        nativeAudioSession = new WindowsNativeAudioSession(messageBroker.TrySendMessage);
        wnsPushNotifications = new WnsPushNotificationService(
            messageBroker.TrySendMessage,
            () => pttSession.State is PTTState.Active or PTTState.Locked);

        postSessionHost = new PostSessionHost();
        postSession = new PostSessionMonitor(postSessionHost, result =>
            messageBroker.TrySendMessage(
                Message.Create(MessageType.PostSessionTelemetry, result)));

        // Hooks are wired here, but messages only flow after Initialize.
        Setup();
    }

    // Dev convenience: emulate a Bootstrap message so the bridge runs standalone.
    public async void SetupDev()
    {
        // Marked bootstrapped only after keyboard monitoring has been set up for the dev config.
        await HandleConfigurationChange(devConfig);
        isBootstrapped = true;
    }

    /// <summary>
    /// Each hook on UIThreadService may be absent. Its event is then simply never subscribed.
    /// </summary>
    void Setup()
    {
        keyboardManager.Delegate = this;

        // Each ordinary key is recorded by an open post-session watch; Enter starts its send check.
        keyboardManager.UserKeyDown += (key, alt) =>
        {
            if (postSession.IsWatching) postSession.KeyDown(PostSessionKeys.EventOf(key, alt));
        };

        // Each click is recorded by an open post-session watch.
        var mouseHook = UIThreadService.Instance.MouseHook;
        if (mouseHook is not null)
            mouseHook.ButtonDown += (_, _) => postSession.Click();

        var speechMikes = UIThreadService.Instance.SpeechMikes;
        if (speechMikes is not null)
            speechMikes.Connected += (_, _) => SendSpeechMikeConnected();

        var foreground = UIThreadService.Instance.ForegroundHook;
        if (foreground is not null)
            foreground.Changed += (processId) =>
            {
                // Ignore foreground changes into Aqua itself.
                if (processId != config?.AppProcessId)
                    postSession.ForegroundChanged(processId);
            };
    }

    /// <summary>
    /// The handlers are registered before the broker starts, so that no early message arrives
    /// without a handler. A failure here is logged and not rethrown; one before the broker has
    /// started leaves isBrokerInitialized false, and StartPTT then refuses to run.
    /// </summary>
    public async Task Initialize()
    {
        try
        {
            messageBroker.SetDisconnectHandler(HandleClientDisconnected);
            SubscribeToMessages();

            await messageBroker.Initialize();
            // StartPTT checks this flag.
            isBrokerInitialized = true;

            // The foreground monitor is created and started on the UI thread.
            await UIThreadService.Instance.InvokeAsync(() =>
            {
                foregroundApps = new ForegroundAppMonitor();
                foregroundApps.Changed += SendFrontApp;
                foregroundApps.Start();
            });

        }
        catch (Exception ex)
        {
            logger.Error("Failed to initialize message broker:", ex);
        }
    }

    void SubscribeToMessages()
    {
        messageBroker.SetMessageHandler(HandleMessage);
    }

    /// <summary>
    /// Messages are handled one at a time. Anything slow has to be detached, or it delays every
    /// message queued behind it. connectionGeneration ties replies to the connection that asked, so
    /// a reply to a dropped client can be refused by the transport.
    /// </summary>
    private async Task HandleMessage(Message message, long connectionGeneration)
    {
        switch (message.Type)
        {
            case MessageType.StartMeetingSystemAudioCapture:
                {
                    var request = message.GetPayload<MeetingAudioRequest>();
                    if (request != null)
                    {
                        // Meeting capture records system audio, so any dictation mute is lifted
                        // first.
                        audioManager.Unmute();
                        meetingAudio.Start(request.RequestId);
                    }
                    break;
                }

            case MessageType.StopMeetingSystemAudioCapture:
                {
                    var request = message.GetPayload<MeetingAudioRequest>();
                    if (request != null)
                    {
                        meetingAudio.Stop(request.RequestId);
                    }
                    break;
                }

            case MessageType.StartActiveSpeakerMonitor:
                {
                    var request = message.GetPayload<ActiveSpeakerRequest>();
                    // An empty or missing request id is ignored.
                    if (request?.RequestId is { Length: > 0 })
                    {
                        activeSpeakers.Start(request, connectionGeneration);
                    }
                    break;
                }

            case MessageType.StopActiveSpeakerMonitor:
                {
                    var request = message.GetPayload<MeetingAudioRequest>();
                    if (request?.RequestId is { Length: > 0 })
                    {
                        activeSpeakers.Stop(request.RequestId);
                    }
                    break;
                }

            case MessageType.GetSystemAudioRecordingPermission:
                // Windows has no macOS-style must-ask system-audio permission, so
                // no user choice or setting is required.
                messageBroker.SendMessage(Message.Create(
                    MessageType.SystemAudioRecordingPermission,
                    new { status = "granted" },
                    message.Id));
                break;

            case MessageType.GetActiveCallMicrophones:
                // Runs detached so it can't stall this handler's sequential message queue.
                _ = RespondWithMeetingMicrophonesAsync(message.Id, connectionGeneration);
                break;

            case MessageType.PenKeys:
                {
                    var payload = message.GetPayload<PenKeysPayload>();
                    if (payload != null)
                    {
                        keyboardManager.SetPenKeyCapture(payload.Active);
                    }
                    break;
                }

            case MessageType.PenWindows:
                messageBroker.TrySendMessage(
                    Message.Create(MessageType.PenWindowsResult, PenWindows.List(),
                        message.Id),
                    connectionGeneration);
                break;

            case MessageType.SetClipboardImages:
                {
                    var payload = message.GetPayload<PenClipboardPayload>();
                    // The payload needs at least one image. Otherwise the ack reports failure
                    // without touching the clipboard.
                    var success = payload?.Images is { Length: > 0 }
                        && await changeApplier.CopyImagesToClipboard(payload.Images, payload.Text);
                    messageBroker.TrySendMessage(
                        Message.Create(MessageType.SetClipboardImagesAck,
                            new { success }, message.Id),
                        connectionGeneration);
                    break;
                }

            case MessageType.Paste:
                {
                    PastePayload payload;

                    // Paste accepts either a bare JSON string, meaning text only, or a full
                    // PastePayload object.
                    if (message.Payload.HasValue && message.Payload.Value.ValueKind == JsonValueKind.String)
                    {
                        var text = message.GetPayload<string>();
                        payload = text is null ? null : new PastePayload(text);
                    }
                    else
                    {
                        payload = message.GetPayload<PastePayload>();
                    }

                    if (payload != null)
                    {
                        await HandleInsert(payload, message.Id);
                    }

                    break;
                }

            case MessageType.Copy:
                {
                    var text = message.GetPayload<string>();
                    if (text != null)
                    {
                        await HandleCopy(text);
                    }
                    break;
                }

            case MessageType.Bootstrap:
                {
                    var bootstrapPayload = message.GetPayload<BootstrapPayload>();

                    if (bootstrapPayload != null)
                    {
                        // Logs the config received with the bootstrap.
                        Console.WriteLine("Received bootstrap message with config: {0}", bootstrapPayload.Config);
                        await HandleBootstrap(bootstrapPayload);
                    }
                    else
                    {
                        Console.WriteLine("Received bootstrap message with null payload");
                    }
                    break;
                }

            case MessageType.Heartbeat:
                {
                    var heartbeatPayload = message.GetPayload<HeartbeatPayload>();
                    if (heartbeatPayload != null)
                    {
                        HandleHeartbeat(heartbeatPayload);
                    }

                    break;
                }

            case MessageType.PttStartRequest:
                StartPTT();
                break;

            case MessageType.PttStopRequest:
                StopPTT();
                break;

            case MessageType.PttCancelRequest:
                CancelPTT();
                break;

            case MessageType.PttLockRequest:
                LockPTT();
                break;

            case MessageType.GetContext:
                messageBroker.SendMessage(Message.Create(MessageType.ContextUpdate, contextGatherer.GetAppContext(), message.Id));
                break;

            case MessageType.PostOnboardingSpotlightClickMonitorStart:
                await StartPostOnboardingSpotlightClickMonitor();
                break;

            case MessageType.PostOnboardingSpotlightClickMonitorStop:
                await StopPostOnboardingSpotlightClickMonitor();
                break;

            case MessageType.StateSync:
                {
                    var payload = message.GetPayload<StateSyncPayload>();
                    if (payload != null)
                    {
                        HandleStateSync(payload);
                    }
                    break;
                }

            case MessageType.ConfigurationChange:
                Console.WriteLine("Received configuration change");
                var newConfig = message.GetPayload<BridgeConfig>();
                if (newConfig != null)
                {
                    await HandleConfigurationChange(newConfig);
                }
                break;

            case MessageType.IsRecordingShortcut:
                {
                    var payload = message.GetPayload<IsRecordingShortcutPayload>();
                    if (payload != null)
                        keyboardManager.SetIsRecordingShortcut(payload.IsRecording, payload.AnyApp);
                    break;
                }

            case MessageType.OnboardingHotkeyTestMode:
                {
                    var payload = message.GetPayload<OnboardingHotkeyTestModePayload>();
                    if (payload != null)
                        keyboardManager.SetOnboardingHotkeyTestMode(payload.Enabled);
                    break;
                }

            case MessageType.MuteBackgroundAudio:
                // Muting is refused while a meeting is being recorded. It only applies during an
                // active or locked dictation, so a mute request that arrives late cannot silence
                // audio afterwards.
                if (!meetingRecording && !meetingAudio.IsRecording
                    && pttSession.State is PTTState.Active or PTTState.Locked)
                {
                    audioManager.Mute();
                }
                break;

            case MessageType.UnmuteBackgroundAudio:
                HandleUnmute();
                break;

            case MessageType.StartAudioRecording:
                {
                    var payload = message.GetPayload<StartAudioRecordingPayload>();
                    // A missing payload still starts capture, with a null device id and capture
                    // id.
                    nativeAudioSession.Start(payload?.DeviceId, payload?.CaptureId);
                    break;
                }

            case MessageType.StopAudioRecording:
                {
                    var payload = message.GetPayload<StopAudioRecordingPayload>();
                    // Not awaited. The acknowledgement may wait up to NativeAudioStopMaxWaitMs,
                    // and that wait must not block the message loop.
                    AcknowledgeAudioStopAsync(
                        nativeAudioSession.StopWithResult(
                            payload?.CaptureId,
                            connectionGeneration),
                        message.Id,
                        payload,
                        connectionGeneration);
                    break;
                }

            case MessageType.SwitchAudioDevice:
                {
                    var payload = message.GetPayload<SwitchAudioDevicePayload>();
                    if (payload != null)
                        nativeAudioSession.SwitchDevice(
                            payload.DeviceId, payload.CaptureId);
                    break;
                }

            case MessageType.ConfigureNativeAudioPrestart:
                {
                    var payload = message.GetPayload<ConfigureNativeAudioPrestartPayload>();
                    if (payload != null)
                    {
                        nativeAudioSession.ConfigurePrestart(payload.Enabled, payload.DeviceId);
                        // Warms up the configured device straight away, so a later start can begin
                        // sooner.
                        nativeAudioSession.WarmUpConfiguredDevice();
                    }
                    break;
                }

            case MessageType.GetNativeAudioDevices:
                HandleGetNativeAudioDevices(message.Id);
                break;

            default:
                logger.Error($"Unhandled message: {message.Type}");
                break;
        }
    }

    /// <summary>
    /// Mirrors the main app's view of the session onto the bridge.
    /// </summary>
    private void HandleStateSync(StateSyncPayload payload)
    {
        // Meeting state is applied first. A meeting in progress also lifts any dictation mute.
        meetingRecording = payload.MeetingRecording;
        if (meetingRecording)
        {
            HandleUnmute();
        }
        // Read before SyncState, so that the transition from active to inactive can be detected.
        var previousPttState = pttSession.State;
        pttSession.SyncState(payload.PttState);
        var wasActive = previousPttState is PTTState.Active or PTTState.Locked;
        var isActive = payload.PttState is PTTState.Active or PTTState.Locked;
        if (wasActive && !isActive)
        {
            // Defensive only: the normal PTT response restores this immediately.
            HandleUnmute();
            // Only a return to Inactive drops the native capture. Other non-active states leave it
            // alone.
            if (payload.PttState == PTTState.Inactive)
            {
                nativeAudioSession.Cancel();
            }
        }
    }

    /// <summary>
    /// Always produces a result: completed, timed out or failed. The main app therefore always gets
    /// an AudioRecordingStopped reply when the request carries an id.
    /// </summary>
    private async Task AcknowledgeAudioStopAsync(
        Task<NativeAudioSessionStopResult> stopTask,
        string requestId,
        StopAudioRecordingPayload request,
        long connectionGeneration)
    {
        NativeAudioSessionStopResult result;
        try
        {
            // A stop that has already finished is reported as it stands, even if the deadline has
            // passed.
            if (stopTask.IsCompleted)
            {
                result = await stopTask;
            }
            else
            {
                var waitMs = NativeAudioStopMaxWaitMs;
                if (request?.DeadlineUnixMs is { } deadlineMs)
                {
                    // Remaining time minus headroom, kept between 0 and 1750 ms. A deadline 5 s
                    // away gives 1750. A deadline 50 ms away, or one already past, gives 0.
                    waitMs = (int)Math.Clamp(
                        deadlineMs - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                            - NativeAudioStopAckHeadroomMs,
                        0,
                        NativeAudioStopMaxWaitMs);
                }
                // There is no time left to wait, so the stop is reported as a capture timeout
                // without waiting.
                if (waitMs <= 0)
                {
                    throw new TimeoutException();
                }
                // WaitAsync abandons only the wait, not the stop. The stop keeps running after a
                // timeout.
                result = await stopTask.WaitAsync(TimeSpan.FromMilliseconds(waitMs));
            }
        }
        catch (TimeoutException)
        {
            result = new NativeAudioSessionStopResult(
                NativeAudioStopStatus.Incomplete,
                request?.CaptureId,
                NativeAudioStopReason.CaptureTimeout,
                connectionGeneration);
        }
        catch (Exception ex)
        {
            logger.Error("Native audio stop failed:", ex);
            result = new NativeAudioSessionStopResult(
                NativeAudioStopStatus.Incomplete,
                request?.CaptureId,
                NativeAudioStopReason.CaptureError,
                connectionGeneration);
        }

        // The result is still computed without a request id, so that errors are logged, but
        // there is nobody to answer.
        if (requestId == null) return;
        var message = Message.Create(
            MessageType.AudioRecordingStopped,
            new AudioRecordingStoppedPayload(
                result.Status,
                result.CaptureId,
                result.Reason),
            requestId);
        try
        {
            // Sent on the generation carried in the result, so a reply for a connection that is
            // gone can be refused by the transport.
            var published = messageBroker.TrySendMessage(message, result.ConnectionGeneration);
            if (published != MessagePublishResult.Success)
            {
                logger.Error($"Failed to acknowledge audio stop: transport returned {published}");
            }
        }
        catch (Exception ex)
        {
            logger.Error("Failed to acknowledge audio stop:", ex);
        }
    }

    private async Task RespondWithMeetingMicrophonesAsync(string requestId, long connectionGeneration)
    {
        try
        {
            // Failures are logged as warnings, and the request then gets no reply.
            var snapshot = await meetingMicrophones.SnapshotAsync();
            messageBroker.TrySendMessage(
                Message.Create(MessageType.ActiveCallMicrophones, snapshot, requestId),
                connectionGeneration);
        }
        catch (Exception ex)
        {
            logger.Warning($"Meeting microphone query failed: {ex.Message}");
        }
    }

    private void HandleGetNativeAudioDevices(string requestId)
    {
        // The first request starts a scan. Requests that arrive while it runs join its list and
        // receive the same answer.
        lock (nativeAudioDeviceRequestsLock)
        {
            if (pendingNativeAudioDeviceRequests != null)
            {
                pendingNativeAudioDeviceRequests.Add(requestId);
                return;
            }
            pendingNativeAudioDeviceRequests = new List<string> { requestId };
        }

        // Detached: a slow enumeration must not hold the message loop.
        // Duplicate requests coalesce while it runs.
        _ = RespondWithNativeAudioDevicesAsync();
    }

    private async Task RespondWithNativeAudioDevicesAsync()
    {
        // The scan runs on the thread pool. A scan that throws gives an empty device list, not an
        // error.
        var enumeration = Task.Run(() =>
        {
            try
            {
                return WindowsAudioRecorder.GetAudioDeviceInfos();
            }
            catch (Exception ex)
            {
                logger.Error("Failed to enumerate native audio devices:", ex);
                return Array.Empty<AudioDeviceInfo>();
            }
        });
        // The timeout does not cancel the scan. It only stops this method from waiting for it.
        var completed = await Task.WhenAny(
            enumeration,
            Task.Delay(NativeAudioDeviceEnumerationTimeoutMs));

        List<string> requestIds;
        // The pending list is taken and cleared under the lock, so the next request starts a fresh
        // scan even if this one timed out.
        lock (nativeAudioDeviceRequestsLock)
        {
            requestIds = pendingNativeAudioDeviceRequests ?? new List<string>();
            pendingNativeAudioDeviceRequests = null;
        }

        if (completed != enumeration)
        {
            // Requests coalesced while enumeration was in flight share its
            // answer; a timed-out scan leaves them unanswered.
            logger.Error("Native audio device enumeration timed out.");
            return;
        }

        foreach (var requestId in requestIds)
        {
            try
            {
                messageBroker.SendMessage(Message.Create(
                    MessageType.NativeAudioDevices,
                    new NativeAudioDevicesPayload(enumeration.Result),
                    requestId));
            }
            catch (Exception ex)
            {
                logger.Error("Failed to send native audio devices:", ex);
            }
        }
    }

    /// <summary>
    /// Resets everything a client could have armed. A new client then starts from a clean state and
    /// has to bootstrap again before any notifications are sent.
    /// </summary>
    private void HandleClientDisconnected()
    {
        logger.Debug("Bridge client disconnected; stopping native audio capture");
        isBootstrapped = false;
        meetingRecording = false;
        keyboardManager.SetPenKeyCapture(false);
        // The key hooks outlive the middleware's per-call delegates: without this
        // reset, Escape stays swallowed and keydowns keep reporting after the app
        // that armed them is gone.
        keyboardManager.SetIsRecordingShortcut(false);
        pendingPasteContext = null;
        postSession.Discard();
        // Syncing to Inactive here does not run the usual stop or cancel path, so capture, meeting
        // audio and mute are torn down explicitly below.
        pttSession.SyncState(PTTState.Inactive);
        nativeAudioSession.Cancel();
        meetingAudio.Stop();
        activeSpeakers.Stop();
        // Clears the endpoint's device references and idle sampler even when the
        // caller vanished before sending its final clear.
        meetingMicrophones.Configure(false, config?.AppProcessId);
        HandleUnmute();
    }

    /// <summary>
    /// Restarting first removes any earlier subscription, so one click is never reported twice.
    /// </summary>
    async Task StartPostOnboardingSpotlightClickMonitor()
    {
        await UIThreadService.Instance.InvokeAsync(() =>
        {
            StopPostOnboardingSpotlightClickMonitorOnUiThread();

            postOnboardingSpotlightClickHook = UIThreadService.Instance.MouseHook;
            if (postOnboardingSpotlightClickHook == null)
            {
                return;
            }

            postOnboardingSpotlightClickHook.PrimaryButtonDown += HandlePostOnboardingSpotlightClick;
        });
    }

    async Task StopPostOnboardingSpotlightClickMonitor()
    {
        await UIThreadService.Instance.InvokeAsync(StopPostOnboardingSpotlightClickMonitorOnUiThread);
    }

    void StopPostOnboardingSpotlightClickMonitorOnUiThread()
    {
        if (postOnboardingSpotlightClickHook != null)
        {
            postOnboardingSpotlightClickHook.PrimaryButtonDown -= HandlePostOnboardingSpotlightClick;
        }

        postOnboardingSpotlightClickHook = null;
    }

    /// <summary>
    /// The monitor is one-shot: the first primary click unsubscribes it, then reports.
    /// </summary>
    void HandlePostOnboardingSpotlightClick(object sender, EventArgs eventArgs)
    {
        // Guards against a click queued after the monitor was stopped.
        if (postOnboardingSpotlightClickHook == null)
        {
            return;
        }

        StopPostOnboardingSpotlightClickMonitorOnUiThread();

        try
        {
            messageBroker.SendMessage(Message.Create(MessageType.PostOnboardingSpotlightClicked));
        }
        catch (Exception ex)
        {
            logger.Error("Failed to send post-onboarding spotlight click:", ex);
        }
    }

    /// <summary>
    /// Pastes the text and, when a session id is given, sets up edit observation around the paste.
    /// The ack is sent even when the paste is blocked or fails. Only an exception thrown by the
    /// applier skips it, after the observation has been closed.
    /// </summary>
    async Task HandleInsert(PastePayload payload, string requestId)
    {
        var requestTimer = System.Diagnostics.Stopwatch.StartNew();
        // Taken with Exchange, so only one paste can use the context captured at PTT start.
        Context capturedContext = Interlocked.Exchange(ref pendingPasteContext, null);
        var replacesCapturedSelection = payload.Mode == ReplaceCapturedSelectionMode;
        Context context;
        if (replacesCapturedSelection)
        {
            // A selection replace needs the full field context to compare targets. Editor texts are
            // skipped to keep this step short.
            context = await contextGatherer.GetContext(axTexts: false);
        }
        else
        {
            context = contextGatherer.GetAppContext();
        }
        // A replace without a captured context is treated as a changed target and is blocked.
        var targetChanged = replacesCapturedSelection
            && (capturedContext == null || !EditTargetMatcher.Matches(capturedContext, context));
        if (targetChanged)
        {
            logger.Warning("Paste blocked because the edit target changed");
        }

        // Baseline is the app+field NOW. It must come before the paste: after it
        // the field already holds the transcription.
        var observedSessionId = payload.ObserveSessionId;
        var captureEdits = payload.CaptureEdits ?? false;
        int? readMs = null;
        // Records how long the baseline read took, for post-session telemetry.
        async Task<FieldRead> ReadTimed()
        {
            var timer = System.Diagnostics.Stopwatch.StartNew();
            var result = await postSessionHost.ReadAsync(PostSessionHost.PasteWait);
            readMs = (int)timer.ElapsedMilliseconds;
            return result;
        }
        // The baseline is read only when edits are being captured and the paste will go ahead. It
        // starts right away, so it can overlap the context work.
        Task<FieldRead> baselineRead = observedSessionId.HasValue && captureEdits && !targetChanged
            ? ReadTimed()
            : Task.FromResult<FieldRead>(null);
        FieldRead baseline = null;
        var watchBegun = false;
        // Runs once per insert. The applier may call it just before Ctrl+V. Otherwise the call
        // after Insert begins observation, so it always begins either way.
        async Task BeginObservation(bool beforeCtrlV)
        {
            if (watchBegun || observedSessionId is not { } sessionId) return;
            watchBegun = true;
            var waitTimer = System.Diagnostics.Stopwatch.StartNew();
            baseline = await baselineRead;
            // The wait time is only reported for the before-Ctrl+V path, and only when the
            // baseline read actually ran.
            int? baselineWaitMs = beforeCtrlV && readMs.HasValue ? (int)waitTimer.ElapsedMilliseconds : null;
            postSession.BeginPaste(sessionId, captureEdits, baseline, readMs, baselineWaitMs);
        }
        // A session this message did not observe must not leave an earlier
        // observation waiting for an ack that is never coming.
        if (observedSessionId is null) postSession.EndWatch();

        // Stays completed unless the pasted callback starts a landing read.
        // FinishObservedPasteAsync then awaits whichever of the two is set.
        var landingRead = Task.CompletedTask;

        bool success;
        try
        {
            // A blocked target skips Insert entirely and counts as failure.
            success = !targetChanged && await changeApplier.Insert(
                payload.Text,
                context,
                payload.Images,
                observedSessionId.HasValue ? () => BeginObservation(true) : null,
                observedSessionId is { } pasted
                ? () =>
                {
                    postSession.MarkPasted(pasted, (int)requestTimer.ElapsedMilliseconds);
                    // The landing read needs a baseline to compare against. Without one, only the
                    // paste time is marked.
                    if (baseline is not null) landingRead = ReadObservedPasteAsync(pasted, baseline);
                }
                : null);
            await BeginObservation(false);
        }
        catch
        {
            if (observedSessionId is { } sessionId)
                postSession.CompleteInsertion(sessionId, false);
            throw;
        }

        var ack = Message.Create(MessageType.PasteAck, new PasteAckPayload(success, DateTimeOffset.UtcNow.ToUnixTimeSeconds(), targetChanged ? "edit_target_changed" : null), requestId);
        try
        {
            messageBroker.SendMessage(ack);
        }
        catch (Exception ex)
        {
            logger.Error("Failed to send paste ack:", ex);
        }

        if (observedSessionId is { } observed)
        {
            // Detached, so the ack is not held back by the landing read.
            _ = FinishObservedPasteAsync(observed, success, landingRead);
        }
    }

    /// <summary>
    /// Polls the field until its element or value differs from the baseline, or the waits run out.
    /// A null read also ends polling, and that null is what gets reported.
    /// </summary>
    private async Task ReadObservedPasteAsync(int sessionId, FieldRead baseline)
    {
        try
        {
            FieldRead landing = null;
            foreach (var wait in PasteLandingWaitsMs)
            {
                await Task.Delay(wait);
                landing = await postSessionHost.ReadAsync(PostSessionHost.PasteWait);
                if (landing == null || landing.Element != baseline.Element
                    || landing.Value != baseline.Value)
                    break;
            }
            postSession.ReadAfterPaste(sessionId, landing);
        }
        catch (Exception ex)
        {
            logger.Error("Failed to read the field after the paste:", ex);
        }
    }

    private async Task FinishObservedPasteAsync(int sessionId, bool success, Task landingRead)
    {
        // The watcher must not report this session finished while its landing
        // read is still reading the same field.
        await landingRead;
        postSession.CompleteInsertion(sessionId, success);
    }

    async Task HandleCopy(string text)
    {
        await changeApplier.CopyToClipboard(text);
    }

    async Task HandleBootstrap(BootstrapPayload payload)
    {
        // Config is applied before the ack, so the main app never sees a bootstrapped bridge with
        // the old shortcuts.
        await HandleConfigurationChange(payload.Config);

        var ack = Message.Create(MessageType.BootstrapAck, new BootstrapAckPayload(DateTimeOffset.UtcNow.ToUnixTimeSeconds(), payload.SessionId, "unset"));

        try
        {
            messageBroker.SendMessage(ack);
            // Set only after the ack is sent. If the send throws, the bridge stays unbootstrapped
            // and sends no front-app or device notifications.
            isBootstrapped = true;

            // The front app is reported once now, because the monitor only reports later changes.
            if (ForegroundAppMonitor.Current() is { } app)
            {
                SendFrontApp(app);
            }

            // A speech mike can already be connected when the bridge bootstraps,
            // so report it now.
            if (UIThreadService.Instance.SpeechMikes?.HasDevice == true)
            {
                SendSpeechMikeConnected();
            }
        }
        catch (Exception ex)
        {
            logger.Error("Failed to send bootstrap ack:", ex);
        }
    }

    /// <summary>
    /// Dropped until bootstrapped. HandleBootstrap reports a device that was already connected.
    /// </summary>
    void SendSpeechMikeConnected()
    {
        if (isBootstrapped)
            messageBroker.TrySendMessage(Message.Create(MessageType.SpeechMikeConnected));
    }

    void SendFrontApp(FrontAppPayload app)
    {
        if (isBootstrapped)
            messageBroker.TrySendMessage(Message.Create(MessageType.FrontAppChanged, app));
    }

    void HandleHeartbeat(HeartbeatPayload payload)
    {
        var ack = Message.Create(MessageType.HeartbeatAck, new HeartbeatAckPayload(DateTimeOffset.UtcNow.ToUnixTimeSeconds(), payload.SessionId));

        try
        {
            messageBroker.SendMessage(ack);
        }
        catch (Exception ex)
        {
            logger.Error("Failed to send heartbeat ack:", ex);
        }
    }

    /// <summary>
    /// The config is stored first, so hook handlers that read AppProcessId see the new value.
    /// Keyboard hooks are set up on the UI thread.
    /// </summary>
    async Task HandleConfigurationChange(BridgeConfig config)
    {
        this.config = config;
        meetingMicrophones.Configure(
            config.MeetingDetectionEnabled,
            config.AppProcessId);
        changeApplier.AvoidClipboardHistory = config.AvoidClipboardHistory;
        // Push notifications are started only when a remote id is set.
        if (!string.IsNullOrWhiteSpace(config.WnsRemoteId))
            wnsPushNotifications.Start(config.WnsRemoteId, config.UpdateBaseUrl);

        await UIThreadService.Instance.InvokeAsync(() =>
        {
            keyboardManager.SetupMonitoring(config);
        });
    }

    /// <summary>
    /// requestedAtMs is taken on the key hook thread before the hop to the thread pool, so the
    /// reported start time excludes scheduling delay.
    /// </summary>
    private void StartPTT(long? requestedAtMs = null)
    {
        var startedAtMs = requestedAtMs ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // A new start wins over a stop that is still pending from an earlier key release.
        keyboardManager.CancelScheduledStop();
        if (!isBootstrapped || !isBrokerInitialized)
        {
            try
            {
                messageBroker.SendMessage(Message.Create(
                    MessageType.Error,
                    "System bridge not bootstrapped or broker not initialized"));
            }
            catch (Exception ex)
            {
                logger.Error("Failed to send error message:", ex);
            }
            return;
        }

        try
        {
            // Context left over from the previous dictation must not pass the edit-target check.
            pendingPasteContext = null;
            var pttGeneration = pttSession.Start(
                () => messageBroker.SendMessage(Message.Create(
                        MessageType.PttStart,
                        new PttStartPayload(startedAtMs))),
                StartContextDelivery);
            // The prestart starts after the gate. If the session was stopped or replaced
            // meanwhile, the prestart is abandoned, so the microphone is not left open.
            var prestartGeneration = nativeAudioSession.BeginPrestart();
            if (prestartGeneration.HasValue
                && !pttSession.IsCurrentActive(pttGeneration))
                nativeAudioSession.AbandonPrestart(prestartGeneration.Value);
        }
        catch (Exception ex)
        {
            logger.Error("Failed to send PTT start:", ex);
        }
    }

    /// <summary>
    /// The returned task completes once the base context has been sent, skipped or failed.
    /// Enrichment continues afterwards in the background. A failure resolves the task too, so the
    /// gate is never left waiting.
    /// </summary>
    private Task StartContextDelivery(
        long pttGeneration,
        CancellationToken cancellationToken)
    {
        var baseDelivery = new TaskCompletionSource<bool>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        _ = Task.Run(async () =>
        {
            ContextCapture capture = null;
            var baseContextSent = false;
            try
            {
                // Bound active-window URL reuse to this PTT only.
                contextGatherer.ClearBrowserUrlCache();
                capture = await contextGatherer.CaptureBaseContextAsync(cancellationToken);
                // The gate refuses sends for a PTT generation that is no longer current. A refused
                // base context is not stored for paste and is not enriched.
                baseContextSent = TrySendContext(capture.Context, pttGeneration);
                // Only a context the main app actually received becomes the paste-time comparison
                // target.
                if (baseContextSent)
                    pendingPasteContext = capture.Context;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Windows can report stop before this capture; cancellation is
                // not a context-gathering failure and must not enrich either.
            }
            catch (Exception ex)
            {
                logger.Error("Failed to send base context:", ex);
            }
            finally
            {
                baseDelivery.TrySetResult(true);
            }

            if (!baseContextSent || capture is null)
                return;
            try
            {
                var enriched = await contextGatherer.EnrichContext(capture, true);
                if (enriched != null)
                    TrySendContext(enriched, pttGeneration);
            }
            catch (Exception ex)
            {
                logger.Error("Failed to send enriched context:", ex);
            }
        });
        return baseDelivery.Task;
    }

    private bool TrySendContext(Context context, long pttGeneration)
    {
        return pttSession.TrySendContext(
            pttGeneration,
            () =>
            {
                messageBroker.SendMessage(Message.Create(
                    MessageType.ContextUpdate,
                    context));
            });
    }

    /// <summary>
    /// expectedGeneration comes from the keyboard path. The gate can then ignore a stop that was
    /// meant for an earlier session, and a pending scheduled stop is left alone.
    /// </summary>
    private void StopPTT(long? expectedGeneration = null)
    {
        if (expectedGeneration is null)
            keyboardManager.CancelScheduledStop();
        nativeAudioSession.AbandonPrestart();
        try
        {
            pttSession.Stop(BaseContextFlushTimeout, () =>
                {
                    // Unmute runs even if sending the stop throws, so background audio is never
                    // left muted.
                    try { messageBroker.SendMessage(Message.Create(MessageType.PttStop)); }
                    finally { HandleUnmute(); }
                },
                expectedGeneration);
        }
        catch (Exception ex)
        {
            logger.Error("Failed to send PTT stop:", ex);
        }
    }

    private void CancelPTT(long? expectedGeneration = null)
    {
        if (expectedGeneration is null)
            keyboardManager.CancelScheduledStop();
        try
        {
            // Native capture is dropped before the cancel is reported.
            pttSession.Cancel(() =>
            {
                nativeAudioSession.Cancel();
                // Unmute runs even if sending the cancel throws.
                try { messageBroker.SendMessage(Message.Create(MessageType.PttCancel)); }
                finally { HandleUnmute(); }
            }, expectedGeneration);
        }
        catch (Exception ex)
        {
            logger.Error("Failed to send PTT cancel:", ex);
        }
    }

    private void HandleUnmute()
    {
        audioManager.Unmute();
    }

    private void LockPTT()
    {
        keyboardManager.CancelScheduledStop();
        try
        {
            pttSession.Lock(() =>
                    messageBroker.SendMessage(Message.Create(MessageType.PttLock)),
                StartContextDelivery);
        }
        catch (Exception ex)
        {
            logger.Error("Failed to send PTT lock:", ex);
        }
    }

    void HandlePttStateChanged(PTTState oldState, PTTState newState)
    {
        Console.WriteLine($"PTT STATE CHANGE: {oldState} -> {newState}");
    }

    /// <summary>
    /// Hook callbacks return at once, and the work runs on the thread pool so the keyboard hook is
    /// not held up.
    /// </summary>
    public void KeyboardManagerDidRequestStart()
    {
        var requestedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        Task.Run(() => StartPTT(requestedAtMs));
    }

    public void KeyboardManagerDidRequestStop()
    {
        // The generation is read on the hook thread, at key time. A stop that runs late then
        // cannot end a session started after it.
        var generation = pttSession.Generation;
        Task.Run(() => StopPTT(generation));
    }

    public void KeyboardManagerDidRequestCancel()
    {
        var generation = pttSession.Generation;
        Task.Run(() => CancelPTT(generation));
    }

    public void KeyboardManagerDidRequestLock()
    {
        Task.Run(LockPTT);
    }

    public void KeyboardManagerDidRequestPasteLastTranscript()
    {
        try
        {
            messageBroker.SendMessage(Message.Create(MessageType.PasteLastTranscript));
        }
        catch (Exception ex)
        {
            logger.Error("Failed to send paste last transcript request:", ex);
        }
    }

    public void KeyboardManagerDidRequestSend()
    {
        if (!isBootstrapped)
        {
            return;
        }

        // Submit context is gathered off the hook thread.
        Task.Run(() =>
            messageBroker.TrySendMessage(Message.Create(
                MessageType.SendShortcut,
                contextGatherer.GetSubmitContext())));
    }

    public void KeyboardManagerDidRequestPenToggle()
    {
        if (isBootstrapped)
        {
            messageBroker.TrySendMessage(Message.Create(MessageType.PenToggle));
        }
    }

    public void KeyboardManagerDidPressPenKey(string key)
    {
        if (isBootstrapped)
        {
            messageBroker.TrySendMessage(
                Message.Create(MessageType.PenKey, new { key }));
        }
    }

    public void KeyboardManagerDidRequestMeetingToggle()
    {
        if (isBootstrapped)
        {
            messageBroker.SendMessage(Message.Create(MessageType.MeetingToggle));
        }
    }

    public void KeyboardManagerDidFail(string error)
    {
        Task.Run(() =>
        {
            try
            {
                messageBroker.SendMessage(Message.Create(MessageType.Error, error));
            }
            catch (Exception ex)
            {
                logger.Error("Failed to send keyboard error:", ex);
            }
        });
    }

    public void KeyboardManagerDidDetectKeyDown(string key, double timestamp)
    {
        try
        {
            messageBroker.SendMessage(Message.Create(
                MessageType.KeyDown, new KeyDownPayload(key, timestamp)));
        }
        catch (Exception ex)
        {
            logger.Error("Failed to send key down message:", ex);
        }
    }

    public void KeyboardManagerDidChangeShortcutKeyState(string[] keys, bool pressed, bool anyApp)
    {
        try
        {
            messageBroker.SendMessage(Message.Create(
                MessageType.ShortcutKeyStateChanged,
                new ShortcutKeyStateChangedPayload(keys, pressed, anyApp)));
        }
        catch (Exception ex)
        {
            logger.Error("Failed to send shortcut key state:", ex);
        }
    }

    /// <summary>
    /// Hooks and the foreground monitor are released first, on the UI thread. The audio services
    /// are disposed before the broker they send through. A second call does nothing.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (!_disposed)
        {
            await StopPostOnboardingSpotlightClickMonitor();
            await UIThreadService.Instance.InvokeAsync(() =>
            {
                foregroundApps?.Dispose();
            });
            keyboardManager.Dispose();
            wnsPushNotifications.Dispose();
            await meetingMicrophones.DisposeAsync();
            await meetingAudio.DisposeAsync();
            await activeSpeakers.DisposeAsync();
            await nativeAudioSession.DisposeAsync();
            await messageBroker.DisposeAsync();
            contextGatherer.Dispose();
            postSessionHost.Dispose();
            await audioManager.DisposeAsync();

            _disposed = true;
            GC.SuppressFinalize(this);
        }
    }
}
