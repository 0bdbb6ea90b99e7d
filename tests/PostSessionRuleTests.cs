using System.Windows.Forms;
using MelmeNia.TypingHistory;
using ZenviTro.PostSessionCapture;

/// <summary>
/// PostSessionMonitor on a host of the test's own: the queue runs in order on the caller's thread,
/// timers fire only by hand, the clock and the foreground process are set by the test, and every
/// field read answers with the next scripted read.
/// </summary>
public class PostSessionRuleTests
{
    private const int App = 100;
    private const int Other = 200;

    private readonly Host host = new();
    private readonly List<PostSessionTelemetryPayload> reports = [];
    private readonly PostSessionMonitor monitor;

    public PostSessionRuleTests()
    {
        monitor = new PostSessionMonitor(host, reports.Add);
    }

    private static FieldRead Field(string value, long atMs = 0, int processId = App) =>
        new("42.7", value, processId, atMs);

    /// <summary>"Hi " pasted into as "Hi there" at 10 ms, landing read taken, insertion done.</summary>
    private void PasteThere(bool captureEdits = true)
    {
        monitor.BeginPaste(1, captureEdits, Field("Hi "));
        host.NowMs = 10;
        monitor.MarkPasted(1);
        monitor.ReadAfterPaste(1, Field("Hi there", 20));
        monitor.CompleteInsertion(1, true);
    }

    private PostSessionTelemetry Single()
    {
        var report = Assert.Single(reports);
        Assert.Equal(1, report.SessionId);
        return report.Telemetry;
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void FocusMovingToAnotherProcessEndsTheWatch(bool captureEdits)
    {
        // Without edit capture there is no baseline, so the foreground process is the owner.
        PasteThere(captureEdits);

        monitor.ForegroundChanged(App);
        Assert.Empty(reports);

        host.NowMs = 1_010;
        monitor.ForegroundChanged(Other);
        var telemetry = Single();
        Assert.Equal(PostSessionOutcome.FocusChanged, telemetry.Outcome);
        Assert.Equal(1_000, telemetry.EndMs);
        Assert.False(monitor.IsWatching);
    }

    [Fact]
    public void WatchTimesOutSixtySecondsAfterThePaste()
    {
        monitor.BeginPaste(1, false, null);
        Assert.Empty(host.Timers);
        host.NowMs = 10;
        monitor.MarkPasted(1);
        monitor.CompleteInsertion(1, true);

        host.NowMs = 60_010;
        host.Fire(TimeSpan.FromSeconds(60));

        var telemetry = Single();
        Assert.Equal(PostSessionOutcome.Timeout, telemetry.Outcome);
        Assert.Equal(60_000, telemetry.EndMs);
    }

    [Theory]
    [InlineData("", App, PostSessionOutcome.Sent)]
    [InlineData("", Other, PostSessionOutcome.FieldChanged)]
    [InlineData("Hi there", App, null)]
    public void EnterIsASendOnlyWhenTheDictatedTextLeavesTheField(
        string afterEnter, int processAfterEnter, PostSessionOutcome? expected)
    {
        PasteThere();
        host.Reads.Enqueue((Field("Hi there", 600), false));
        host.Reads.Enqueue((Field(afterEnter, 1_100, processAfterEnter), false));

        // Enter with a modifier still starts the send check.
        monitor.KeyDown(PostSessionKeys.EventOf(Keys.Return | Keys.Shift, false));
        host.Fire(PostSessionMonitor.ClearCheck);

        if (expected is null)
        {
            // The text stayed: the watch goes on, and snapshots resume.
            Assert.Empty(reports);
            Assert.True(monitor.IsWatching);
            Assert.Contains(host.Timers, timer => timer.Delay == PostSessionMonitor.Pause && !timer.Disposed);
            return;
        }

        var telemetry = Single();
        Assert.Equal(expected, telemetry.Outcome);
        Assert.Equal(PostSessionEvent.Enter, telemetry.FirstAction);
    }

    [Fact]
    public void EnterWithoutEditCaptureEndsTheWatchAsEnter()
    {
        PasteThere(captureEdits: false);

        monitor.KeyDown(PostSessionKeys.EventOf(Keys.Return, false));

        Assert.Equal(PostSessionOutcome.Enter, Single().Outcome);
    }

    [Theory]
    [InlineData(false, true, PostSessionOutcome.Unavailable)]
    [InlineData(false, false, PostSessionOutcome.InsertionFailed)]
    [InlineData(true, false, PostSessionOutcome.InsertionFailed)]
    [InlineData(true, true, PostSessionOutcome.Superseded)]
    public void InsertionResultDecidesTheOutcomeOfAnUnpastedOrFailedDelivery(
        bool pasted, bool success, PostSessionOutcome expected)
    {
        monitor.BeginPaste(1, false, null);
        if (pasted)
        {
            monitor.MarkPasted(1);
        }
        monitor.CompleteInsertion(1, success);
        // Ends the watch if the insertion result did not; a watch already ended reports nothing more.
        monitor.EndWatch();

        var telemetry = Single();
        Assert.Equal(expected, telemetry.Outcome);
        Assert.Equal(EditStatus.Discarded, telemetry.EditStatus);
    }

    [Fact]
    public void EditsAfterThePasteAreCapturedAsAHunkOnceInputPauses()
    {
        PasteThere();

        host.NowMs = 300;
        // A lone modifier is no action; the first real key is.
        monitor.KeyDown(PostSessionKeys.EventOf(Keys.LShiftKey | Keys.Shift, false));
        monitor.KeyDown(PostSessionKeys.EventOf(Keys.W, false));
        monitor.KeyDown(PostSessionKeys.EventOf(Keys.Back, false));
        // Each key restarts the pause, so only one read is pending.
        Assert.Single(host.Timers, timer => timer.Delay == PostSessionMonitor.Pause && !timer.Disposed);
        host.Reads.Enqueue((Field("Hi where", 600), false));
        host.Fire(PostSessionMonitor.Pause);
        monitor.EndWatch();

        var telemetry = Single();
        Assert.Equal(PostSessionOutcome.Superseded, telemetry.Outcome);
        Assert.Equal(PostSessionEvent.Insert, telemetry.FirstAction);
        Assert.Equal(290, telemetry.FirstActionMs);
        Assert.Equal(EditStatus.Captured, telemetry.EditStatus);
        Assert.Equal(new EditHunk(0, "there", "where"), telemetry.Hunk);
    }

    [Fact]
    public void SnapshotOfAnotherFieldEndsTheWatchAsFieldChanged()
    {
        PasteThere();

        monitor.Click();
        host.Reads.Enqueue((new FieldRead("9.9", "Hi there", App, 600), false));
        host.Fire(PostSessionMonitor.Pause);

        var telemetry = Single();
        Assert.Equal(PostSessionOutcome.FieldChanged, telemetry.Outcome);
        Assert.Equal(PostSessionEvent.Click, telemetry.FirstAction);
    }

    [Fact]
    public void DiscardedWatchNeverReports()
    {
        monitor.BeginPaste(1, true, Field("Hi "));
        monitor.MarkPasted(1);
        monitor.Discard();

        monitor.CompleteInsertion(1, true);
        monitor.ForegroundChanged(Other);
        Assert.All(host.Timers, timer => Assert.True(timer.Disposed));
        host.Fire(PostSessionMonitor.Window);

        Assert.Empty(reports);
        Assert.False(monitor.IsWatching);
    }

    [Fact]
    public void EndedWatchReportsEachSessionOnceWhenItsInsertionResultArrives()
    {
        monitor.BeginPaste(1, true, Field("Hi "));
        monitor.MarkPasted(1);
        // An interim insert on the same field joins the watch as a second delivery with its own
        // report.
        monitor.BeginPaste(2, true, Field("Hi there", 30));
        monitor.MarkPasted(2);
        monitor.ForegroundChanged(Other);
        Assert.Empty(reports);

        monitor.CompleteInsertion(1, true);
        monitor.CompleteInsertion(1, true);
        // Late ends of the same watch change nothing.
        host.Fire(PostSessionMonitor.Window);
        monitor.EndWatch();
        monitor.CompleteInsertion(2, true);

        Assert.Equal([1, 2], reports.Select(report => report.SessionId));
        Assert.All(reports, report => Assert.Equal(PostSessionOutcome.FocusChanged, report.Telemetry.Outcome));
    }

    private sealed class Host : IPostSessionHost
    {
        private readonly Queue<Action> queue = new();
        private bool running;

        public List<Timer> Timers { get; } = [];
        public Queue<(FieldRead? Read, bool Stop)> Reads { get; } = new();
        public long NowMs { get; set; }
        public int? ForegroundProcessId { get; set; } = App;

        public void Post(Action action)
        {
            queue.Enqueue(action);
            if (running)
            {
                return;
            }
            running = true;
            try
            {
                while (queue.TryDequeue(out var next))
                {
                    next();
                }
            }
            finally
            {
                running = false;
            }
        }

        public IDisposable After(TimeSpan delay, Action action)
        {
            var timer = new Timer(delay, action);
            Timers.Add(timer);
            return timer;
        }

        /// <summary>Runs the latest timer of that delay even when disposed, as a timer racing its
        /// cancellation would.</summary>
        public void Fire(TimeSpan delay)
        {
            Post(Timers.Last(timer => timer.Delay == delay).Action);
        }

        public void ReadField(CancellationToken token, Action<FieldRead?, bool> callback)
        {
            // An unscripted read fails the test here.
            var (read, stop) = Reads.Dequeue();
            Post(() => callback(read, stop));
        }
    }

    private sealed record Timer(TimeSpan Delay, Action Action) : IDisposable
    {
        public bool Disposed { get; private set; }

        public void Dispose() => Disposed = true;
    }
}
