namespace ZenviTro.PostSessionCapture;

/// <summary>One watch of the field a dictation was pasted into, with its delivery sessions, the
/// edit history built from the baseline, its timers and the read state PostSessionMonitor keeps
/// on it. Touched only on the host's queue.</summary>
internal sealed class PostSessionWatch
{
    /// <summary>The baseline read; its element and process define the watched field.</summary>
    private readonly FieldRead? _field;
    private PostSessionEvent? _firstAction;
    private long _firstActionAtMs;

    public PostSessionWatch(bool captureEdits, FieldRead? baseline, int? processId)
    {
        _field = baseline;
        ProcessId = processId;
        if (captureEdits && baseline != null)
        {
            Tracker = new EditTracker(baseline.Value);
            // Reads taken before the baseline are older than the tracker's starting value.
            LastReadAtMs = baseline.ReadAtMs;
        }
    }

    /// <summary>One delivery pasted under the watch, reported as its own telemetry payload.</summary>
    public sealed class Session(int id)
    {
        public int Id { get; } = id;
        public int? PasteReadMs { get; init; }
        public int? PasteWaitMs { get; init; }
        public int? PasteMs { get; set; }
        public long? PastedAtMs { get; set; }
        /// <summary>The tracker span holding this delivery's text, once a read located it.</summary>
        public int? SpanIndex { get; set; }
        public bool AnchorFailed { get; set; }
        /// <summary>Null until the insertion result arrives; a session is reported only after it.</summary>
        public bool? InsertionSucceeded { get; set; }
        public bool Reported { get; set; }
    }

    public List<Session> Sessions { get; } = [];
    /// <summary>The process that owns the watched field; focus moving to another one ends the watch.</summary>
    public int? ProcessId { get; }
    /// <summary>Null when edits are not captured or there was no baseline.</summary>
    public EditTracker? Tracker { get; }
    public PostSessionOutcome? Outcome { get; set; }
    public long? EndedAtMs { get; set; }
    public long LastReadAtMs { get; set; }
    public IDisposable? TimeoutTimer { get; set; }
    public IDisposable? SnapshotTimer { get; set; }
    /// <summary>Cancelled when the watch stops or the host forbids further reads.</summary>
    public CancellationTokenSource Reads { get; } = new();
    public bool ReadsStopped { get; set; }
    public bool SnapshotReading { get; set; }
    public bool SnapshotAgain { get; set; }
    public bool CheckReading { get; set; }
    public bool ReturnAgain { get; set; }
    public bool CheckingSend { get; set; }
    /// <summary>Number of the latest send check, so callbacks of a replaced check can tell.</summary>
    public int Returns { get; set; }

    public bool HasPaste => Sessions.Any(session => session.PastedAtMs != null);

    /// <summary>Reads only serve the edit history, so a watch without a tracker never reads.</summary>
    public bool CanRead => Tracker != null && !ReadsStopped;

    /// <summary>The read when it is of the watched field (same element in the same process), else null.</summary>
    public FieldRead? SameField(FieldRead? read) =>
        read != null && _field?.Element != null
        && read.Element == _field.Element && read.ProcessId == _field.ProcessId
            ? read
            : null;

    /// <summary>Keeps the first user action and its time; later ones change nothing.</summary>
    public void Record(PostSessionEvent action, long atMs)
    {
        if (_firstAction != null) return;
        _firstAction = action;
        _firstActionAtMs = atMs;
    }

    public void Stop()
    {
        TimeoutTimer?.Dispose();
        TimeoutTimer = null;
        SnapshotTimer?.Dispose();
        SnapshotTimer = null;
        Reads.Cancel();
    }

    /// <summary>The telemetry of one session of this ended watch; times count from the session's paste.</summary>
    public PostSessionTelemetryPayload Payload(Session session, long nowMs)
    {
        // A session that never pasted has nothing to time, so its end is 0.
        var endMs = session.PastedAtMs is { } pastedAt
            ? (int)Math.Clamp((EndedAtMs ?? nowMs) - pastedAt, 0, PostSessionMonitor.MaxEndMs)
            : 0;
        // An action that came before this session's paste (during an interim insert) is not a
        // reaction to it.
        var firstAction = session.PastedAtMs is { } pasted && _firstActionAtMs >= pasted ? _firstAction : null;
        int? firstActionMs = firstAction != null ? (int)(_firstActionAtMs - session.PastedAtMs!.Value) : null;
        // Without a located span there is no text to compare, so no hunk can be given.
        var edit = Tracker != null && session.SpanIndex is { } span
            ? Tracker.Result(span)
            : EditResult.Discarded;
        // A failed insertion outranks how the watch ended; otherwise the watch's outcome, which
        // ReportReady guarantees is set.
        var outcome = session.InsertionSucceeded == false
            ? PostSessionOutcome.InsertionFailed
            : Outcome.Value;
        return new PostSessionTelemetryPayload(
            session.Id,
            new PostSessionTelemetry(
                outcome,
                endMs,
                firstAction,
                firstActionMs,
                edit.Status,
                edit.Hunk,
                session.PasteMs,
                session.PasteReadMs,
                session.PasteWaitMs));
    }
}
