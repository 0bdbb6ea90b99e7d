/// <summary>
/// Immutable result of stopping a native audio capture session, with optional capture details.
/// </summary>
internal sealed record NativeAudioSessionStopResult(
    NativeAudioStopStatus Status,
    string? CaptureId,
    NativeAudioStopReason? Reason,
    long? ConnectionGeneration);
