/*
 * Watches which processes are capturing audio from Windows microphones and reports changes.
 * Configure starts or stops a background Monitor loop. Once a second the loop takes a snapshot
 * through SnapshotAsync, which lets concurrent callers share one in-flight ReadSnapshot.
 * ReadSnapshot walks the active capture endpoints and their active sessions, groups the devices by
 * owning process id, and uses IsAqua to mark processes that descend from this process or from the
 * configured app pid. The gate lock guards the cancellation source, the worker list, the pending
 * snapshot and the app pid, and DisposeAsync cancels the loop and awaits the tracked workers.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

internal sealed class WindowsMeetingMicrophones : IAsyncDisposable
{
    /// <summary>
    /// Receives each change notification; Monitor calls it while holding gate.
    /// </summary>
    private readonly Action<Message> send;
    private readonly object gate = new();
    private readonly List<Task> workers = new();
    /// <summary>
    /// Maps an endpoint id to a single MeetingInputDevice that is reused across snapshots.
    /// </summary>
    private readonly Dictionary<string, MeetingInputDevice> knownDevices = new();
    /// <summary>
    /// Non-null while a monitor loop should run; a loop compares this reference with its own source
    /// to learn whether it is still current.
    /// </summary>
    private CancellationTokenSource? cancellation;
    /// <summary>
    /// The read currently in flight, shared by overlapping SnapshotAsync calls.
    /// </summary>
    private Task<MeetingInputSnapshot>? pendingSnapshot;
    private int? appProcessId;

    [DllImport("ntdll.dll")]
    private static extern int NtQueryInformationProcess(
        IntPtr process,
        int informationClass,
        out ProcessBasicInformation information,
        int length,
        out int returnLength);

    internal WindowsMeetingMicrophones(Action<Message> send)
    {
        this.send = send;
    }

    internal void Configure(bool enabled, int? appPid)
    {
        lock (gate)
        {
            // Updated even when a loop already runs, so the next snapshot uses the new pid.
            appProcessId = appPid;

            if (!enabled)
            {
                // Only signals the loop; the loop's finally block disposes the source.
                cancellation?.Cancel();
                cancellation = null;
                return;
            }

            if (cancellation is not null)
            {
                // Enabling again while running keeps the single existing loop.
                return;
            }

            var owner = new CancellationTokenSource();
            cancellation = owner;
            // Drops finished workers so the list does not grow over repeated enable and disable
            // cycles.
            workers.RemoveAll(task => task.IsCompleted);
            workers.Add(Task.Run(() => Monitor(owner)));
        }
    }

    internal async Task<MeetingInputSnapshot> SnapshotAsync()
    {
        Task<MeetingInputSnapshot> query;

        lock (gate)
        {
            // Joins an in-flight read if there is one, so Monitor and an external caller that
            // arrive together get the same result from one read.
            query = pendingSnapshot ??= Task.Run(ReadSnapshot);
        }

        try
        {
            return await query;
        }
        finally
        {
            lock (gate)
            {
                // Every awaiter reaches this block; the first one clears the field, and later ones
                // find null or a newer read and leave it alone.
                if (ReferenceEquals(pendingSnapshot, query))
                {
                    pendingSnapshot = null;
                }
            }
        }
    }

    private MeetingInputDevice InputDevice(MMDevice device)
    {
        var key = device.ID;
        // The friendly name is captured on first sight and is not refreshed afterwards.
        if (!knownDevices.TryGetValue(key, out var known))
        {
            knownDevices[key] = known = new(key, device.FriendlyName);
        }

        return known;
    }

    private MeetingInputSnapshot ReadSnapshot()
    {
        var sessions = new Dictionary<int, List<MeetingInputDevice>>();
        MeetingInputDevice? defaultDevice = null;
        var failures = 0;
        var processListQuerySucceeded = true;

        using var enumerator = new MMDeviceEnumerator();
        // If there is no default communications microphone, defaultDevice stays null and the
        // snapshot is still built.
        try
        {
            using var defaultAudio = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications);
            defaultDevice = InputDevice(defaultAudio);
        }
        catch (COMException) { }

        try
        {
            foreach (var endpoint in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
            {
                using (endpoint)
                {
                    try
                    {
                        var manager = endpoint.AudioSessionManager;
                        var sessionCollection = manager.Sessions;
                        for (var index = 0; index < sessionCollection.Count; index++)
                        {
                            using var session = sessionCollection[index];
                            try
                            {
                                if (session.State != AudioSessionState.AudioSessionStateActive)
                                {
                                    continue;
                                }

                                // The checked cast turns an out-of-range id into an
                                // OverflowException, which is counted as a failure instead of
                                // wrapping to a wrong pid.
                                var pid = checked((int)session.GetProcessID);
                                if (pid <= 0)
                                {
                                    continue;
                                }

                                if (!sessions.TryGetValue(pid, out var inputs))
                                {
                                    sessions[pid] = inputs = new();
                                }

                                var input = InputDevice(endpoint);
                                // Deduplicates by device id, so two sessions of pid 4321 on the
                                // same microphone give one entry.
                                if (inputs.All(existing => existing.Id != input.Id))
                                {
                                    inputs.Add(input);
                                }
                            }
                            catch (Exception error) when (error is COMException or OverflowException)
                            {
                                // Any counted failure stops Monitor from publishing this snapshot.
                                failures++;
                            }
                        }
                    }
                    catch (COMException)
                    {
                        failures++;
                    }
                }
            }
        }
        catch (COMException)
        {
            // A failed enumeration marks the snapshot as incomplete, because the sessions gathered
            // so far may be partial.
            processListQuerySucceeded = false;
        }

        int? currentAppPid;
        lock (gate)
        {
            // Read under gate because Configure can change it from another thread.
            currentAppPid = appProcessId;
        }
        var snapshotProcesses = new List<MeetingInputProcess>();
        foreach (var (pid, inputs) in sessions)
        {
            try
            {
                // The process may have exited since its session was read; the resulting exceptions
                // are counted below.
                using var process = Process.GetProcessById(pid);
                var executableName = $"{process.ProcessName}.exe";
                snapshotProcesses.Add(new(
                    pid,
                    executableName,
                    process.ProcessName,
                    IsAqua(process, currentAppPid),
                    inputs.OrderBy(device => device.Id).ToArray()));
            }
            catch (Exception error) when (error is ArgumentException or InvalidOperationException or Win32Exception)
            {
                failures++;
            }
        }

        // Sorting by pid here, and by device id above, makes the serialized JSON deterministic, so
        // Monitor's string comparison only sees real changes.
        var activeProcesses = snapshotProcesses.OrderBy(process => process.Pid).ToArray();
        return new(activeProcesses, defaultDevice, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), processListQuerySucceeded, failures);
    }

    private async Task Monitor(CancellationTokenSource owner)
    {
        string? lastPayload = null;

        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
            while (true)
            {
                try
                {
                    var snapshot = await SnapshotAsync();
                    // Incomplete snapshots are neither sent nor stored as lastPayload.
                    if (snapshot is { ProcessListQuerySucceeded: true, ProcessPropertyFailureCount: 0 })
                    {
                        var payload = JsonSerializer.Serialize(snapshot.ActiveProcesses);
                        lock (gate)
                        {
                            // A loop whose source was cancelled, or replaced by a later Configure,
                            // stops here without sending.
                            if (!ReferenceEquals(cancellation, owner) || owner.IsCancellationRequested)
                            {
                                break;
                            }

                            // Only ActiveProcesses is compared, so a change of default device or
                            // timestamp alone sends nothing.
                            if (payload != lastPayload)
                            {
                                send(Message.Create(
                                    MessageType.MicrophoneActivityChanged,
                                    snapshot.Activity()));
                                lastPayload = payload;
                            }
                        }
                    }
                }
                catch (Exception error)
                {
                    // The error is logged and polling resumes on the next tick.
                    SelsaTix.Shared.Warning($"Meeting microphone observation failed: {error.Message}");
                }

                // Cancelling the owner token throws OperationCanceledException, which the filtered
                // catch below swallows.
                if (!await timer.WaitForNextTickAsync(owner.Token))
                {
                    break;
                }
            }
        }
        catch (OperationCanceledException) when (owner.IsCancellationRequested)
        {
        }
        finally
        {
            lock (gate)
            {
                // Clears the field only while it is still this loop's source, so a newer loop's
                // source survives.
                if (ReferenceEquals(cancellation, owner))
                {
                    cancellation = null;
                }
            }

            // Each loop owns its source and disposes it here.
            owner.Dispose();
        }
    }

    /// <summary>
    /// Walks up the parent chain and returns true if the process or any ancestor is this process or
    /// appPid; for a chain 900 → 500 → this process, the result is true.
    /// </summary>
    private static bool IsAqua(Process process, int? appPid)
    {
        var current = process.Id;
        var visited = new HashSet<int>();

        // The visited set ends the walk if the chain loops back on itself, and a non-positive id
        // also ends it.
        while (current > 0 && visited.Add(current))
        {
            if (current == Environment.ProcessId || current == appPid)
            {
                return true;
            }

            try
            {
                using var candidate = Process.GetProcessById(current);
                var result = NtQueryInformationProcess(
                    candidate.Handle,
                    0,
                    out var information,
                    Marshal.SizeOf<ProcessBasicInformation>(),
                    out _);
                // A nonzero status means the parent could not be read, so the process is treated
                // as unrelated.
                if (result != 0)
                {
                    return false;
                }

                current = checked((int)information.ParentProcessId);
            }
            catch (Exception error) when (error is ArgumentException or InvalidOperationException or Win32Exception or OverflowException)
            {
                return false;
            }
        }

        return false;
    }

    public async ValueTask DisposeAsync()
    {
        Task[] owned;
        lock (gate)
        {
            cancellation?.Cancel();
            cancellation = null;
            owned = workers.ToArray();
        }

        // Awaits outside the lock so the loops' finally blocks can take gate.
        await Task.WhenAll(owned);
    }

    /// <summary>
    /// Laid out to match the native structure; only ParentProcessId is read.
    /// </summary>
    private struct ProcessBasicInformation
    {
        public IntPtr Reserved1;
        public IntPtr PebBaseAddress;
        public IntPtr Reserved2;
        public IntPtr Reserved3;
        public IntPtr ProcessId;
        public IntPtr ParentProcessId;
    }
}
