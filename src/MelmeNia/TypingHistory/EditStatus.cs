using System.Text.Json.Serialization;

namespace MelmeNia.TypingHistory;

/// <summary>
/// What became of a session's dictated span by the end of its watch, sent as edit_status; the
/// quoted names are the wire contract.
/// </summary>
[JsonConverter(typeof(JsonPropertyNameEnumConverter<EditStatus>))]
public enum EditStatus
{
    [JsonPropertyName("unchanged")] Unchanged,
    /// <summary>
    /// No hunk can be given: the edits reached past the span, grew too long, or the span was
    /// never tracked at all.
    /// </summary>
    [JsonPropertyName("discarded")] Discarded,
    [JsonPropertyName("captured")] Captured,
}
