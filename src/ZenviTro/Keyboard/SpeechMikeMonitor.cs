using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ZenviTro.Keyboard;

/// <summary>
/// Watches SpeechMike HID devices through Raw Input on a message-only window of the UI thread.
/// Device arrivals and removals come as WM_DEVICECHANGE for the HID interface class; each
/// WM_INPUT report is read for the HID Button page usages held, whose numbers are the
/// SpeechMikeButton values, and the difference from the last report gives presses and releases.
/// </summary>
public sealed class SpeechMikeMonitor : IDisposable
{
    /// <summary>USB vendor id of Philips Speech Processing, which makes the SpeechMike.</summary>
    private const uint SpeechMikeVendorId = 0x0911;
    private const ushort GenericDesktopUsagePage = 0x01;
    private const ushort ButtonUsagePage = 0x09;

    private const int WM_INPUT = 0x00FF;
    private const int WM_DEVICECHANGE = 0x0219;
    private const int DBT_DEVICEARRIVAL = 0x8000;
    private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
    private const int DBT_DEVTYP_DEVICEINTERFACE = 5;
    private const uint DEVICE_NOTIFY_WINDOW_HANDLE = 0;
    private const uint RIM_TYPEHID = 2;
    private const uint RIDEV_INPUTSINK = 0x00000100;
    private const uint RID_INPUT = 0x10000003;
    private const uint RIDI_PREPARSEDDATA = 0x20000005;
    private const uint RIDI_DEVICEINFO = 0x2000000b;
    private const int HidP_Input = 0;
    private const int HIDP_STATUS_SUCCESS = 0x00110000;
    private static readonly nint HWND_MESSAGE = -3;
    private static readonly Guid HidInterfaceClass = new("4D1E55B2-F16F-11CF-88CB-001111000030");

    [StructLayout(LayoutKind.Sequential)]
    private struct RAWINPUTDEVICELIST
    {
        public nint Device;
        public uint Type;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RAWINPUTDEVICE
    {
        public ushort UsagePage;
        public ushort Usage;
        public uint Flags;
        public nint Target;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RAWINPUTHEADER
    {
        public uint Type;
        public uint Size;
        public nint Device;
        public nint WParam;
    }

    /// <summary>
    /// RID_DEVICE_INFO with only its HID member laid out; 32 bytes covers the largest member of the
    /// union.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 32)]
    private struct RID_DEVICE_INFO
    {
        [FieldOffset(0)] public uint Size;
        [FieldOffset(4)] public uint Type;
        [FieldOffset(8)] public uint VendorId;
        [FieldOffset(12)] public uint ProductId;
        [FieldOffset(20)] public ushort UsagePage;
        [FieldOffset(22)] public ushort Usage;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DEV_BROADCAST_DEVICEINTERFACE
    {
        public int Size;
        public int DeviceType;
        public int Reserved;
        public Guid ClassGuid;
        public char Name;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint GetRawInputDeviceList([Out] RAWINPUTDEVICELIST[] devices, ref uint count, uint size);

    [DllImport("user32.dll", EntryPoint = "GetRawInputDeviceInfoW")]
    private static extern uint GetRawInputDeviceInfo(nint device, uint command, ref RID_DEVICE_INFO data, ref uint size);

    [DllImport("user32.dll", EntryPoint = "GetRawInputDeviceInfoW")]
    private static extern uint GetRawInputDeviceInfo(nint device, uint command, nint data, ref uint size);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterRawInputDevices(RAWINPUTDEVICE[] devices, uint count, uint size);

    [DllImport("user32.dll")]
    private static extern uint GetRawInputData(nint rawInput, uint command, nint data, ref uint size, uint headerSize);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint RegisterDeviceNotification(nint recipient, ref DEV_BROADCAST_DEVICEINTERFACE filter, uint flags);

    [DllImport("user32.dll")]
    private static extern bool UnregisterDeviceNotification(nint notification);

    [DllImport("hid.dll")]
    private static extern int HidP_GetUsages(
        int reportType, ushort usagePage, ushort linkCollection, [Out] ushort[] usages, ref uint usageLength,
        nint preparsedData, byte[] report, uint reportLength);

    /// <summary>
    /// One HID collection of a SpeechMike: its parsed report descriptor and the buttons its last
    /// report held.
    /// </summary>
    private sealed class Device(nint preparsedData)
    {
        public nint PreparsedData { get; } = preparsedData;
        public HashSet<SpeechMikeButton> Held { get; set; } = [];
    }

    private sealed class MessageWindow(SpeechMikeMonitor owner) : NativeWindow
    {
        protected override void WndProc(ref System.Windows.Forms.Message m)
        {
            owner.HandleMessage(m.Msg, m.WParam, m.LParam);
            // DefWindowProc also frees the raw input behind WM_INPUT.
            base.WndProc(ref m);
        }
    }

    private readonly MessageWindow _window;
    private readonly nint _notification;
    private readonly Dictionary<nint, Device> _devices = [];
    private readonly HashSet<(ushort UsagePage, ushort Usage)> _registered = [];

    /// <summary>A SpeechMike was plugged in.</summary>
    public event EventHandler Connected;

    /// <summary>
    /// A button as its SpeechMike.KeyCode, with true on press and false on release, so
    /// KeyboardManager can match it as a hotkey.
    /// </summary>
    internal event Action<uint, bool> ButtonKeyChanged;

    public bool HasDevice => _devices.Count > 0;

    /// <summary>
    /// Must run on the UI thread: the window's messages arrive through that thread's loop.
    /// </summary>
    public SpeechMikeMonitor()
    {
        _window = new MessageWindow(this);
        _window.CreateHandle(new CreateParams { Parent = HWND_MESSAGE });

        var filter = new DEV_BROADCAST_DEVICEINTERFACE
        {
            Size = Marshal.SizeOf<DEV_BROADCAST_DEVICEINTERFACE>(),
            DeviceType = DBT_DEVTYP_DEVICEINTERFACE,
            ClassGuid = HidInterfaceClass,
        };
        _notification = RegisterDeviceNotification(_window.Handle, ref filter, DEVICE_NOTIFY_WINDOW_HANDLE);
        if (_notification == 0)
        {
            var error = Marshal.GetLastWin32Error();
            _window.DestroyHandle();
            throw new Win32Exception(error);
        }

        Scan();
    }

    private void HandleMessage(int message, nint wParam, nint lParam)
    {
        try
        {
            if (message == WM_INPUT)
            {
                ReadInput(lParam);
            }
            else if (message == WM_DEVICECHANGE && (int)wParam is DBT_DEVICEARRIVAL or DBT_DEVICEREMOVECOMPLETE)
            {
                Scan();
            }
        }
        catch (Exception ex)
        {
            // An exception must not unwind into the native window procedure.
            SelsaTix.Shared.Error("SpeechMike message failed:", ex);
        }
    }

    /// <summary>
    /// Brings the device list up to date: new SpeechMike collections are registered for raw input
    /// and raise Connected, and a removed one releases the buttons it held.
    /// </summary>
    private void Scan()
    {
        var present = new Dictionary<nint, RID_DEVICE_INFO>();
        uint count = 0;
        var entrySize = (uint)Marshal.SizeOf<RAWINPUTDEVICELIST>();
        GetRawInputDeviceList(null, ref count, entrySize);
        var list = new RAWINPUTDEVICELIST[count];
        var listed = count == 0 ? 0 : GetRawInputDeviceList(list, ref count, entrySize);
        for (var i = 0; listed != uint.MaxValue && i < listed; i++)
        {
            if (list[i].Type != RIM_TYPEHID)
            {
                continue;
            }

            var info = new RID_DEVICE_INFO { Size = (uint)Marshal.SizeOf<RID_DEVICE_INFO>() };
            var size = info.Size;
            // A SpeechMike's mouse and keyboard collections carry pointer buttons and keys, not
            // dictation buttons, and registering them would route every mouse's input here.
            if (GetRawInputDeviceInfo(list[i].Device, RIDI_DEVICEINFO, ref info, ref size) != uint.MaxValue
                && info.VendorId == SpeechMikeVendorId
                && info.UsagePage != GenericDesktopUsagePage)
            {
                present[list[i].Device] = info;
            }
        }

        foreach (var handle in _devices.Keys.Where(handle => !present.ContainsKey(handle)).ToList())
        {
            var device = _devices[handle];
            _devices.Remove(handle);
            foreach (var button in device.Held)
            {
                ButtonKeyChanged?.Invoke(SpeechMike.KeyCode(button), false);
            }
            Marshal.FreeHGlobal(device.PreparsedData);
        }

        var connected = false;
        foreach (var (handle, info) in present)
        {
            if (_devices.ContainsKey(handle))
            {
                continue;
            }

            var preparsedData = ReadPreparsedData(handle);
            if (preparsedData == 0 || !Register(info.UsagePage, info.Usage))
            {
                Marshal.FreeHGlobal(preparsedData);
                continue;
            }

            _devices[handle] = new Device(preparsedData);
            connected = true;
        }

        if (connected)
        {
            Connected?.Invoke(this, EventArgs.Empty);
        }
    }

    private static nint ReadPreparsedData(nint device)
    {
        uint size = 0;
        GetRawInputDeviceInfo(device, RIDI_PREPARSEDDATA, 0, ref size);
        if (size == 0)
        {
            return 0;
        }

        var data = Marshal.AllocHGlobal((int)size);
        if (GetRawInputDeviceInfo(device, RIDI_PREPARSEDDATA, data, ref size) == uint.MaxValue)
        {
            Marshal.FreeHGlobal(data);
            return 0;
        }
        return data;
    }

    /// <summary>
    /// Registers the collection's usage once for the process; INPUTSINK keeps its input coming
    /// while other apps are in front.
    /// </summary>
    private bool Register(ushort usagePage, ushort usage)
    {
        if (_registered.Contains((usagePage, usage)))
        {
            return true;
        }

        RAWINPUTDEVICE[] devices =
        [
            new RAWINPUTDEVICE { UsagePage = usagePage, Usage = usage, Flags = RIDEV_INPUTSINK, Target = _window.Handle },
        ];
        if (!RegisterRawInputDevices(devices, 1, (uint)Marshal.SizeOf<RAWINPUTDEVICE>()))
        {
            SelsaTix.Shared.Warning(
                $"Could not register SpeechMike input {usagePage:X4}/{usage:X4}: {Marshal.GetLastWin32Error()}");
            return false;
        }

        _registered.Add((usagePage, usage));
        return true;
    }

    private void ReadInput(nint rawInput)
    {
        var headerSize = (uint)Marshal.SizeOf<RAWINPUTHEADER>();
        uint size = 0;
        GetRawInputData(rawInput, RID_INPUT, 0, ref size, headerSize);
        if (size == 0)
        {
            return;
        }

        var buffer = Marshal.AllocHGlobal((int)size);
        try
        {
            if (GetRawInputData(rawInput, RID_INPUT, buffer, ref size, headerSize) == uint.MaxValue)
            {
                return;
            }

            var header = Marshal.PtrToStructure<RAWINPUTHEADER>(buffer);
            if (header.Type != RIM_TYPEHID || !_devices.TryGetValue(header.Device, out var device))
            {
                return;
            }

            // RAWHID: the size of one report, the number of reports, then the reports.
            var reportSize = Marshal.ReadInt32(buffer, (int)headerSize);
            var reportCount = Marshal.ReadInt32(buffer, (int)headerSize + 4);
            var report = new byte[reportSize];
            for (var i = 0; i < reportCount; i++)
            {
                Marshal.Copy(buffer + (int)headerSize + 8 + i * reportSize, report, 0, reportSize);
                ReadReport(device, report);
            }
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    private void ReadReport(Device device, byte[] report)
    {
        var usages = new ushort[32];
        var length = (uint)usages.Length;
        // Reports without the Button page, such as LED or status reports, say nothing about
        // the buttons and are skipped.
        if (HidP_GetUsages(HidP_Input, ButtonUsagePage, 0, usages, ref length, device.PreparsedData, report, (uint)report.Length)
            != HIDP_STATUS_SUCCESS)
        {
            return;
        }

        var held = new HashSet<SpeechMikeButton>();
        for (var i = 0; i < length; i++)
        {
            if (Enum.IsDefined((SpeechMikeButton)usages[i]))
            {
                held.Add((SpeechMikeButton)usages[i]);
            }
        }

        var previous = device.Held;
        device.Held = held;
        foreach (var button in previous.Where(button => !held.Contains(button)))
        {
            ButtonKeyChanged?.Invoke(SpeechMike.KeyCode(button), false);
        }
        foreach (var button in held.Where(button => !previous.Contains(button)))
        {
            ButtonKeyChanged?.Invoke(SpeechMike.KeyCode(button), true);
        }
    }

    /// <summary>
    /// Called on the UI thread when UIThreadService ends.
    /// </summary>
    public void Dispose()
    {
        UnregisterDeviceNotification(_notification);
        _window.DestroyHandle();
        foreach (var device in _devices.Values)
        {
            Marshal.FreeHGlobal(device.PreparsedData);
        }
        _devices.Clear();
    }
}
