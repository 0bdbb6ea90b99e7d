/*
 * Lists and looks up active Windows capture endpoints through NAudio's MMDevice API and caches
 * what it learns about each one in a static dictionary keyed by device ID. For each endpoint it
 * records whether it is Bluetooth, judged from the PnP enumerator names of the endpoint and its
 * parent device node. For Bluetooth endpoints it also records whether a playback endpoint shares
 * the same container ID. The catalog also holds at most one parked capture for reuse by
 * TakeWarmCapture. A timer that fires every five seconds re-reads incomplete metadata and disposes
 * the parked capture once its cached endpoint reports RequiresIdleRelease. All state is static, so
 * every instance shares the cache and the warm-capture slot.
 */
using NAudio.CoreAudioApi;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text;

internal sealed class NAudioWindowsAudioDeviceCatalog : IWindowsAudioDeviceCatalog
{
    private const int EndpointNotFoundHResult = unchecked((int)0x80070490); // HRESULT_FROM_WIN32(ERROR_NOT_FOUND)
    /// <summary>
    /// Set to 1 while ReleaseParkedHeadset is running, so timer ticks and GetActiveCaptureDevices
    /// calls that overlap skip the work instead of running it twice.
    /// </summary>
    private static int parkedRefreshInProgress;
    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Locate_DevNodeW", CharSet = CharSet.Unicode)]
    private static extern uint CM_Locate_DevNode(out uint device, string instanceId, uint flags);

    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Get_Parent")]
    private static extern uint CM_Get_Parent(out uint parent, uint device, uint flags);

    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Get_Device_IDW", CharSet = CharSet.Unicode)]
    private static extern uint CM_Get_Device_ID(uint device, StringBuilder instanceId, int length, uint flags);

    private static readonly PropertyKey DeviceEnumeratorName = new(new Guid(0xA45C254E, 0xDF1C, 0x4EFD, 0x80, 0x20, 0x67, 0xD1, 0x46, 0xA8, 0x50, 0xE0), 24);
    private static readonly PropertyKey DeviceContainerId = new(new Guid(0x8C7ED206, 0x3F8A, 0x4827, 0xB3, 0xAB, 0xAE, 0x9E, 0x1F, 0xAE, 0xFC, 0x6C), 2);
    private static readonly Guid SystemContainerId = new("00000000-0000-0000-FFFF-FFFFFFFFFFFF");
    private static readonly ConcurrentDictionary<string, WindowsAudioEndpoint> EndpointCache = new(StringComparer.Ordinal);
    /// <summary>
    /// First fires after 5 s, then every 5 s. The static field keeps the timer referenced.
    /// </summary>
    private static readonly System.Threading.Timer MetadataRetryTimer = new(_ => ReleaseParkedHeadset(), null, 5_000, 5_000);
    /// <summary>
    /// Guards warmCapture and warmCaptureDeviceId together so that they always describe the same
    /// capture.
    /// </summary>
    private static readonly object WarmCaptureLock = new();
    private static NAudioWindowsAudioCapture? warmCapture;
    private static string? warmCaptureDeviceId;

    /// <summary>
    /// Returns the cached entry unless refresh is set and the cached IsBluetooth is true or null.
    /// Endpoints known not to be Bluetooth are never re-read. A re-read keeps the cached name.
    /// Whichever thread's add or update wins, that stored value is returned.
    /// </summary>
    private static WindowsAudioEndpoint GetCachedEndpoint(MMDevice device, bool refresh = false)
    {
        EndpointCache.TryGetValue(device.ID, out var cachedEndpoint);
        if (cachedEndpoint is not null && (!refresh || cachedEndpoint.IsBluetooth == false))
        {
            return cachedEndpoint;
        }

        var endpoint = ReadEndpoint(device, cachedEndpoint?.Name ?? device.FriendlyName);
        if (cachedEndpoint is null)
        {
            EndpointCache.TryAdd(device.ID, endpoint);
        }
        else
        {
            EndpointCache.TryUpdate(device.ID, endpoint, cachedEndpoint);
        }

        return EndpointCache.TryGetValue(device.ID, out var cachedResult) ? cachedResult : endpoint;
    }

    /// <summary>
    /// Metadata that can't be read stays null rather than failing the lookup. A COM or
    /// NotImplementedException error is only logged, and the endpoint is still returned with
    /// whatever was read.
    /// </summary>
    private static WindowsAudioEndpoint ReadEndpoint(MMDevice device, string name)
    {
        bool? isBluetooth = null;
        bool? matchingPlaybackEndpoint = null;
        try
        {
            isBluetooth = IsBluetoothEndpoint(
                device.Properties[DeviceEnumeratorName]?.Value as string,
                ReadParentEnumerator(device.ID));
            // Playback endpoints are only enumerated for Bluetooth captures. All states are
            // included, so a disabled or unplugged playback side still counts as a match.
            if (isBluetooth == true && ReadContainerId(device) is { } captureContainerId)
            {
                using var enumerator = new MMDeviceEnumerator();
                var playbackDevices = enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.All);
                var containerIds = new List<Guid?>();
                for (var index = 0; index < playbackDevices.Count; index++)
                {
                    using var playbackDevice = playbackDevices[index];
                    containerIds.Add(ReadContainerId(playbackDevice));
                }
                matchingPlaybackEndpoint = HasMatchingPlaybackEndpoint(captureContainerId, containerIds);
            }
        }
        catch (Exception error) when (error is COMException or NotImplementedException)
        {
            SelsaTix.Shared.Debug("Could not read audio device metadata: " + error.Message);
        }

        return new(device.ID, name, isBluetooth, matchingPlaybackEndpoint);
    }

    private static Guid? ReadContainerId(MMDevice device)
    {
        try
        {
            return device.Properties[DeviceContainerId]?.Value is Guid value && value != Guid.Empty ? value : null;
        }
        catch (Exception error) when (error is COMException or NotImplementedException)
        {
            SelsaTix.Shared.Debug("Could not read audio device container: " + error.Message);
            return null;
        }
    }

    internal static bool? IsBluetoothEnumerator(string? enumeratorName) => enumeratorName?.ToUpperInvariant() switch
    {
        "BTHENUM" or "BTHHFENUM" or "BTHLEDEVICE" => true,
        "HDAUDIO" or "USB" or "PCI" or "INTELAUDIO" => false,
        _ => null
    };

    /// <summary>
    /// The parent's enumerator decides when it is recognised. Otherwise the endpoint's own
    /// enumerator can only confirm Bluetooth, never deny it. Parent "USB" with driver "BTHENUM"
    /// gives false. An unknown parent with driver "BTHENUM" gives true, and with driver "USB" gives
    /// null.
    /// </summary>
    internal static bool? IsBluetoothEndpoint(string? driverEnumerator, string? parentEnumerator) =>
        IsBluetoothEnumerator(parentEnumerator) ?? (IsBluetoothEnumerator(driverEnumerator) == true ? true : null);

    /// <summary>
    /// Finds the endpoint's software device node, then its parent, and returns the text before the
    /// first backslash of the parent's instance ID, such as "USB" from "USB\VID_...". Any nonzero
    /// cfgmgr32 return code gives null.
    /// </summary>
    private static string? ReadParentEnumerator(string endpointId)
    {
        if (CM_Locate_DevNode(out var device, @"SWD\MMDEVAPI\" + endpointId, 0) != 0 ||
            CM_Get_Parent(out var parent, device, 0) != 0)
        {
            return null;
        }

        var instanceId = new StringBuilder(200);
        return CM_Get_Device_ID(parent, instanceId, instanceId.Capacity, 0) == 0 ?
            instanceId.ToString().Split('\\', 2)[0] :
            null;
    }

    /// <summary>
    /// Returns null when the capture container is unknown, empty or the system container. Returns
    /// true when any playback container equals it. Returns false only when every playback container
    /// is known and none matches.
    /// </summary>
    internal static bool? HasMatchingPlaybackEndpoint(Guid? captureContainerId, IReadOnlyCollection<Guid?> playbackContainerIds)
    {
        if (captureContainerId is null || captureContainerId == Guid.Empty || captureContainerId == SystemContainerId)
        {
            return null;
        }

        if (playbackContainerIds.Contains(captureContainerId))
        {
            return true;
        }

        return playbackContainerIds.Any(id => id is null || id == Guid.Empty) ? null : false;
    }

    /// <summary>
    /// Reads the slot under the lock, then does the metadata work outside it. Before clearing the
    /// slot it checks again that the same capture is still parked, so a capture taken or replaced
    /// in the meantime is not disposed. Dispose runs outside the lock. Errors are logged, and the
    /// in-progress flag is always reset.
    /// </summary>
    private static void ReleaseParkedHeadset(bool retryMetadata = true)
    {
        if (Interlocked.Exchange(ref parkedRefreshInProgress, 1) != 0)
        {
            return;
        }

        try
        {
            string? parkedDeviceId;
            IWindowsAudioCapture? parkedCapture;
            lock (WarmCaptureLock)
            {
                parkedDeviceId = warmCaptureDeviceId;
                parkedCapture = warmCapture;
            }
            if (parkedDeviceId is null || parkedCapture is null)
            {
                return;
            }

            EndpointCache.TryGetValue(parkedDeviceId, out var endpoint);
            if (retryMetadata && (endpoint is null || !endpoint.HasCompleteMetadata))
            {
                endpoint = TryReadEndpoint(parkedDeviceId, refresh: true);
            }
            if (endpoint?.RequiresIdleRelease != true)
            {
                return;
            }

            lock (WarmCaptureLock)
            {
                if (!ReferenceEquals(warmCapture, parkedCapture))
                {
                    return;
                }
                warmCapture = null;
                warmCaptureDeviceId = null;
            }
            parkedCapture.Dispose();
        }
        catch (Exception error)
        {
            SelsaTix.Shared.Debug("Could not refresh parked audio device: " + error.Message);
        }
        finally
        {
            Volatile.Write(ref parkedRefreshInProgress, 0);
        }
    }

    /// <summary>
    /// Hands over ownership of the parked capture only when it belongs to this endpoint's ID and is
    /// still in the Parked state, and empties the slot. Otherwise returns null and leaves the slot
    /// as it is.
    /// </summary>
    public IWindowsAudioCapture? TakeWarmCapture(WindowsAudioEndpoint endpoint)
    {
        lock (WarmCaptureLock)
        {
            if (warmCapture is null || warmCaptureDeviceId != endpoint.Id || warmCapture.State != WindowsAudioCaptureState.Parked)
            {
                return null;
            }

            var capture = warmCapture;
            warmCapture = null;
            warmCaptureDeviceId = null;
            return capture;
        }
    }

    /// <summary>
    /// A capture that isn't an NAudioWindowsAudioCapture, isn't Parked, or whose cached endpoint
    /// needs idle release is disposed at once. Otherwise it takes the slot, and any different
    /// capture that was parked there is disposed outside the lock.
    /// </summary>
    public void ParkCapture(WindowsAudioEndpoint endpoint, IWindowsAudioCapture capture)
    {
        if (capture is not NAudioWindowsAudioCapture parked ||
            parked.State != WindowsAudioCaptureState.Parked ||
            (EndpointCache.TryGetValue(endpoint.Id, out var cachedEndpoint) && cachedEndpoint.RequiresIdleRelease))
        {
            capture.Dispose();
            return;
        }

        NAudioWindowsAudioCapture? previous;
        lock (WarmCaptureLock)
        {
            previous = ReferenceEquals(warmCapture, parked) ? null : warmCapture;
            warmCapture = parked;
            warmCaptureDeviceId = endpoint.Id;
        }
        previous?.Dispose();
    }

    /// <summary>
    /// Device IDs are collected first and each MMDevice is released. Then endpoints are read in
    /// parallel, each with its own enumerator. Endpoints that failed or stopped being active end up
    /// as null and are dropped. Cache entries for IDs no longer listed are removed.
    /// </summary>
    public IReadOnlyList<WindowsAudioEndpoint> GetActiveCaptureDevices()
    {
        using var enumerator = new MMDeviceEnumerator();
        var devices = enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active);
        var deviceIds = new List<string>(devices.Count);
        for (var index = 0; index < devices.Count; index++)
        {
            using var device = devices[index];
            deviceIds.Add(device.ID);
        }

        var endpoints = new WindowsAudioEndpoint?[deviceIds.Count];
        Parallel.For(0, deviceIds.Count, index => endpoints[index] = TryReadEndpoint(deviceIds[index], refresh: true));
        foreach (var deviceId in EndpointCache.Keys.Except(deviceIds).ToArray())
        {
            EndpointCache.TryRemove(deviceId, out _);
        }
        // Metadata was just refreshed above, so only the idle-release check is repeated here.
        ReleaseParkedHeadset(retryMetadata: false);
        return endpoints.OfType<WindowsAudioEndpoint>().ToList();
    }

    /// <summary>
    /// Any exception gives null. The state and data flow are checked again because the device can
    /// change between listing and reading.
    /// </summary>
    private static WindowsAudioEndpoint? TryReadEndpoint(string deviceId, bool refresh = false)
    {
        if (EndpointCache.TryGetValue(deviceId, out var cached) && (!refresh || cached.IsBluetooth == false))
        {
            return cached;
        }

        try
        {
            using var enumerator = new MMDeviceEnumerator();
            using var device = enumerator.GetDevice(deviceId);
            return device.State != DeviceState.Active || device.DataFlow != DataFlow.Capture
                ? null
                : GetCachedEndpoint(device, refresh);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Only "not found" maps to null. Other COM errors reach the caller. Cached data is used
    /// without a refresh.
    /// </summary>
    public WindowsAudioEndpoint? GetDefaultCaptureDevice()
    {
        using var enumerator = new MMDeviceEnumerator();
        try
        {
            using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console);
            return GetCachedEndpoint(device);
        }
        catch (COMException error) when (error.HResult == EndpointNotFoundHResult)
        {
            return null;
        }
    }

    public WindowsAudioEndpoint? FindCaptureDevice(string deviceId)
    {
        using var enumerator = new MMDeviceEnumerator();
        try
        {
            using var device = enumerator.GetDevice(deviceId);
            return device.State != DeviceState.Active || device.DataFlow != DataFlow.Capture
                ? null
                : GetCachedEndpoint(device);
        }
        catch (COMException error) when (error.HResult == EndpointNotFoundHResult)
        {
            return null;
        }
    }

    /// <summary>
    /// Always builds a new capture for the endpoint ID and leaves the warm-capture slot as it is.
    /// </summary>
    public IWindowsAudioCapture CreateCapture(WindowsAudioEndpoint endpoint)
    {
        return new NAudioWindowsAudioCapture(endpoint.Id);
    }
}
