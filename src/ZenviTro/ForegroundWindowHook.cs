using System.ComponentModel;
using System.Runtime.InteropServices;

namespace ZenviTro;

/// <summary>
/// WinEvent hooks that report a new window in front. Out-of-context WinEvent callbacks arrive
/// through the message loop of the thread that set the hook, so it is created on the UI thread.
/// Windows raises EVENT_SYSTEM_FOREGROUND; Wine 8 never does, but raises EVENT_OBJECT_FOCUS, which
/// also follows a change of front window. Either event only prompts a look at the window in front.
/// </summary>
public sealed class ForegroundWindowHook : IDisposable
{
    private const uint EVENT_SYSTEM_FOREGROUND = 0x0003;
    private const uint EVENT_OBJECT_FOCUS = 0x8005;
    private const uint WINEVENT_OUTOFCONTEXT = 0x0000;

    private delegate void WinEventProc(
        nint hook, uint eventType, nint window, int objectId, int childId, uint threadId, uint time);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWinEventHook(
        uint eventMin, uint eventMax, nint module, WinEventProc callback, uint processId, uint threadId, uint flags);

    [DllImport("user32.dll")]
    private static extern bool UnhookWinEvent(nint hook);

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint processId);

    // Held in a field: the native hook keeps only a pointer, which must outlive every callback.
    private readonly WinEventProc _callback;
    private nint _foregroundHook;
    private nint _focusHook;
    /// <summary>
    /// The window last reported, so focus moving inside one window reports nothing.
    /// </summary>
    private nint _lastWindow;

    /// <summary>
    /// Another window came to the front; the argument is the id of the process that owns it.
    /// </summary>
    public event Action<int> Changed;

    public ForegroundWindowHook()
    {
        _callback = HookCallback;
        _foregroundHook = SetWinEventHook(EVENT_SYSTEM_FOREGROUND, EVENT_SYSTEM_FOREGROUND, 0, _callback, 0, 0, WINEVENT_OUTOFCONTEXT);
        if (_foregroundHook == 0)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        _focusHook = SetWinEventHook(EVENT_OBJECT_FOCUS, EVENT_OBJECT_FOCUS, 0, _callback, 0, 0, WINEVENT_OUTOFCONTEXT);
        _lastWindow = GetForegroundWindow();
    }

    private void HookCallback(nint hook, uint eventType, nint window, int objectId, int childId, uint threadId, uint time)
    {
        var foreground = GetForegroundWindow();
        if (foreground == 0 || foreground == _lastWindow)
        {
            return;
        }

        _lastWindow = foreground;
        // A window that has already gone reports no owner.
        if (GetWindowThreadProcessId(foreground, out var processId) == 0 || processId == 0)
        {
            return;
        }

        try
        {
            Changed?.Invoke((int)processId);
        }
        catch (Exception ex)
        {
            // An exception must not unwind into the native callback.
            SelsaTix.Shared.Error("Foreground change handler failed:", ex);
        }
    }

    /// <summary>
    /// Removes the hooks. Called on the UI thread when UIThreadService ends.
    /// </summary>
    public void Dispose()
    {
        if (_foregroundHook != 0)
        {
            UnhookWinEvent(_foregroundHook);
            _foregroundHook = 0;
        }
        if (_focusHook != 0)
        {
            UnhookWinEvent(_focusHook);
            _focusHook = 0;
        }
    }
}
