/*
 * Mutes the default playback device with a volume fade and later restores it. Mute and Unmute
 * return at once and run on the thread pool. _operationLock serializes that work so a fade
 * finishes before the next operation starts, while _stateLock guards the flag and saved level
 * shared across those tasks. Muting fades to zero over 400 ms in ten steps, sets the endpoint mute
 * and records the pre-fade level. Unmuting clears the mute, fades back over half that time and
 * then drops the record. Disposal cancels _cts, waits briefly for work in flight, then disposes
 * the lock, enumerator and token source.
 */
using System.Threading.Tasks;
using NAudio.CoreAudioApi;

public class WindowsAudioManager : IAsyncDisposable, IDisposable
{
    /// <summary>
    /// Set only after a mute succeeds. Unmute acts only when it is true, so an Unmute without a
    /// successful Mute does nothing.
    /// </summary>
    private bool _didMuteAudio = false;
    /// <summary>
    /// Scalar level from 0 to 1 taken before the fade. When it is null, unmuting clears the mute
    /// without restoring a level.
    /// </summary>
    private float? _savedVolume;
    private readonly SemaphoreSlim _operationLock = new(1, 1);
    private readonly object _stateLock = new();
    /// <summary>
    /// Cancelled by either Dispose method. Mute and Unmute check it first and pass its token to
    /// their queued work.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private readonly SelsaTix _logger;

    // Fade configuration
    private readonly bool _useFadeOut = true;
    /// <summary>
    /// Restoring uses half of this duration, which is 200 ms.
    /// </summary>
    private readonly TimeSpan _fadeOutDuration = TimeSpan.FromMilliseconds(400);
    private readonly int _fadeSteps = 10;

    /// <summary>
    /// Stays null if construction failed, in which case GetDefaultDevice returns null and both
    /// operations do nothing.
    /// </summary>
    private MMDeviceEnumerator? _deviceEnumerator;

    public WindowsAudioManager()
    {
        _logger = SelsaTix.Shared;
        InitializeEnumerator();
    }

    private void InitializeEnumerator()
    {
        try
        {
            _deviceEnumerator = new MMDeviceEnumerator();
        }
        catch (Exception ex)
        {
            _logger.Error("Failed to initialize audio enumerator: " + ex.Message);
        }
    }

    private MMDevice? GetDefaultDevice()
    {
        try
        {
            // The default device is fetched fresh on each call, so an unmute follows the current
            // default even if it changed after muting. Callers dispose the returned device.
            return _deviceEnumerator?.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        }
        catch (Exception)
        {
            // Device might be temporarily unavailable
            return null;
        }
    }

    /// <summary>
    /// Errors are only logged. Two Mute calls in a row are harmless because the second sees
    /// _didMuteAudio and returns.
    /// </summary>
    public void Mute()
    {
        if (_cts.IsCancellationRequested) return;

        // Fire and forget, don't block the caller
        _ = Task.Run(async () =>
        {
            try
            {
                await MuteAsync(_cts.Token);
            }
            catch (OperationCanceledException)
            {
                // Expected during shutdown
            }
            catch (Exception ex)
            {
                _logger.Error("Mute task failed: " + ex.Message);
            }
        }, _cts.Token);
    }

    public void Unmute()
    {
        if (_cts.IsCancellationRequested) return;

        _ = Task.Run(async () =>
        {
            try
            {
                await UnmuteAsync(_cts.Token);
            }
            catch (OperationCanceledException)
            {
                // Expected during shutdown
            }
            catch (Exception ex)
            {
                _logger.Error("Unmute task failed: " + ex.Message);
            }
        }, _cts.Token);
    }

    private async Task MuteAsync(CancellationToken cancellationToken)
    {
        // The wait honors the token, so calls still queued here end once disposal cancels _cts.
        await _operationLock.WaitAsync(cancellationToken);
        try
        {
            await MuteSyncAsync(cancellationToken);
        }
        finally
        {
            _operationLock.Release();
        }
    }

    private async Task UnmuteAsync(CancellationToken cancellationToken)
    {
        await _operationLock.WaitAsync(cancellationToken);
        try
        {
            await UnmuteSyncAsync(cancellationToken);
        }
        finally
        {
            _operationLock.Release();
        }
    }

    private async Task MuteSyncAsync(CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested) return;

        lock (_stateLock)
        {
            // Prevents a second mute from overwriting the saved level with zero.
            if (_didMuteAudio) return;
        }

        using var device = GetDefaultDevice();
        if (device == null) return;

        var settings = GetVolumeSettings(device);
        // A device the user already muted is left unrecorded, so a later Unmute keeps it muted.
        if (settings == null || settings.Value.muted) return;

        float volumeToSave = settings.Value.volume;
        bool success;

        // A level of zero skips the fade and is saved as 0.
        if (_useFadeOut && volumeToSave > 0)
        {
            success = await FadeVolumeAsync(device, volumeToSave, 0f, _fadeOutDuration, cancellationToken);
            if (success)
            {
                success = SetSystemMute(device, true);
            }
        }
        else
        {
            success = SetSystemMute(device, true);
        }

        if (success)
        {
            lock (_stateLock)
            {
                _savedVolume = volumeToSave;
                _didMuteAudio = true;
            }
        }
        else
        {
            // Puts back the pre-fade level when the fade or mute fails. For example, a fade from
            // 0.5 cancelled after four steps sits at 0.3 and returns to 0.5.
            SetSystemVolume(device, volumeToSave);
        }
    }

    private async Task UnmuteSyncAsync(CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested) return;

        bool shouldRestore;
        float? targetVolume;

        lock (_stateLock)
        {
            shouldRestore = _didMuteAudio;
            targetVolume = _savedVolume;
        }

        if (!shouldRestore) return;

        using var device = GetDefaultDevice();
        if (device == null)
        {
            // The device is gone, so the record is dropped and no level is restored.
            ResetState();
            return;
        }

        if (!SetSystemMute(device, false))
        {
            _logger.Error("Failed to unmute system audio");
            ResetState();
            return;
        }

        if (targetVolume.HasValue)
        {
            await RestoreVolumeAsync(device, targetVolume.Value, cancellationToken);
        }

        ResetState();
    }

    private async Task RestoreVolumeAsync(MMDevice device, float targetVolume, CancellationToken cancellationToken)
    {
        if (!_useFadeOut)
        {
            SetSystemVolume(device, targetVolume);
            return;
        }

        // After a mute this reads 0, so the fade climbs from silence. A failed read also falls
        // back to 0.
        float currentVolume = GetVolumeSettings(device)?.volume ?? 0;

        // When the current level is within 0.01 of the target, it is set directly without a fade.
        if (Math.Abs(currentVolume - targetVolume) > 0.01f)
        {
            await FadeVolumeAsync(device, currentVolume, targetVolume,
                TimeSpan.FromMilliseconds(_fadeOutDuration.TotalMilliseconds * 0.5), cancellationToken);
        }
        else
        {
            SetSystemVolume(device, targetVolume);
        }
    }

    private void ResetState()
    {
        lock (_stateLock)
        {
            _didMuteAudio = false;
            _savedVolume = null;
        }
    }

    private async Task<bool> FadeVolumeAsync(MMDevice device, float startVolume, float endVolume, TimeSpan duration, CancellationToken cancellationToken)
    {
        // With 400 ms and ten steps, each step is 40 ms, and nine delays make about 360 ms in
        // total.
        var stepDuration = duration / _fadeSteps;
        // Positive when fading down and negative when fading up. From 0.5 to 0, each step is 0.05,
        // giving levels 0.45 down to 0.0.
        var volumeStep = (startVolume - endVolume) / _fadeSteps;
        var minVolume = Math.Min(startVolume, endVolume);
        var maxVolume = Math.Max(startVolume, endVolume);

        for (int i = 0; i < _fadeSteps; i++)
        {
            if (cancellationToken.IsCancellationRequested) return false;

            // Clamping keeps float drift from overshooting either endpoint.
            var newVolume = Math.Clamp(startVolume - (volumeStep * (i + 1)), minVolume, maxVolume);

            if (!SetSystemVolume(device, newVolume))
            {
                return false;
            }

            // No delay after the last step. The exact endVolume is then set below to absorb
            // rounding. A cancelled delay does not throw: the loop's check then returns false, so
            // the caller can put the level back.
            if (i < _fadeSteps - 1)
            {
                await Task.Delay(stepDuration, cancellationToken).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
            }
        }

        if (cancellationToken.IsCancellationRequested) return false;

        return SetSystemVolume(device, endVolume);
    }

    /// <summary>
    /// Returns null when the read fails, and each caller treats that as its own fallback.
    /// </summary>
    private (float volume, bool muted)? GetVolumeSettings(MMDevice device)
    {
        try
        {
            return (device.AudioEndpointVolume.MasterVolumeLevelScalar, device.AudioEndpointVolume.Mute);
        }
        catch (Exception ex)
        {
            _logger.Error("Failed to get volume settings: " + ex.Message);
            return null;
        }
    }

    private bool SetSystemMute(MMDevice device, bool mute)
    {
        try
        {
            device.AudioEndpointVolume.Mute = mute;
            return true;
        }
        catch (Exception ex)
        {
            _logger.Error("Failed to set mute: " + ex.Message);
            return false;
        }
    }

    private bool SetSystemVolume(MMDevice device, float volume)
    {
        try
        {
            // Values outside the 0 to 1 range are clamped before they are set.
            device.AudioEndpointVolume.MasterVolumeLevelScalar = Math.Clamp(volume, 0f, 1f);
            return true;
        }
        catch (Exception ex)
        {
            _logger.Error("Failed to set volume: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// The lock is taken and released at once only to wait up to five seconds for an operation in
    /// flight, while queued operations end through the cancelled token.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _cts.Cancel();

        // Wait for a running operation to finish, but don't block forever
        try
        {
            if (await _operationLock.WaitAsync(TimeSpan.FromSeconds(5)))
            {
                _operationLock.Release();
            }
        }
        catch (ObjectDisposedException)
        {
            // Already disposed
        }

        _operationLock?.Dispose();
        _deviceEnumerator?.Dispose();
        _cts?.Dispose();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Same sequence as DisposeAsync, but it blocks the caller for up to two seconds.
    /// </summary>
    public void Dispose()
    {
        _cts.Cancel();

        // Wait briefly for a running operation to finish
        try
        {
            if (_operationLock.Wait(TimeSpan.FromSeconds(2)))
            {
                _operationLock.Release();
            }
        }
        catch (ObjectDisposedException)
        {
            // Already disposed
        }

        _operationLock?.Dispose();
        _deviceEnumerator?.Dispose();
        _cts?.Dispose();
        GC.SuppressFinalize(this);
    }
}
