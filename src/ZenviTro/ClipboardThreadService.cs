using System.Windows.Forms;

namespace ZenviTro;

/// <summary>
/// One long-lived thread that owns the clipboard for the whole process. Every clipboard operation in
/// the bridge goes through this single STA thread, which standardises apartment behaviour and lets a
/// <see cref="Control"/> — and its handle — be shared for the process's lifetime.
/// </summary>
internal sealed class ClipboardThreadService
{
    /// <summary>
    /// Completes with the thread's Control once its handle exists, or with the error that stopped
    /// it being created. Continuations run asynchronously so no caller's code runs on the clipboard
    /// thread.
    /// </summary>
    private readonly TaskCompletionSource<Control> _ready =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    private ClipboardThreadService()
    {
        StartOwnerThread("Aqua clipboard", _ready, () => { });
    }

    /// <summary>
    /// Starts a background STA thread that owns a Control, runs setUp there and then the message
    /// loop that carries out BeginInvoke calls until the thread is told to exit; ready completes
    /// with the Control, or with the error that stopped it being created. UIThreadService's thread
    /// is built the same way and shares this.
    /// </summary>
    internal static Thread StartOwnerThread(string name, TaskCompletionSource<Control> ready, Action setUp)
    {
        var thread = new Thread(() =>
        {
            Control owner;
            try
            {
                owner = new Control();
                // Reading Handle creates the window on this thread, so BeginInvoke sends calls
                // here.
                _ = owner.Handle;
            }
            catch (Exception exception)
            {
                ready.SetException(exception);
                return;
            }
            using (owner)
            {
                setUp();
                ready.SetResult(owner);
                // Runs the message loop that carries out BeginInvoke calls for the rest of the
                // process's life, or until Application.ExitThread is called on this thread.
                Application.Run();
            }
        })
        {
            // A background thread does not keep the process alive when it exits.
            IsBackground = true,
            Name = name,
        };

        // Must be set before Start; OLE clipboard calls and Windows Forms windows need a
        // single-threaded apartment.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return thread;
    }

    /// <summary>
    /// Runs the action on the clipboard thread and completes when it does, passing on any exception
    /// from the action. If the thread failed to start, the startup error is thrown here on every
    /// call.
    /// </summary>
    public Task InvokeAsync(Action action) => InvokeOnAsync(_ready.Task, action);

    /// <summary>
    /// Runs the action on the thread that owns the Control once it is ready; UIThreadService's
    /// thread is built the same way and shares this.
    /// </summary>
    internal static async Task InvokeOnAsync(Task<Control> ready, Action action)
    {
        var owner = await ready.ConfigureAwait(false);
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        owner.BeginInvoke(new Action(() =>
        {
            try
            {
                action();
                completion.SetResult();
            }
            catch (Exception exception)
            {
                completion.SetException(exception);
            }
        }));

        await completion.Task.ConfigureAwait(false);
    }

    public static ClipboardThreadService Instance { get; } = new();
}
