/*
 * Maps enum values to and from JSON strings using each member's JsonPropertyName attribute, and
 * defines the bridge settings object whose properties bind to camelCase JSON keys. Reading scans
 * the enum's public static fields for an attribute whose name equals the incoming string. Writing
 * looks up the field named by the value and falls back to the plain member name when that field
 * has no attribute.
 */
using System;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

public class JsonPropertyNameEnumConverter<T> : JsonConverter<T> where T : Enum
{
    public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // A non-string token throws here; a JSON null reaches the lookup as null and matches no
        // member, so it ends in the unknown-value error.
        var value = reader.GetString()!;
        // An enum's public static fields are exactly its members, so this loop checks every
        // declared member.
        foreach (var field in typeof(T).GetFields(BindingFlags.Public | BindingFlags.Static))
        {
            var attr = field.GetCustomAttribute<JsonPropertyNameAttribute>();
            // The match uses string equality, so it is ordinal and case-sensitive: an attribute
            // named "on" does not match the input "On".
            if (attr != null && attr.Name == value) return (T)field.GetValue(null)!;
        }
        throw new JsonException($"Unknown value '{value}' for enum '{typeof(T).Name}'");
    }

    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
    {
        // For a flags combination or an undefined number, ToString gives text such as "A, B" or
        // "3", GetField returns null, and that text is written as is.
        var field = typeof(T).GetField(value.ToString());
        var attr = field?.GetCustomAttribute<JsonPropertyNameAttribute>();
        if (attr != null)
            writer.WriteStringValue(attr.Name);
        else
            writer.WriteStringValue(value.ToString());
    }
}

public class BridgeConfig
{
    /// <summary>
    /// Optional: when the key is absent or null, this stays null.
    /// </summary>
    [JsonPropertyName("appProcessId")]
    public int? AppProcessId { get; set; }

    /// <summary>
    /// Required members must appear in the JSON when System.Text.Json deserializes this type,
    /// otherwise it throws a JsonException.
    /// </summary>
    [JsonPropertyName("shortcuts")]
    public required string[] Shortcuts { get; set; }

    [JsonPropertyName("lockShortcuts")]
    public required string[] LockShortcuts { get; set; }

    [JsonPropertyName("cancelShortcuts")]
    public required string[] CancelShortcuts { get; set; }

    [JsonPropertyName("pasteLastShortcuts")]
    public required string[] PasteLastShortcuts { get; set; }

    [JsonPropertyName("deepContext")]
    public bool DeepContext { get; set; }

    [JsonPropertyName("correctionsEnabled")]
    public bool CorrectionsEnabled { get; set; }

    [JsonPropertyName("avoidClipboardHistory")]
    public bool AvoidClipboardHistory { get; set; }

    [JsonPropertyName("muteBackgroundAudio")]
    public bool MuteBackgroundAudio { get; set; }

    [JsonPropertyName("meetingDetectionEnabled")]
    public bool MeetingDetectionEnabled { get; set; }

    [JsonPropertyName("recordMeetingShortcuts")]
    public string[]? RecordMeetingShortcuts { get; set; }

    [JsonPropertyName("penShortcut")]
    public string? PenShortcut { get; set; }

    [JsonPropertyName("sendShortcuts")]
    public string[]? SendShortcuts { get; set; }

    [JsonPropertyName("wnsRemoteId")]
    public string? WnsRemoteId { get; set; }

    [JsonPropertyName("updateBaseUrl")]
    public string? UpdateBaseUrl { get; set; }
}
