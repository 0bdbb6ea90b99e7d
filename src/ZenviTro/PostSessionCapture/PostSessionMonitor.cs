using ZenviTro.Paste;

namespace ZenviTro.PostSessionCapture;

/// <summary>The coordinator's post-session monitor: one watch per hotkey hold, spanning the
/// paste that follows its key-up — how long the pasted text survives without send-behavior
/// evidence, watching its own post-paste edits, and what ends it (send, focus loss) — and, when
/// the held dictation inserts interim text during the hold, one delivery session per insert, all
/// on the watch that covers the final paste.</summary>
public sealed class PostSessionMonitor(IPostSessionHost host, Action<PostSessionTelemetryPayload> report)
{
    /// <summary>A watch not ended by a send-behavior event within this window just stops: the text has been in the field a full minute without the honest end-of-use signal, and whether it is retained is unknown to us.</summary>
    public static readonly TimeSpan Window = TimeSpan.FromSeconds(60);
    /// <summary>How long input must pause before the watched field is read again.</summary>
    public static readonly TimeSpan Pause = TimeSpan.FromMilliseconds(250);
    /// <summary>Delay between Enter and the check whether the field was cleared.</summary>
    public static readonly TimeSpan ClearCheck = TimeSpan.FromMilliseconds(500);
    /// <summary>
    /// Upper bound in milliseconds on a watch's end time; 600,000 ms is ten minutes, ten times
    /// Window.
    /// </summary>
    public const int MaxEndMs = 600_000;

    private readonly IPostSessionHost _host = host;
    private readonly Action<PostSessionTelemetryPayload> _report = report;
    private PostSessionWatch? _activeWatch;
    /// <summary>
    /// Mirror of whether a watch exists, written only through the watch setter so KeyDown, Click
    /// and ForegroundChanged can skip posting from the input thread without touching _activeWatch.
    /// </summary>
    private volatile bool _watching;
    /// <summary>
    /// Ended watches whose deliveries still await CompleteInsertion; ReportReady adds them and
    /// removes them once every session is reported.
    /// </summary>
    private readonly List<PostSessionWatch> _closingWatches = [];

    private PostSessionWatch? watch
    {
        get => _activeWatch;
        set
        {
            _activeWatch = value;
            _watching = value != null;
        }
    }

    public bool IsWatching => _watching;

    /// <summary>Starts the next delivery's watch when a held hotkey finishes paste. The first delivery creates the watch; interim inserts on the same field attach to it (shared baseline, shared edit history).</summary>
    public void BeginPaste(
        int sessionId,
        bool captureEdits,
        FieldRead? baseline,
        int? readMs = null,
        int? waitMs = null)
    {
        _host.Post(() =>
        {
            // Without edit capture the baseline is dropped, so SameField cannot match and every
            // paste starts a fresh watch.
            baseline = captureEdits ? baseline : null;
            var session = new PostSessionWatch.Session(sessionId)
            {
                PasteReadMs = readMs,
                PasteWaitMs = waitMs,
            };
            var active = watch;
            // An interim insert joins the active watch only while it is undecided, no send check
            // is out, and the baseline reads as the same field; otherwise the old watch ends as
            // Superseded.
            if (active != null && active.Outcome == null && !active.CheckingSend
                && active.SameField(baseline) is { } follow)
            {
                Absorb(follow, active);
                active.Sessions.Add(session);
                return;
            }
            End(PostSessionOutcome.Superseded);
            // Without a baseline the foreground process stands in as the owner that
            // ForegroundChanged compares against.
            var processId = baseline?.ProcessId ?? _host.ForegroundProcessId;
            watch = new PostSessionWatch(captureEdits, baseline, processId);
            watch.Sessions.Add(session);
        });
    }

    /// <summary>Marks when a delivery's paste landed and starts the watch's timeout.</summary>
    public void MarkPasted(int sessionId, int? pasteMs = null)
    {
        // The time is taken before posting, so the paste time does not include the wait in the
        // host queue.
        var pasted = _host.NowMs;
        _host.Post(() =>
        {
            var current = watch;
            if (current == null) return;
            var session = current.Sessions.Find(session => session.Id == sessionId);
            // A second mark for the same delivery is ignored, so a repeat cannot restart the
            // timeout.
            if (session == null || session.PastedAtMs != null) return;
            session.PastedAtMs = pasted;
            session.PasteMs = pasteMs;
            // Each pasted delivery restarts the full 60-second Window; the timeout counts from the
            // latest paste on the watch.
            current.TimeoutTimer?.Dispose();
            current.TimeoutTimer = _host.After(
                Window,
                () => Finish(current, PostSessionOutcome.Timeout));
        });
    }

    /// <summary>Folds the read taken right after a delivery's paste; a read from another field leaves that delivery unanchored.</summary>
    public void ReadAfterPaste(int sessionId, FieldRead? read)
    {
        _host.Post(() =>
        {
            var current = watch;
            if (current == null || current.Tracker == null || current.Outcome != null || current.CheckingSend) return;
            var session = current.Sessions.Find(session => session.Id == sessionId);
            if (session == null) return;
            if (current.SameField(read) is { } same)
            {
                Absorb(same, current);
                return;
            }
            // A delivery that never anchored a span is marked failed, so Absorb stops picking it
            // and the next delivery can anchor instead.
            if (session.SpanIndex == null) session.AnchorFailed = true;
        });
    }

    /// <summary>Records one delivery's insertion result and reports it once its watch has ended.</summary>
    public void CompleteInsertion(int sessionId, bool success)
    {
        _host.Post(() =>
        {
            // The active watch is searched first, then watches that ended but still wait on
            // insertion results.
            var candidates = watch != null ? _closingWatches.Prepend(watch) : _closingWatches;
            var owner = candidates.FirstOrDefault(candidate =>
                candidate.Sessions.Any(session => session.Id == sessionId));
            if (owner == null) return;
            owner.Sessions.First(session => session.Id == sessionId).InsertionSucceeded = success;
            // A watch with no paste yet cannot observe anything, so a result arriving then ends it
            // as Unavailable.
            if (!owner.HasPaste) Finish(owner, PostSessionOutcome.Unavailable);
            ReportReady(owner);
        });
    }

    /// <summary>Records a user key while watching; Enter starts a send check.</summary>
    public void KeyDown(PostSessionEvent? userEvent)
    {
        if (!_watching || userEvent is not { } action) return;
        // The event time is taken on the calling thread so Record gets the key time and not the
        // dequeue time.
        var pressed = _host.NowMs;
        _host.Post(() =>
        {
            var current = watch;
            if (current == null || current.Outcome != null || !current.HasPaste) return;
            // Enter is recorded before the send check starts, so it shows up in the edit history
            // whatever the check decides.
            current.Record(action, pressed);
            if (action == PostSessionEvent.Enter)
            {
                Enter(current);
                return;
            }
            ScheduleSnapshot(current);
        });
    }

    /// <summary>Records a mouse click while watching.</summary>
    public void Click()
    {
        if (!_watching) return;
        var clicked = _host.NowMs;
        _host.Post(() =>
        {
            var current = watch;
            if (current == null || current.Outcome != null || !current.HasPaste) return;
            current.Record(PostSessionEvent.Click, clicked);
            ScheduleSnapshot(current);
        });
    }

    /// <summary>Foreground focus changed; only to a different process counts against the watch.</summary>
    public void ForegroundChanged(int processId)
    {
        if (!_watching) return;
        _host.Post(() =>
        {
            var current = watch;
            if (current != null && current.Outcome is null
                && current.ProcessId is { } owner && processId != owner)
            {
                Finish(current, PostSessionOutcome.FocusChanged);
            }
        });
    }

    /// <summary>The next transcript ended the current watch without implying send behavior occurred.</summary>
    public void EndWatch()
    {
        _host.Post(() => End(PostSessionOutcome.Superseded));
    }

    /// <summary>Stops watching without reporting an outcome (failed pastes).</summary>
    public void Discard()
    {
        _host.Post(() =>
        {
            watch?.Stop();
            watch = null;
            _closingWatches.Clear();
        });
    }

    /// <summary>Folds a read into the tracker; older reads are dropped. The first pasted delivery without a span anchors its span from this read.</summary>
    private void Absorb(FieldRead read, PostSessionWatch current)
    {
        // Reads may complete out of order; one older than the last folded read would roll the
        // tracker back.
        if (current.Tracker == null || read.ReadAtMs < current.LastReadAtMs) return;
        current.LastReadAtMs = read.ReadAtMs;
        // Only one delivery anchors per read: the first that has pasted, has not failed insertion,
        // and has no span yet.
        var absorbingSession = current.Sessions.Find(session =>
            session.PastedAtMs is { } && session.InsertionSucceeded != false
            && session.SpanIndex == null && !session.AnchorFailed);
        if (absorbingSession == null) { current.Tracker.Apply(read.Value); return; }
        if (current.Tracker.AddDictation(read.Value) is { } idx)
        {
            absorbingSession.SpanIndex = idx;
            return;
        }
        // The tracker could not locate the dictation, so this delivery stays unanchored and later
        // reads only apply edits.
        absorbingSession.AnchorFailed = true;
    }

    /// <summary>Debounces a snapshot read until input pauses.</summary>
    private void ScheduleSnapshot(PostSessionWatch current)
    {
        if (!current.CanRead || current.CheckingSend) return;
        // Each new key or click resets the 250 ms timer, so only the last input before a pause
        // triggers a read.
        current.SnapshotTimer?.Dispose();
        current.SnapshotTimer = _host.After(Pause, () =>
        {
            current.SnapshotTimer = null;
            Snapshot(current);
        });
    }

    /// <summary>One capture at a time; a request arriving while one is out reads again once it returns.</summary>
    private void Snapshot(PostSessionWatch current)
    {
        // Requests made while a read is out collapse into one re-read.
        if (current.SnapshotReading) { current.SnapshotAgain = true; return; }
        current.SnapshotReading = true;
        Read(current, read =>
        {
            current.SnapshotReading = false;
            var readAgain = current.SnapshotAgain;
            current.SnapshotAgain = false;
            // A read that returns after the watch ended, or while a send check owns reads, is
            // dropped so it cannot end the watch a second time.
            if (current.Outcome != null || current.CheckingSend || current.ReadsStopped) return;
            if (current.SameField(read) is not { } same)
            {
                Finish(current, PostSessionOutcome.FieldChanged);
                return;
            }
            Absorb(same, current);
            // One deferred request is served only after this result is folded, so reads never
            // overlap.
            if (readAgain && current.CanRead) Snapshot(current);
        });
    }

    /// <summary>One read of the focused field under the watch's cancellation; a stop from the host ends all further reads.</summary>
    private void Read(PostSessionWatch current, Action<FieldRead?> completion)
    {
        _host.ReadField(current.Reads.Token, (read, stop) =>
        {
            if (stop)
            {
                // The host's stop is permanent for the watch; cancelling the token aborts reads
                // still pending under it.
                current.ReadsStopped = true;
                current.Reads.Cancel();
            }
            completion(read);
        });
    }

    /// <summary>Enter was pressed: read the field, then check after a short delay whether the dictated text left it.</summary>
    private void Enter(PostSessionWatch current)
    {
        // With no readable tracker, Enter itself is the only evidence, so the watch ends as Enter.
        if (!current.CanRead || current.Tracker is not { } tracker)
        {
            Finish(current, PostSessionOutcome.Enter);
            return;
        }
        if (current.CheckReading)
        {
            // A second Enter during a check read is deferred; CheckRead restarts the check when
            // the read returns.
            current.ReturnAgain = true;
            return;
        }
        // The check number lets callbacks from an older check see that a newer Enter replaced
        // them.
        var check = ++current.Returns;
        current.CheckingSend = true;
        // Snapshots pause during the check so a debounced read cannot report FieldChanged while
        // the field is being cleared.
        current.SnapshotTimer?.Dispose();
        current.SnapshotTimer = null;
        CheckRead(current, read =>
        {
            if (!IsCurrentCheck()) return;
            // The pre-send read is folded only when it is non-blank, so a field that is already
            // empty does not erase the dictated spans before they are compared.
            if (current.SameField(read) is { } before && !string.IsNullOrWhiteSpace(before.Value))
            {
                Absorb(before, current);
            }
            // Only non-empty span texts count; an empty one is contained in every string and would
            // hide a send.
            var dictated = tracker.SpanTexts.Where(text => text.Length > 0).ToList();
            if (dictated.Count == 0 || current.ReadsStopped)
            {
                Finish(current, PostSessionOutcome.Enter);
                return;
            }
            _host.After(ClearCheck, () =>
            {
                if (!IsCurrentCheck()) return;
                CheckRead(current, after =>
                {
                    if (!IsCurrentCheck()) return;
                    if (after == null)
                    {
                        Finish(current, PostSessionOutcome.Enter);
                        return;
                    }
                    // Sent means the same process still has focus and none of the dictated texts
                    // remains in the field after 500 ms.
                    if (after.ProcessId == current.ProcessId
                        && !dictated.Any(text => after.Value.Contains(text, StringComparison.Ordinal)))
                    {
                        Finish(current, PostSessionOutcome.Sent);
                        return;
                    }
                    if (current.SameField(after) is not { } kept)
                    {
                        Finish(current, PostSessionOutcome.FieldChanged);
                        return;
                    }
                    // The text stayed in the field, so the watch goes on and normal snapshots
                    // resume.
                    current.CheckingSend = false;
                    Absorb(kept, current);
                    ScheduleSnapshot(current);
                });
            });
        });

        bool IsCurrentCheck() => current.Outcome == null && current.Returns == check;
    }

    /// <summary>A send-check read; an Enter pressed while it was out restarts the check instead.</summary>
    private void CheckRead(PostSessionWatch current, Action<FieldRead?> completion)
    {
        current.CheckReading = true;
        Read(current, read =>
        {
            current.CheckReading = false;
            // A deferred Enter drops this result and starts a new check with a higher number.
            if (current.ReturnAgain)
            {
                current.ReturnAgain = false;
                if (current.Outcome == null) Enter(current);
                return;
            }
            completion(read);
        });
    }

    /// <summary>Ends a watch once with its outcome and reports its finished deliveries.</summary>
    private void Finish(PostSessionWatch current, PostSessionOutcome outcome)
    {
        // The first outcome wins; later Finish calls for the same watch do nothing.
        if (current.Outcome != null) return;
        current.Outcome = outcome;
        current.EndedAtMs = _host.NowMs;
        current.Stop();
        // Only the active watch is cleared; a superseded one may already have been replaced.
        if (ReferenceEquals(watch, current)) watch = null;
        ReportReady(current);
    }

    private void End(PostSessionOutcome outcome)
    {
        if (watch != null) Finish(watch, outcome);
    }

    /// <summary>Reports each finished delivery of an ended watch once; an ended watch still awaiting results stays in the closing list.</summary>
    private void ReportReady(PostSessionWatch current)
    {
        // Deliveries are reported only after the watch ends and once their insertion result is
        // known.
        if (current.Outcome != null)
        {
            foreach (var session in current.Sessions.Where(session =>
                !session.Reported && session.InsertionSucceeded != null))
            {
                session.Reported = true;
                _report(current.Payload(session, _host.NowMs));
            }
        }
        // A watch whose deliveries are all reported leaves the closing list.
        if (current.Sessions.All(session => session.Reported))
        {
            _closingWatches.Remove(current);
            return;
        }
        // The active watch is never parked in the list; CompleteInsertion finds it through watch.
        if (current.Outcome != null && !ReferenceEquals(watch, current)
            && !_closingWatches.Contains(current))
        {
            _closingWatches.Add(current);
        }
    }
}
