/*
 * Turns a catalog of Windows capture endpoints into the device list given to callers and into the
 * endpoint a capture should open, and converts capture exceptions into error records carrying a
 * code and a hex HRESULT. The resolver only reads from an IWindowsAudioDeviceCatalog. The prefixed
 * ids that GetAudioDeviceInfos emits are routed back by Resolve to whatever device is the default
 * at that moment, so that entry follows default changes. A requested id that is no longer active
 * falls back with a non-fatal warning, and having no device at all throws
 * WindowsAudioCaptureException.
 */
namespace ZenviTro.Audio;

internal sealed record WindowsAudioEndpoint(
    string Id,
    string Name,
    bool? IsBluetooth = null,
    bool? HasPlaybackEndpoint = null)
{
    /// <summary>
    /// This is true only when both flags are known to be true, because a null flag counts as false,
    /// so an endpoint with unknown metadata never needs an idle release.
    /// </summary>
    internal bool RequiresIdleRelease =>
        IsBluetooth == true && HasPlaybackEndpoint == true;

    /// <summary>
    /// A null IsBluetooth always gives false, and a Bluetooth endpoint also needs its playback flag
    /// to be known.
    /// </summary>
    internal bool HasCompleteMetadata =>
        IsBluetooth == false ||
        IsBluetooth == true && HasPlaybackEndpoint != null;
}

internal sealed record WindowsAudioDeviceResolution(
    WindowsAudioEndpoint Endpoint,
    WindowsAudioCaptureError? Warning);

internal sealed record WindowsAudioCaptureError(
    string Error,
    bool IsFatal,
    string? Code = null,
    string? HResult = null)
{
    /// <summary>
    /// The HRESULT comes from the first COMException in the inner chain, falling back to the outer
    /// exception's value. Access denial wins over the HRESULT check, and every result is fatal. X8
    /// prints the int as its unsigned bit pattern, so -2147024891 becomes "0x80070005".
    /// </summary>
    internal static WindowsAudioCaptureError FromException(Exception exception)
    {
        var hResult = exception.HResult;
        for (Exception? current = exception; current != null; current = current.InnerException)
        {
            if (current is System.Runtime.InteropServices.COMException)
            {
                hResult = current.HResult;
                break;
            }
        }

        if (IsAccessDenied(exception))
        {
            return new WindowsAudioCaptureError(
                "Microphone access has not been granted. Please enable it in Windows Settings.",
                true,
                "mic_permission_denied",
                $"0x{hResult:X8}");
        }

        return new WindowsAudioCaptureError(
            exception.Message,
            true,
            hResult == unchecked((int)0x88890004)
                ? "audio_device_invalidated"
                : "audio_capture_failed",
            $"0x{hResult:X8}");
    }

    /// <summary>
    /// This walks the whole inner chain, so a denial wrapped in other exceptions still counts.
    /// unchecked is needed because the literal exceeds int.MaxValue.
    /// </summary>
    internal static bool IsAccessDenied(Exception exception)
    {
        for (Exception? current = exception; current != null; current = current.InnerException)
        {
            if (current is UnauthorizedAccessException ||
                current is System.Runtime.InteropServices.COMException comException &&
                    comException.HResult == unchecked((int)0x80070005))
            {
                return true;
            }
        }

        return false;
    }
}

internal interface IWindowsAudioDeviceCatalog
{
    IReadOnlyList<WindowsAudioEndpoint> GetActiveCaptureDevices();
    WindowsAudioEndpoint? GetDefaultCaptureDevice();
    IWindowsAudioCapture CreateCapture(WindowsAudioEndpoint endpoint);
    /// <summary>
    /// By default nothing is kept warm: TakeWarmCapture returns null and ParkCapture disposes the
    /// capture it is given.
    /// </summary>
    IWindowsAudioCapture? TakeWarmCapture(WindowsAudioEndpoint endpoint) => null;
    void ParkCapture(WindowsAudioEndpoint endpoint, IWindowsAudioCapture capture) => capture.Dispose();

    /// <summary>
    /// This re-enumerates the active devices on every call, uses an exact ordinal, case-sensitive
    /// match, and returns null when nothing matches.
    /// </summary>
    WindowsAudioEndpoint? FindCaptureDevice(string deviceId) =>
        GetActiveCaptureDevices().FirstOrDefault(device => device.Id.Equals(deviceId, StringComparison.Ordinal));
}

internal sealed class WindowsAudioDataAvailableEventArgs(byte[] data) : EventArgs
{
    internal byte[] Data { get; } = data;
}

internal sealed class WindowsAudioCaptureStoppedEventArgs(Exception? exception) : EventArgs
{
    internal Exception? Exception { get; } = exception;
}

internal static class WindowsAudioDeviceResolver
{
    internal const string DefaultDevicePrefix = "AQ_DEFAULT_";

    internal static IReadOnlyList<AudioDeviceInfo> GetAudioDeviceInfos(IWindowsAudioDeviceCatalog catalog)
    {
        var activeDevices = catalog.GetActiveCaptureDevices();
        var defaultDevice = catalog.GetDefaultCaptureDevice();
        // One extra slot is reserved for the synthetic default entry.
        var result = new List<AudioDeviceInfo>(activeDevices.Count + (defaultDevice is not null ? 1 : 0));

        if (defaultDevice is not null)
        {
            // The default device is listed twice: here under the prefixed id, and again in the
            // loop under its real id, with both entries flagged as default. The kind is
            // "bluetooth" only when IsBluetooth is true, so false and null both give "unknown".
            result.Add(new AudioDeviceInfo(
                DefaultDevicePrefix + defaultDevice.Id,
                defaultDevice.Name,
                true,
                defaultDevice.IsBluetooth == true ? "bluetooth" : "unknown"));
        }

        foreach (var device in activeDevices)
        {
            result.Add(new AudioDeviceInfo(
                device.Id,
                device.Name,
                device.Id == defaultDevice?.Id,
                device.IsBluetooth == true ? "bluetooth" : "unknown"));
        }

        return result;
    }

    internal static WindowsAudioDeviceResolution Resolve(
        IWindowsAudioDeviceCatalog catalog,
        string? requestedDeviceId)
    {
        // Any text after the prefix is ignored, so a stale prefixed id still resolves to the
        // current default. With no default, the first active device is used.
        if (string.IsNullOrWhiteSpace(requestedDeviceId) ||
            requestedDeviceId.StartsWith(DefaultDevicePrefix, StringComparison.Ordinal))
        {
            var defaultDevice =
                catalog.GetDefaultCaptureDevice() ??
                catalog.GetActiveCaptureDevices().FirstOrDefault();
            if (defaultDevice is not null)
            {
                return new WindowsAudioDeviceResolution(defaultDevice, null);
            }

            throw NoAudioDeviceException();
        }

        var requestedDevice = catalog.FindCaptureDevice(requestedDeviceId);
        if (requestedDevice is not null)
        {
            return new WindowsAudioDeviceResolution(requestedDevice, null);
        }

        // For example, if missing "abc" is requested and the default is "xyz", the result is xyz
        // with a non-fatal, code-less warning naming both ids.
        var fallbackDevice =
            catalog.GetDefaultCaptureDevice() ??
            catalog.GetActiveCaptureDevices().FirstOrDefault();
        if (fallbackDevice is null)
        {
            throw NoAudioDeviceException();
        }

        return new WindowsAudioDeviceResolution(
            fallbackDevice,
            new WindowsAudioCaptureError(
                $"Requested audio device ({requestedDeviceId}) not found. " +
                $"Falling back to device ({fallbackDevice.Id}).",
                false));
    }

    private static WindowsAudioCaptureException NoAudioDeviceException() =>
        new(new WindowsAudioCaptureError(
            "No suitable audio input device could be found.",
            true,
            "no_audio_device"));
}

/// <summary>
/// The exception Message is the error's Error text, while the full record stays available for its
/// code and fatality.
/// </summary>
internal sealed class WindowsAudioCaptureException(WindowsAudioCaptureError captureError)
    : Exception(captureError.Error)
{
    internal WindowsAudioCaptureError CaptureError { get; } = captureError;
}

/// <summary>
/// Deriving from TimeoutException lets handlers written for general timeouts catch this too.
/// </summary>
internal sealed class NativeAudioDeliveryTimeoutException()
    : TimeoutException("Timed out while delivering native audio callbacks.");
