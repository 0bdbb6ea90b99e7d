using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ZenviTro;

/// <summary>
/// Reports the app in front each time it changes, from UIThreadService's foreground hook. The
/// name is resolved the way AutomationService resolves display names, and the process name
/// serves as the bundle id, as it does in the context.
/// </summary>
public sealed class ForegroundAppMonitor : IDisposable
{
    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint processId);

    private ForegroundWindowHook _hook;
    /// <summary>
    /// The process last in front, so moving between windows of one app is not reported again.
    /// </summary>
    private int _lastProcessId;

    public event Action<FrontAppPayload> Changed;

    /// <summary>
    /// Only later changes are reported; the app in front now is taken as already known. Without a
    /// foreground hook nothing is reported.
    /// </summary>
    public void Start()
    {
        _hook = UIThreadService.Instance.ForegroundHook;
        if (_hook == null)
        {
            return;
        }

        _lastProcessId = ForegroundProcessId();
        _hook.Changed += HandleForegroundChanged;
    }

    /// <summary>
    /// The app in front now, or null when no window is in front or its process has gone.
    /// </summary>
    public static FrontAppPayload Current()
    {
        var processId = ForegroundProcessId();
        return processId == 0 ? null : Describe(processId);
    }

    private void HandleForegroundChanged(int processId)
    {
        if (processId == _lastProcessId)
        {
            return;
        }

        _lastProcessId = processId;
        if (Describe(processId) is { } app)
        {
            Changed?.Invoke(app);
        }
    }

    private static int ForegroundProcessId()
    {
        var window = GetForegroundWindow();
        if (window == 0)
        {
            return 0;
        }

        GetWindowThreadProcessId(window, out var processId);
        return (int)processId;
    }

    private static FrontAppPayload Describe(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            var processName = process.ProcessName;
            var name = AutomationService.ResolveProcessDisplayName(
                processName,
                () => process.MainModule?.FileVersionInfo);
            return new FrontAppPayload(name, processName, processId);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception)
        {
            // The process exited before it could be read.
            return null;
        }
    }

    public void Dispose()
    {
        if (_hook != null)
        {
            _hook.Changed -= HandleForegroundChanged;
            _hook = null;
        }
    }
}
