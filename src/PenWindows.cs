/*
 * Lists top-level windows that are visible, not minimized, not tool or no-activate, not cloaked,
 * have a non-empty frame and a title. Each entry gives the window's screen rectangle, owning
 * process name and title, and the result also reports the listing time in milliseconds.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

internal static class PenWindows
{
    /// <summary>
    /// These are the Win32 GWL_EXSTYLE index, the WS_EX_TOOLWINDOW and WS_EX_NOACTIVATE style bits,
    /// and the DWMWA_EXTENDED_FRAME_BOUNDS and DWMWA_CLOAKED attributes.
    /// </summary>
    private const int ExtendedStyle = -20;
    private const int ToolWindow = 0x0000_0080;
    private const int NoActivate = 0x0800_0000;
    private const int ExtendedFrameBounds = 9;
    private const int Cloaked = 14;

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowCallback callback, IntPtr data);
    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr window);
    [DllImport("user32.dll")]
    private static extern bool IsIconic(IntPtr window);
    [DllImport("user32.dll")]
    private static extern IntPtr GetShellWindow();
    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    private static extern int GetWindowLong(IntPtr window, int index);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr window, StringBuilder text, int capacity);
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);
    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(IntPtr window, int attribute, out Rect value, int size);
    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(IntPtr window, int attribute, out int value, int size);

    public static object List()
    {
        var started = Stopwatch.GetTimestamp();
        var windows = new List<object>();
        // Caches each process name by id, so a process is looked up once per call.
        var owners = new Dictionary<uint, string>();
        // Reused for every window; titles longer than its capacity come back truncated.
        var title = new StringBuilder(512);
        var shell = GetShellWindow();

        EnumWindows((window, _) =>
        {
            if (window == shell || !IsWindowVisible(window) || IsIconic(window) ||
                (GetWindowLong(window, ExtendedStyle) & (ToolWindow | NoActivate)) != 0)
            {
                return true;
            }

            // Since && binds tighter than ||, cloaking only excludes a window when the attribute
            // read succeeds; a failed bounds read, an empty rectangle or an empty title also
            // excludes it.
            if (DwmGetWindowAttribute(window, Cloaked, out int cloaked, 4) == 0 && cloaked != 0 ||
                DwmGetWindowAttribute(window, ExtendedFrameBounds, out Rect rect, Marshal.SizeOf<Rect>()) != 0 ||
                rect.Right <= rect.Left || rect.Bottom <= rect.Top ||
                GetWindowText(window, title, title.Capacity) == 0)
            {
                return true;
            }

            GetWindowThreadProcessId(window, out uint processId);
            if (!owners.TryGetValue(processId, out var owner))
            {
                try
                {
                    using var process = Process.GetProcessById((int)processId);
                    owner = process.ProcessName;
                }
                catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception)
                {
                    // A process that has exited or cannot be read gets an empty name, and that
                    // empty name is cached too.
                    owner = "";
                }

                owners[processId] = owner;
            }

            // The edge coordinates are converted to x, y, width and height.
            windows.Add(new
            {
                rect = new ScreenRect(rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top),
                process = owner,
                title = title.ToString(),
            });
            // Returning true keeps the enumeration going.
            return true;
        }, IntPtr.Zero);
        return new { windows, listMs = Stopwatch.GetElapsedTime(started).TotalMilliseconds };
    }

    private delegate bool EnumWindowCallback(IntPtr window, IntPtr data);
    /// <summary>
    /// Field order matches the Win32 RECT layout that DwmGetWindowAttribute fills in.
    /// </summary>
    private struct Rect
    {
        public int Left, Top, Right, Bottom;
    }
}
