namespace ZenviTro.PostSessionCapture;

/// <summary>One read of the focused field: which element it was, its text, the process owning it,
/// and when the read was taken on the host's clock.</summary>
/// <param name="Element">The element's identity, its UI Automation runtime id joined with dots;
/// null when the element gives none, so it never matches another read.</param>
public sealed record FieldRead(string? Element, string Value, int ProcessId, long ReadAtMs);
