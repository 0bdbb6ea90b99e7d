using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using FlaUI.UIA3;

namespace ZenviTro.Paste;

/// <summary>
/// The real post-session host: one worker thread runs the monitor's work in order, and the focused
/// field is read through UI Automation on the thread pool, so a slow app never holds the queue.
/// </summary>
internal sealed class PostSessionHost : IPostSessionHost, IDisposable
{
    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);

    /// <summary>
    /// Longest a read around the paste may take; the baseline read holds back Ctrl+V, so a field
    /// that answers slower is treated as unreadable.
    /// </summary>
    public static readonly TimeSpan PasteWait = TimeSpan.FromMilliseconds(200);

    private readonly UIA3Automation _uia3 = new();
    private readonly SelsaTix _logger = SelsaTix.Shared;
    private readonly BlockingCollection<Action> _queue = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();

    public PostSessionHost()
    {
        var worker = new Thread(Run) { IsBackground = true, Name = "PostSessionHost" };
        worker.Start();
    }

    public long NowMs => _clock.ElapsedMilliseconds;

    public int? ForegroundProcessId
    {
        get
        {
            var window = GetForegroundWindow();
            if (window == 0) return null;
            return GetWindowThreadProcessId(window, out var processId) != 0 ? (int)processId : null;
        }
    }

    public void Post(Action action)
    {
        // After Dispose, late timers and reads have nowhere to run and are dropped.
        try { _queue.Add(action); }
        catch (InvalidOperationException) { }
    }

    public IDisposable After(TimeSpan delay, Action action) => new Delayed(this, delay, action);

    public void ReadField(CancellationToken token, Action<FieldRead?, bool> callback)
    {
        _ = Task.Run(async () =>
        {
            var (read, stop) = await ReadWithin(Timeout.InfiniteTimeSpan, token);
            Post(() => callback(read, stop));
        });
    }

    /// <summary>Reads the focused field, or null when it cannot be read within the limit or is a
    /// password field.</summary>
    public async Task<FieldRead?> ReadAsync(TimeSpan limit)
    {
        var (read, _) = await ReadWithin(limit, CancellationToken.None);
        return read;
    }

    public void Dispose()
    {
        _queue.CompleteAdding();
        _uia3.Dispose();
    }

    private void Run()
    {
        foreach (var action in _queue.GetConsumingEnumerable())
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                _logger.Error("Post-session action failed:", ex);
            }
        }
    }

    /// <summary>A read that has not finished within the limit, or whose token is cancelled, gives
    /// no read; the UI Automation call itself cannot be abandoned and finishes unobserved.</summary>
    private async Task<(FieldRead? Read, bool Stop)> ReadWithin(TimeSpan limit, CancellationToken token)
    {
        var reading = Task.Run(ReadFocused);
        var finished = await Task.WhenAny(reading, Task.Delay(limit, token));
        return finished == reading ? reading.Result : (null, false);
    }

    private (FieldRead? Read, bool Stop) ReadFocused()
    {
        try
        {
            // Taken before the read, so of two reads the one started later counts as newer.
            var readAt = NowMs;
            var element = _uia3.FocusedElement();
            if (element == null) return (null, false);
            // A password's text must never be read, now or on any later read of this field.
            if (element.Properties.IsPassword.ValueOrDefault) return (null, true);

            string value = null;
            var valuePattern = element.Patterns.Value.PatternOrDefault;
            if (valuePattern != null)
            {
                value = valuePattern.Value.ValueOrDefault;
            }
            if (value == null)
            {
                // The whole document, as edits are tracked across the entire field.
                value = element.Patterns.Text.PatternOrDefault?.DocumentRange.GetText(-1);
            }
            if (value == null) return (null, false);

            var runtimeId = element.Properties.RuntimeId.ValueOrDefault;
            var identity = runtimeId != null && runtimeId.Length > 0 ? string.Join(".", runtimeId) : null;
            return (new FieldRead(identity, value, element.Properties.ProcessId.ValueOrDefault, readAt), false);
        }
        catch (Exception ex)
        {
            _logger.Debug($"Focused field read failed: {ex.Message}");
            return (null, false);
        }
    }

    /// <summary>A delayed post; once disposed the action never runs, even if the delay already
    /// ended and the action waits in the queue.</summary>
    private sealed class Delayed : IDisposable
    {
        private readonly CancellationTokenSource _cancel = new();

        public Delayed(PostSessionHost host, TimeSpan delay, Action action)
        {
            // Task.Delay keeps its own timer alive, so a delay whose result nobody holds (the send
            // check's) still fires.
            _ = Task.Delay(delay, _cancel.Token).ContinueWith(
                _ => host.Post(() =>
                {
                    if (!_cancel.IsCancellationRequested) action();
                }),
                TaskContinuationOptions.OnlyOnRanToCompletion);
        }

        public void Dispose() => _cancel.Cancel();
    }
}
