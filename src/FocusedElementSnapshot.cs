/// <summary>
/// Identity and human-readable description of the focused UI element.
/// </summary>
public readonly record struct FocusedElementSnapshot(string Description, string Identity);

/// <summary>
/// Frame and caret geometry of the focused element, expressed as screen rects.
/// </summary>
public readonly record struct FocusedElementGeometry(ScreenRect Frame, ScreenRect Caret);
