using System.Windows.Forms;

namespace ZenviTro;

/// <summary>
/// The process's one UI thread: an STA thread running a Windows Forms message loop. Low-level
/// hooks, WinEvent hooks and window messages are delivered only to a thread that pumps messages,
/// and always to the thread that set them up, so every hook is created and run here.
/// </summary>
public sealed class UIThreadService : IDisposable
{
    /// <summary>
    /// Completes with the thread's Control once its handle exists, or with the error that stopped
    /// it being created. Continuations run asynchronously so no caller's code runs on the UI
    /// thread.
    /// </summary>
    private readonly TaskCompletionSource<Control> _ready =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    private readonly Thread _thread;

    public static UIThreadService Instance { get; } = new();

    /// <summary>Null when the mouse hook could not be installed.</summary>
    public GlobalMouseHook MouseHook { get; private set; }

    /// <summary>Null when SpeechMike devices cannot be watched.</summary>
    public SpeechMikeMonitor SpeechMikes { get; private set; }

    /// <summary>Null when the foreground hook could not be set.</summary>
    public ForegroundWindowHook ForegroundHook { get; private set; }

    /// <summary>
    /// Returns once the hooks exist, because callers read them straight after the first access to
    /// Instance.
    /// </summary>
    private UIThreadService()
    {
        // The hooks' callbacks are dispatched by the thread's message loop, which runs until
        // Dispose ends it.
        _thread = ClipboardThreadService.StartOwnerThread("UI", _ready, () =>
        {
            MouseHook = Create("mouse hook", () => new GlobalMouseHook());
            SpeechMikes = Create("SpeechMike monitor", () => new SpeechMikeMonitor());
            ForegroundHook = Create("foreground hook", () => new ForegroundWindowHook());
        });

        // Waits without throwing; a startup error surfaces from InvokeAsync instead.
        ((IAsyncResult)_ready.Task).AsyncWaitHandle.WaitOne();
        if (_ready.Task.IsFaulted)
        {
            SelsaTix.Shared.Error("UI thread failed to start:", _ready.Task.Exception.InnerException);
        }
    }

    private static T Create<T>(string name, Func<T> create) where T : class
    {
        try
        {
            return create();
        }
        catch (Exception exception)
        {
            SelsaTix.Shared.Warning($"Could not set up the {name}: {exception.Message}");
            return null;
        }
    }

    /// <summary>
    /// Runs the action on the UI thread and completes when it does, passing on any exception from
    /// the action. If the thread failed to start, the startup error is thrown here on every call.
    /// </summary>
    public Task InvokeAsync(Action action) => ClipboardThreadService.InvokeOnAsync(_ready.Task, action);

    /// <summary>
    /// Removes the hooks on the UI thread and ends its message loop.
    /// </summary>
    public void Dispose()
    {
        if (!_ready.Task.IsCompletedSuccessfully)
        {
            return;
        }

        _ready.Task.Result.BeginInvoke(new Action(() =>
        {
            MouseHook?.Dispose();
            SpeechMikes?.Dispose();
            ForegroundHook?.Dispose();
            Application.ExitThread();
        }));
        _thread.Join();
    }
}
