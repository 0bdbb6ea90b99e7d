using System.Text.Json.Serialization;

namespace MelmeNia.TypingHistory;

/// <summary>
/// What happened on the field right after this session's text landed: the
/// outcome, the user's first action and how quickly it came, and what they
/// changed. Paste timings are included only when they were measured.
/// </summary>
public record PostSessionTelemetry(
    [property: JsonPropertyName("outcome")] PostSessionOutcome Outcome,
    [property: JsonPropertyName("end_ms")] int EndMs,
    [property: JsonPropertyName("first_action"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    PostSessionEvent? FirstAction,
    [property: JsonPropertyName("first_action_ms"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    int? FirstActionMs,
    [property: JsonPropertyName("edit_status")] EditStatus EditStatus,
    [property: JsonPropertyName("hunk"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    EditHunk? Hunk,
    [property: JsonPropertyName("paste_ms"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    int? PasteMs = null,
    [property: JsonPropertyName("paste_read_ms"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    int? PasteReadMs = null,
    [property: JsonPropertyName("paste_wait_ms"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    int? PasteWaitMs = null)
{
    /// <summary>
    /// Serialized with every payload so readers can tell which field layout they are parsing;
    /// changing the shape of this record means raising it.
    /// </summary>
    [property: JsonPropertyName("version")]
    public int Version { get; init; } = 6;
}

/// <summary>
/// The telemetry of one session, keyed by the session's id.
/// </summary>
public record PostSessionTelemetryPayload(
    [property: JsonPropertyName("sessionId")] int SessionId,
    [property: JsonPropertyName("telemetry")] PostSessionTelemetry Telemetry);
