using System.Text.Json.Serialization;

/// <summary>
/// Snapshot of the focused window and text field, serialized to the app.
/// </summary>
public class Context
{
    [JsonPropertyName("activeApplication")]
    public string? ActiveApplication { get; set; }

    // Stable app identity (Windows AppUserModelID on Windows). Optional.
    [JsonPropertyName("activeApplicationBundleId")]
    public string? ActiveApplicationBundleId { get; set; }

    // App identity: "aumid:<AppUserModelID>" for packaged apps, else "process:<name>". Optional.
    [JsonPropertyName("activeApplicationRuntimeId")]
    public string? ActiveApplicationRuntimeId { get; set; }

    [JsonPropertyName("textFieldContent")]
    public string? TextFieldContent { get; set; }

    /// <summary>
    /// Selection offsets index into TextFieldContent and default to 0 when nothing was read.
    /// </summary>
    [JsonPropertyName("selectionStart")]
    public int SelectionStart { get; set; }

    [JsonPropertyName("selectionEnd")]
    public int SelectionEnd { get; set; }

    [JsonPropertyName("canPaste")]
    public bool CanPaste { get; set; }

    [JsonPropertyName("axTexts")]
    public string[]? AxTexts { get; set; }

    [JsonPropertyName("fileNames")]
    public string[]? FileNames { get; set; }

    [JsonPropertyName("deepContext")]
    public string? DeepContext { get; set; }

    // The focused element's human-readable description (Windows: UIA control type, class and name)
    [JsonPropertyName("focusedElementDescription")]
    public string? FocusedElementDescription { get; set; }

    // Focused element's bounding rectangle in screen coordinates (x, y, width, height). Null when
    // it cannot be read or has no area.
    [JsonPropertyName("focusedElementFrame")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ScreenRect? FocusedElementFrame { get; set; }

    /// <summary>
    /// Left out of the JSON when null, so the receiver sees an absent key rather than null.
    /// </summary>
    [JsonPropertyName("caretRect")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ScreenRect? CaretRect { get; set; }

    /// <summary>
    /// Never serialized; kept only for use inside this process.
    /// </summary>
    [JsonIgnore]
    public string? FocusedElementIdentity { get; set; }
}

/// <summary>
/// Screen coordinates in doubles, matching the frame and caret fields above.
/// </summary>
public record ScreenRect(
    [property: JsonPropertyName("x")] double X,
    [property: JsonPropertyName("y")] double Y,
    [property: JsonPropertyName("width")] double Width,
    [property: JsonPropertyName("height")] double Height);
