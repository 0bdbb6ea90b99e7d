using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// The envelope of every pipe message. The payload stays raw JSON until a handler asks for it in
/// the shape its message type expects.
/// </summary>
public class Message
{
    /// <summary>
    /// Required, so a message without a type fails to decode instead of reading as the enum's
    /// first member.
    /// </summary>
    [JsonPropertyName("type")]
    public required MessageType Type { get; init; }

    /// <summary>
    /// The request id a reply echoes; left out of the JSON when null.
    /// </summary>
    [JsonPropertyName("id"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Id { get; init; }

    [JsonPropertyName("payload")]
    public JsonElement? Payload { get; init; }

    /// <summary>
    /// The payload is serialized by its runtime type, so records, anonymous objects and plain
    /// strings all keep their own shape.
    /// </summary>
    public static Message Create(MessageType type, object? payload = null, string? id = null)
    {
        return new Message
        {
            Type = type,
            Id = id,
            Payload = payload == null
                ? null
                : JsonSerializer.SerializeToElement(payload, payload.GetType())
        };
    }

    /// <summary>
    /// Returns null for a missing or JSON null payload. A payload of the wrong shape throws
    /// JsonException.
    /// </summary>
    public T? GetPayload<T>()
    {
        if (Payload is not { } payload
            || payload.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
        {
            return default;
        }

        return payload.Deserialize<T>();
    }
}
