/*
 * Declares immutable records that System.Text.Json maps to and from JSON message payloads:
 * bootstrap, heartbeat, push-notification and paste messages, plus acknowledgements. Each
 * JsonPropertyName attribute fixes the camelCase JSON key, so renaming a C# property leaves the
 * JSON unchanged.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZenviTro.Ipc;

/// <summary>
/// Config nests a whole BridgeConfig object under the "config" key.
/// </summary>
public record BootstrapPayload(
    [property: JsonPropertyName("timestamp")] string Timestamp,
    [property: JsonPropertyName("sessionId")] string SessionId,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("config")] BridgeConfig Config
);

public record PushNotificationChannelPayload(
    [property: JsonPropertyName("provider")] string Provider,
    [property: JsonPropertyName("token")] string Token,
    [property: JsonPropertyName("expiresAt")] string ExpiresAt
);

/// <summary>
/// Envelope stays an untyped JsonElement, so any JSON shape under "envelope" is accepted without
/// binding to a type.
/// </summary>
public record PushNotificationReceivedPayload(
    [property: JsonPropertyName("provider")] string Provider,
    [property: JsonPropertyName("envelope")] JsonElement Envelope
);

/// <summary>
/// The acknowledgement timestamps are doubles, while the bootstrap timestamp is a string, so the
/// same "timestamp" key carries a number here.
/// </summary>
public record BootstrapAckPayload(
    [property: JsonPropertyName("timestamp")] double Timestamp,
    [property: JsonPropertyName("sessionId")] string SessionId,
    [property: JsonPropertyName("version")] string Version
);

/// <summary>
/// Timestamp is nullable, so a heartbeat may carry a null timestamp.
/// </summary>
public record HeartbeatPayload(
    [property: JsonPropertyName("timestamp")] string? Timestamp,
    [property: JsonPropertyName("sessionId")] string SessionId
);

public record HeartbeatAckPayload(
    [property: JsonPropertyName("timestamp")] double Timestamp,
    [property: JsonPropertyName("sessionId")] string SessionId
);

public record PasteAckPayload(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("timestamp")] double Timestamp,
    [property: JsonPropertyName("failureReason")] string? FailureReason = null
);

/// <summary>
/// Text is the only required field; the rest default to null when left out of the constructor.
/// </summary>
public record PastePayload(
    [property: JsonPropertyName("text")] string Text,
    [property: JsonPropertyName("mode")] string? Mode = null,
    [property: JsonPropertyName("images")] PenImage[]? Images = null,
    [property: JsonPropertyName("observeSessionId")] int? ObserveSessionId = null,
    [property: JsonPropertyName("captureEdits")] bool? CaptureEdits = null
);
