namespace ZenviTro.PostSessionCapture;

/// <summary>What PostSessionMonitor needs from its surroundings: one queue that runs its work in
/// order, a clock, timers, the foreground process and reads of the focused field.</summary>
public interface IPostSessionHost
{
    /// <summary>Runs actions one at a time, in the order posted, off the caller's thread.</summary>
    void Post(Action action);

    /// <summary>Posts the action once the delay has passed; disposing the result cancels it.</summary>
    IDisposable After(TimeSpan delay, Action action);

    long NowMs { get; }

    /// <summary>The process owning the foreground window, or null when there is none.</summary>
    int? ForegroundProcessId { get; }

    /// <summary>Reads the focused field off the monitor's thread and hands the read back through
    /// Post; the read is null when nothing readable has focus, and stop means no further read of
    /// this field may be made (a password field).</summary>
    void ReadField(CancellationToken token, Action<FieldRead?, bool> callback);
}
