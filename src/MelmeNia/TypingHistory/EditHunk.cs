using System.Text.Json.Serialization;

namespace MelmeNia.TypingHistory;

/// <summary>
/// A single replacement, located by grapheme offset. JS slices and
/// replaces the same range of its snapshot string, and both indexes are
/// text elements — so the two views stay aligned even where UTF-16
/// lengths differ.
/// </summary>
public record EditHunk(
    [property: JsonPropertyName("offset")] int Offset,
    [property: JsonPropertyName("before")] string Before,
    [property: JsonPropertyName("after")] string After);
