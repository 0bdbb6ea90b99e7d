using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ZenviTro;

/// <summary>
/// A low-level mouse hook (WH_MOUSE_LL). It calls back on the thread that created it, so it is
/// created on the UI thread and its events are raised there. Clicks are only observed, never
/// swallowed.
/// </summary>
public sealed class GlobalMouseHook : IDisposable
{
    private const int WH_MOUSE_LL = 14;
    private const int WM_LBUTTONDOWN = 0x0201;
    private const int WM_RBUTTONDOWN = 0x0204;
    private const int WM_MBUTTONDOWN = 0x0207;
    private const int WM_MBUTTONUP = 0x0208;
    private const int WM_XBUTTONDOWN = 0x020B;
    private const int WM_XBUTTONUP = 0x020C;
    private const uint XBUTTON1 = 0x0001;

    private delegate nint LowLevelMouseProc(int nCode, nint wParam, nint lParam);

    [StructLayout(LayoutKind.Sequential)]
    private struct MSLLHOOKSTRUCT
    {
        public int X;
        public int Y;
        public uint MouseData;
        public uint Flags;
        public uint Time;
        public nuint ExtraInfo;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int idHook, LowLevelMouseProc callback, nint module, uint threadId);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnhookWindowsHookEx(nint hook);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hook, int nCode, nint wParam, nint lParam);

    [DllImport("kernel32.dll")]
    private static extern nint GetModuleHandle(string moduleName);

    // Held in a field: the native hook keeps only a pointer, which must outlive every callback.
    private readonly LowLevelMouseProc _callback;
    private nint _hook;

    /// <summary>Any button went down.</summary>
    public event EventHandler ButtonDown;

    /// <summary>The primary button went down (the right one when the buttons are swapped).</summary>
    public event EventHandler PrimaryButtonDown;

    /// <summary>
    /// The middle and X buttons as the key codes Hotkey names Mouse3, Mouse4 and Mouse5, with
    /// true on down and false on up, so KeyboardManager can match them as hotkeys.
    /// </summary>
    internal event Action<uint, bool> ButtonKeyChanged;

    public GlobalMouseHook()
    {
        _callback = HookCallback;
        _hook = SetWindowsHookEx(WH_MOUSE_LL, _callback, GetModuleHandle(null), 0);
        if (_hook == 0)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }
    }

    private nint HookCallback(int nCode, nint wParam, nint lParam)
    {
        if (nCode >= 0)
        {
            try
            {
                HandleMessage((int)wParam, lParam);
            }
            catch (Exception ex)
            {
                // An exception must not unwind into the native hook chain.
                SelsaTix.Shared.Error("Mouse hook handler failed:", ex);
            }
        }

        return CallNextHookEx(_hook, nCode, wParam, lParam);
    }

    private void HandleMessage(int message, nint lParam)
    {
        switch (message)
        {
            case WM_LBUTTONDOWN:
            case WM_RBUTTONDOWN:
                ButtonDown?.Invoke(this, EventArgs.Empty);
                var primary = SystemInformation.MouseButtonsSwapped ? WM_RBUTTONDOWN : WM_LBUTTONDOWN;
                if (message == primary)
                {
                    PrimaryButtonDown?.Invoke(this, EventArgs.Empty);
                }
                break;

            case WM_MBUTTONDOWN:
                ButtonDown?.Invoke(this, EventArgs.Empty);
                ButtonKeyChanged?.Invoke((uint)Keys.MButton, true);
                break;

            case WM_MBUTTONUP:
                ButtonKeyChanged?.Invoke((uint)Keys.MButton, false);
                break;

            case WM_XBUTTONDOWN:
            case WM_XBUTTONUP:
                {
                    var isDown = message == WM_XBUTTONDOWN;
                    if (isDown)
                    {
                        ButtonDown?.Invoke(this, EventArgs.Empty);
                    }

                    // The high word of mouseData says which X button it was.
                    var data = Marshal.PtrToStructure<MSLLHOOKSTRUCT>(lParam);
                    var key = (data.MouseData >> 16) == XBUTTON1 ? Keys.XButton1 : Keys.XButton2;
                    ButtonKeyChanged?.Invoke((uint)key, isDown);
                    break;
                }
        }
    }

    /// <summary>
    /// Removes the hook. Called on the UI thread when UIThreadService ends.
    /// </summary>
    public void Dispose()
    {
        if (_hook != 0)
        {
            UnhookWindowsHookEx(_hook);
            _hook = 0;
        }
    }
}
