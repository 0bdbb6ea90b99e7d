/*
 * Records for JSON messages: outbound payloads for the front application, push-to-talk start and
 * active meeting speakers, and inbound requests that each carry a requestId. Properties bind to
 * camelCase keys through JsonPropertyName.
 */
using System.Text.Json.Serialization;

// --- Outbound payload types ---

public record FrontAppPayload(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("bundleId")] string BundleId,
    [property: JsonPropertyName("pid")] int Pid);
public record PttStartPayload([property: JsonPropertyName("timestamp")] double Timestamp);

// --- Inbound request shapes ---

internal sealed record ActiveSpeakerRequest(
    [property: JsonPropertyName("requestId")] string RequestId,
    [property: JsonPropertyName("selfNames")] string[] SelfNames);

// --- Outbound active-speakers types ---

internal sealed record ActiveSpeakerParticipant(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("active")] bool Active,
    [property: JsonPropertyName("isSelf")] bool IsSelf);

/// <summary>
/// Blind is optional and is left out of the JSON when it is null.
/// </summary>
internal sealed record ActiveSpeakersPayload(
    [property: JsonPropertyName("requestId")] string RequestId,
    [property: JsonPropertyName("participants")] ActiveSpeakerParticipant[] Participants,
    [property: JsonPropertyName("blind")] [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Blind = null)
{
    /// <summary>
    /// This get-only computed property is always written as "meet" and cannot be set from incoming
    /// JSON.
    /// </summary>
    [JsonPropertyName("platform")]
    public string Platform => "meet";
}

// --- Inbound request shapes ---

public record MeetingAudioRequest([property: JsonPropertyName("requestId")] string RequestId);
