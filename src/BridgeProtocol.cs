/*
 * Defines the enums that name bridge messages and their JSON values, plus one internal
 * capture-state enum. Each public enum here puts JsonPropertyNameEnumConverter, closed over
 * itself, in its JsonConverter attribute, and gives every member a snake_case JsonPropertyName
 * that often differs from the C# name. Renaming a C# member leaves its attribute string as it was.
 * Editing an attribute string changes which wire value that member is tied to. Message kinds,
 * push-to-talk state, native audio stop reasons and statuses, and post-session events and outcomes
 * are separate enums, so the same string can appear in more than one without a clash.
 */
using System.Text.Json.Serialization;

/// <summary>
/// Unlike the public enums below, this one is internal and has no JsonConverter attribute. Starting
/// and Stopping are the transitional states between Stopped, Capturing and Parked.
/// </summary>
internal enum WindowsAudioCaptureState
{
    Stopped,
    Starting,
    Capturing,
    Stopping,
    /// <summary>
    /// Stopped cleanly with the endpoint still open, so it can be started again warm.
    /// </summary>
    Parked
}

/// <summary>
/// Four states numbered by position: Inactive is 0, Active 1, Locked 2 and Finalizing 3.
/// </summary>
[JsonConverter(typeof(JsonPropertyNameEnumConverter<PTTState>))]
public enum PTTState
{
    [JsonPropertyName("inactive")]
    Inactive,

    [JsonPropertyName("active")]
    Active,

    [JsonPropertyName("locked")]
    Locked,

    [JsonPropertyName("finalizing")]
    Finalizing
}

/// <summary>
/// Members take implicit values from their position, so inserting one in the middle renumbers every
/// later member; only the attribute strings stay fixed. Several wire names do not match the C#
/// name, such as ConfigurationChange with bridge_config_change and PttStartRequest with
/// push_to_talk_start_request, so search by the string when tracing a message.
/// </summary>
[JsonConverter(typeof(JsonPropertyNameEnumConverter<MessageType>))]
public enum MessageType
{
    [JsonPropertyName("start_meeting_system_audio_capture")]
    StartMeetingSystemAudioCapture,

    [JsonPropertyName("start_active_speaker_monitor")]
    StartActiveSpeakerMonitor,

    [JsonPropertyName("stop_active_speaker_monitor")]
    StopActiveSpeakerMonitor,

    [JsonPropertyName("active_speakers")]
    ActiveSpeakers,

    [JsonPropertyName("stop_meeting_system_audio_capture")]
    StopMeetingSystemAudioCapture,

    [JsonPropertyName("system_audio_chunk")]
    SystemAudioChunk,

    [JsonPropertyName("system_audio_capture_status")]
    SystemAudioCaptureStatus,

    /// <summary>
    /// Getter messages pair with a name that drops the get_ prefix, as here with
    /// system_audio_recording_permission, and as with get_active_call_microphones and
    /// active_call_microphones.
    /// </summary>
    [JsonPropertyName("get_system_audio_recording_permission")]
    GetSystemAudioRecordingPermission,

    [JsonPropertyName("system_audio_recording_permission")]
    SystemAudioRecordingPermission,

    [JsonPropertyName("get_active_call_microphones")]
    GetActiveCallMicrophones,

    [JsonPropertyName("active_call_microphones")]
    ActiveCallMicrophones,

    [JsonPropertyName("microphone_activity_changed")]
    MicrophoneActivityChanged,

    [JsonPropertyName("meeting_toggle")]
    MeetingToggle,

    [JsonPropertyName("heartbeat")]
    Heartbeat,

    [JsonPropertyName("bootstrap")]
    Bootstrap,

    [JsonPropertyName("paste")]
    Paste,

    [JsonPropertyName("copy")]
    Copy,

    /// <summary>
    /// The request members for start, stop, cancel and lock are separate from PttStart, PttStop,
    /// PttCancel and PttLock further down. Those four have wire names without the _request suffix,
    /// so keep the two sets distinct.
    /// </summary>
    [JsonPropertyName("push_to_talk_start_request")]
    PttStartRequest,

    [JsonPropertyName("push_to_talk_stop_request")]
    PttStopRequest,

    [JsonPropertyName("push_to_talk_cancel_request")]
    PttCancelRequest,

    [JsonPropertyName("pen_toggle")]
    PenToggle,

    [JsonPropertyName("send_shortcut")]
    SendShortcut,

    [JsonPropertyName("speechmike_connected")]
    SpeechMikeConnected,

    [JsonPropertyName("pen_keys")]
    PenKeys,

    [JsonPropertyName("pen_key")]
    PenKey,

    [JsonPropertyName("pen_windows")]
    PenWindows,

    [JsonPropertyName("pen_windows_result")]
    PenWindowsResult,

    [JsonPropertyName("set_clipboard_images")]
    SetClipboardImages,

    [JsonPropertyName("set_clipboard_images_ack")]
    SetClipboardImagesAck,

    [JsonPropertyName("push_to_talk_lock_request")]
    PttLockRequest,

    [JsonPropertyName("get_context")]
    GetContext,

    [JsonPropertyName("post_onboarding_spotlight_click_monitor_start")]
    PostOnboardingSpotlightClickMonitorStart,

    [JsonPropertyName("post_onboarding_spotlight_click_monitor_stop")]
    PostOnboardingSpotlightClickMonitorStop,

    [JsonPropertyName("bridge_config_change")]
    ConfigurationChange,

    [JsonPropertyName("mute_background_audio")]
    MuteBackgroundAudio,

    [JsonPropertyName("unmute_background_audio")]
    UnmuteBackgroundAudio,

    [JsonPropertyName("paste_last_transcript")]
    PasteLastTranscript,

    [JsonPropertyName("start_audio_recording")]
    StartAudioRecording,

    [JsonPropertyName("stop_audio_recording")]
    StopAudioRecording,

    [JsonPropertyName("switch_audio_device")]
    SwitchAudioDevice,

    [JsonPropertyName("configure_native_audio_prestart")]
    ConfigureNativeAudioPrestart,

    [JsonPropertyName("get_native_audio_devices")]
    GetNativeAudioDevices,

    [JsonPropertyName("push_to_talk_start")]
    PttStart,

    [JsonPropertyName("push_to_talk_stop")]
    PttStop,

    [JsonPropertyName("push_to_talk_cancel")]
    PttCancel,

    [JsonPropertyName("push_to_talk_lock")]
    PttLock,

    [JsonPropertyName("context_update")]
    ContextUpdate,

    [JsonPropertyName("error")]
    Error,

    [JsonPropertyName("log")]
    Log,

    /// <summary>
    /// The _ack names pair with a base message by suffix: bootstrap_ack with bootstrap,
    /// heartbeat_ack with heartbeat and paste_ack with paste. set_clipboard_images_ack above
    /// follows the same pattern.
    /// </summary>
    [JsonPropertyName("bootstrap_ack")]
    BootstrapAck,

    [JsonPropertyName("heartbeat_ack")]
    HeartbeatAck,

    [JsonPropertyName("paste_ack")]
    PasteAck,

    [JsonPropertyName("post_session_telemetry")]
    PostSessionTelemetry,

    [JsonPropertyName("state_sync")]
    StateSync,

    [JsonPropertyName("is_recording_shortcut")]
    IsRecordingShortcut,

    [JsonPropertyName("onboarding_hotkey_test_mode")]
    OnboardingHotkeyTestMode,

    [JsonPropertyName("key_down")]
    KeyDown,

    [JsonPropertyName("shortcut_key_state_changed")]
    ShortcutKeyStateChanged,

    [JsonPropertyName("post_onboarding_spotlight_clicked")]
    PostOnboardingSpotlightClicked,

    [JsonPropertyName("audio_chunk")]
    AudioChunk,

    [JsonPropertyName("audio_error")]
    AudioError,

    [JsonPropertyName("audio_device_changed")]
    AudioDeviceChanged,

    [JsonPropertyName("native_audio_devices")]
    NativeAudioDevices,

    [JsonPropertyName("audio_device_confirmed")]
    AudioDeviceConfirmed,

    [JsonPropertyName("audio_recording_stopped")]
    AudioRecordingStopped,

    [JsonPropertyName("push_notification_channel")]
    PushNotificationChannel,

    [JsonPropertyName("push_notification_received")]
    PushNotificationReceived,

    [JsonPropertyName("front_app_changed")]
    FrontAppChanged,
}

/// <summary>
/// The string superseded is also used by PostSessionOutcome. Because each enum names its own
/// converter type, the two values are read separately and do not collide.
/// </summary>
[JsonConverter(typeof(JsonPropertyNameEnumConverter<NativeAudioStopReason>))]
public enum NativeAudioStopReason
{
    [JsonPropertyName("capture_timeout")]
    CaptureTimeout,

    [JsonPropertyName("capture_error")]
    CaptureError,

    [JsonPropertyName("delivery_backpressure")]
    DeliveryBackpressure,

    [JsonPropertyName("delivery_timeout")]
    DeliveryTimeout,

    [JsonPropertyName("transport_disconnected")]
    TransportDisconnected,

    [JsonPropertyName("superseded")]
    Superseded
}

/// <summary>
/// Three statuses with implicit values 0, 1 and 2; the trailing comma adds no member.
/// </summary>
[JsonConverter(typeof(JsonPropertyNameEnumConverter<NativeAudioStopStatus>))]
public enum NativeAudioStopStatus
{
    [JsonPropertyName("flushed")]
    Flushed,

    [JsonPropertyName("not_recording")]
    NotRecording,

    [JsonPropertyName("incomplete")]
    Incomplete,
}

/// <summary>
/// Eleven events, Paste as 0 through OtherShortcut as 10. The string paste also appears in
/// MessageType and enter in PostSessionOutcome, with no conflict because the converter is bound per
/// enum type.
/// </summary>
[JsonConverter(typeof(JsonPropertyNameEnumConverter<PostSessionEvent>))]
public enum PostSessionEvent
{
    [JsonPropertyName("paste")] Paste,
    [JsonPropertyName("insert")] Insert,
    [JsonPropertyName("delete")] Delete,
    [JsonPropertyName("navigate")] Navigate,
    [JsonPropertyName("undo")] Undo,
    [JsonPropertyName("redo")] Redo,
    [JsonPropertyName("cut")] Cut,
    [JsonPropertyName("click")] Click,
    [JsonPropertyName("enter")] Enter,
    [JsonPropertyName("select_all")] SelectAll,
    [JsonPropertyName("other_shortcut")] OtherShortcut,
}

/// <summary>
/// Eight outcomes numbered 0 to 7 by position. Enter here and Enter in PostSessionEvent belong to
/// different types that share the wire string enter.
/// </summary>
[JsonConverter(typeof(JsonPropertyNameEnumConverter<PostSessionOutcome>))]
public enum PostSessionOutcome
{
    [JsonPropertyName("sent")] Sent,
    [JsonPropertyName("enter")] Enter,
    [JsonPropertyName("focus_changed")] FocusChanged,
    [JsonPropertyName("field_changed")] FieldChanged,
    [JsonPropertyName("superseded")] Superseded,
    [JsonPropertyName("timeout")] Timeout,
    [JsonPropertyName("unavailable")] Unavailable,
    [JsonPropertyName("insertion_failed")] InsertionFailed,
}
