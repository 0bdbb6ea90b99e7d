/*
 * Message payload records for a native audio protocol, each mapped to JSON by System.Text.Json
 * under the fixed camelCase names in its attributes, so renaming a C# property leaves the wire
 * format unchanged. Fields marked WhenWritingNull are left out of the JSON when null. Other fields
 * are written even when null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ZenviTro;

public record ConfigureNativeAudioPrestartPayload(
    [property: JsonPropertyName("enabled")] bool Enabled,
    [property: JsonPropertyName("deviceId")] string DeviceId);

/// <summary>
/// CaptureId defaults to null, so a caller that omits it produces JSON holding only deviceId.
/// </summary>
public record SwitchAudioDevicePayload(
    [property: JsonPropertyName("deviceId")] string DeviceId,
    [property: JsonPropertyName("captureId"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? CaptureId = null);

/// <summary>
/// The audio bytes travel as a base64 string described by SampleRate and Channels. ChunkDurationMs
/// has no ignore condition, so a null duration is written as an explicit null rather than dropped.
/// </summary>
public record AudioChunkPayload(
    [property: JsonPropertyName("audioDataBase64")] string AudioDataBase64,
    [property: JsonPropertyName("sampleRate")] int SampleRate,
    [property: JsonPropertyName("channels")] int Channels,
    [property: JsonPropertyName("chunkDurationMs")] double? ChunkDurationMs,
    [property: JsonPropertyName("captureId"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? CaptureId = null);

/// <summary>
/// Error and IsFatal are required. Code, CaptureId and HResult are omitted when null, and HResult
/// is carried as a string rather than a number.
/// </summary>
public record AudioErrorPayload(
    [property: JsonPropertyName("error")] string Error,
    [property: JsonPropertyName("isFatal")] bool IsFatal,
    [property: JsonPropertyName("code"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Code = null,
    [property: JsonPropertyName("captureId"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? CaptureId = null,
    [property: JsonPropertyName("hresult"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? HResult = null);

public record AudioDeviceChangedPayload(
    [property: JsonPropertyName("deviceId")] string DeviceId,
    [property: JsonPropertyName("captureId"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? CaptureId = null);

/// <summary>
/// Unlike AudioDeviceChangedPayload, this carries DeviceName as well as DeviceId.
/// </summary>
public record AudioDeviceConfirmedPayload(
    [property: JsonPropertyName("deviceId")] string DeviceId,
    [property: JsonPropertyName("deviceName")] string DeviceName,
    [property: JsonPropertyName("captureId"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? CaptureId = null);

/// <summary>
/// Reply to stop_audio_recording, echoing the request's id. Reason is left out when the stop
/// result carries none.
/// </summary>
public record AudioRecordingStoppedPayload(
    [property: JsonPropertyName("status")] NativeAudioStopStatus Status,
    [property: JsonPropertyName("captureId"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? CaptureId,
    [property: JsonPropertyName("reason"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] NativeAudioStopReason? Reason);

/// <summary>
/// Each entry in NativeAudioDevicesPayload.Devices has all four fields required, and none is
/// omitted on write.
/// </summary>
public record AudioDeviceInfo(
    [property: JsonPropertyName("uid")] string Uid,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("isDefault")] bool IsDefault,
    [property: JsonPropertyName("transportType")] string TransportType);

/// <summary>
/// Devices is typed as IReadOnlyList, so any list or array can be passed, and it serializes as a
/// JSON array under devices.
/// </summary>
public record NativeAudioDevicesPayload(
    [property: JsonPropertyName("devices")] IReadOnlyList<AudioDeviceInfo> Devices);
