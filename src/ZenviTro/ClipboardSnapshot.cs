using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace ZenviTro;

/// <summary>
/// An owned copy of every clipboard format the user had, so a temporary use of the clipboard can be
/// undone completely. Formats that would be wrong to re-publish are skipped: ones tied to a device
/// or to the writing application, ones whose contents would not survive the round trip, and ones
/// that exist only as the shadow of another format on the list.
/// </summary>
internal sealed class ClipboardSnapshot
{
    // Clipboard managers and history tools look for this format and leave such a copy out. It is
    // added to every restore.
    internal const string HistoryExclusionFormat = "ExcludeClipboardContentFromMonitorProcessing";

    // Presented in whatever representation the writing application finds convenient and tied to a
    // device rather than a document: a picture pointer, print settings, a picture resource, or a
    // format the owning window draws itself.
    private static readonly HashSet<uint> SkippedStandardFormats =
        [CF_BITMAP, CF_METAFILEPICT, CF_PALETTE, CF_OWNERDISPLAY,
         CF_DSPBITMAP, CF_DSPMETAFILEPICT, CF_DSPENHMETAFILE];

    /// <summary>
    /// Matched by registered name, case-insensitively; standard and unnamed formats yield an empty
    /// name here and never match.
    /// </summary>
    private static readonly HashSet<string> SkippedFormats = new(StringComparer.OrdinalIgnoreCase)
    {
        "FileContents", "FileGroupDescriptor", "FileGroupDescriptorW", // promise a file on first tap
        "DataObject", "Ole Private Data",                               // OLE internals, unreproducible
        HistoryExclusionFormat,                                         // steering, not data
    };

    /// <summary>
    /// Each entry is a format id with an owned copy of its bytes, in the order the clipboard listed
    /// them, which is the order Restore publishes them.
    /// </summary>
    private readonly List<(uint Format, byte[] Data)> _entries;

    private ClipboardSnapshot(List<(uint Format, byte[] Data)> entries) => _entries = entries;

    /// <summary>
    /// Opens the clipboard, so it throws if the clipboard stays busy past the retry limit or the
    /// format list cannot be read to the end.
    /// </summary>
    public static ClipboardSnapshot Capture()
    {
        var entries = new List<(uint, byte[])>();
        // Set once a device-independent bitmap has been kept, so its second form is not kept as
        // well.
        var shadowed = false;
        using (new OpenClipboardScope())
        {
            for (var format = EnumClipboardFormats(0); format != 0; format = EnumClipboardFormats(format))
            {
                // CF_DIB and CF_DIBV5 carry the same picture; keeping only the first one listed
                // avoids publishing the same image twice.
                var shadows = format == CF_DIB || format == CF_DIBV5;
                if (IsSkipped(format) || (shadows && shadowed))
                {
                    continue;
                }
                // A format whose data cannot be read is dropped rather than failing the whole
                // capture.
                var data = Read(format);
                if (data == null)
                {
                    SelsaTix.Shared.Debug($"Clipboard snapshot skipped format {format}: no data");
                    continue;
                }
                entries.Add((format, data));
                shadowed |= shadows;
            }

            // EnumClipboardFormats returns 0 both at the end of the list and on failure; only a
            // nonzero last error marks a failure.
            if (Marshal.GetLastPInvokeError() != 0)
            {
                throw new Win32Exception(Marshal.GetLastPInvokeError(), "Could not list clipboard formats");
            }
        }
        return new ClipboardSnapshot(entries);
    }

    /// <summary>
    /// Replaces the clipboard with the captured formats plus the history exclusion marker. Every
    /// handle is allocated before the clipboard is opened, so it stays open only for the short
    /// publish loop.
    /// </summary>
    public void Restore()
    {
        var exclusion = RegisterClipboardFormat(HistoryExclusionFormat);
        if (exclusion == 0)
        {
            throw new Win32Exception(Marshal.GetLastPInvokeError(), "Could not register the history exclusion format");
        }
        // The marker travels with the restored data so history tools skip it; its four zero bytes
        // hold no data.
        var entries = _entries.Append((Format: exclusion, Data: new byte[4])).ToList();

        var allocated = new nint[entries.Count];
        try
        {
            for (var i = 0; i < entries.Count; i++)
            {
                // If an allocation throws, the finally block frees the handles already made.
                allocated[i] = Allocate(entries[i].Format, entries[i].Data);
            }

            using var _ = new OpenClipboardScope();
            // Taking clipboard ownership requires emptying it; without this, SetClipboardData
            // fails or mixes the restored data with whatever is there now.
            if (!EmptyClipboard())
            {
                throw new Win32Exception(Marshal.GetLastPInvokeError(), "Could not empty the clipboard");
            }
            for (var i = 0; i < entries.Count; i++)
            {
                if (SetClipboardData(entries[i].Format, allocated[i]) == nint.Zero)
                {
                    // Read before EmptyClipboard, which could overwrite the error code.
                    var code = Marshal.GetLastPInvokeError();
                    EmptyClipboard(); // a half-restored clipboard is worse than an empty one
                    throw new Win32Exception(code, $"Could not restore clipboard format {entries[i].Format}");
                }
                allocated[i] = nint.Zero; // the clipboard owns this memory now
            }
        }
        finally
        {
            // Only handles still owned by this method are freed; published ones were zeroed, and
            // Free ignores zero.
            for (var i = 0; i < entries.Count; i++)
            {
                Free(entries[i].Format, allocated[i]);
            }
        }
    }

    private static bool IsSkipped(uint format)
    {
        if (SkippedStandardFormats.Contains(format))
        {
            return true;
        }
        // Formats 512 to 767 are private to the writing application, so their bytes mean nothing
        // once that application is gone.
        if (format is >= CF_PRIVATEFIRST and <= CF_PRIVATELAST)
        {
            return true; // an application's private format that only it knows how to read back
        }
        return SkippedFormats.Contains(FormatName(format));
    }

    private static string FormatName(uint format)
    {
        var name = new StringBuilder(256);
        // GetClipboardFormatName returns 0 for standard formats, and the empty name then matches
        // no entry in SkippedFormats.
        return GetClipboardFormatName(format, name, name.Capacity) > 0 ? name.ToString() : "";
    }

    /// <summary>null means present but unreadable, so size 0 cannot stand for both.</summary>
    internal static byte[]? Read(uint format)
    {
        var handle = GetClipboardData(format);
        if (handle == nint.Zero)
        {
            return null;
        }

        // An enhanced metafile handle is not global memory, so its bytes come from GDI rather than
        // GlobalSize and GlobalLock.
        if (format == CF_ENHMETAFILE)
        {
            var size = GetEnhMetaFileBits(handle, 0, null);
            if (size == 0)
            {
                return null;
            }
            var data = new byte[size];
            // A short read counts as unreadable and is not kept as partial data.
            return GetEnhMetaFileBits(handle, size, data) == size ? data : null;
        }

        // GlobalSize is the size of the allocation, which can be larger than the data the writer
        // used; all of it is copied back unchanged.
        var length = (int)GlobalSize(handle);
        if (length == 0)
        {
            // A zero-length block is still a present format, kept as an empty array and not as
            // null.
            return [];
        }
        var pointer = GlobalLock(handle);
        if (pointer == nint.Zero)
        {
            return null;
        }
        try
        {
            var data = new byte[length];
            Marshal.Copy(pointer, data, 0, length);
            return data;
        }
        finally
        {
            GlobalUnlock(handle);
        }
    }

    /// <summary>
    /// Builds a new handle of the kind the format needs. Ownership stays with the caller until
    /// SetClipboardData succeeds.
    /// </summary>
    private static nint Allocate(uint format, byte[] data)
    {
        if (format == CF_ENHMETAFILE)
        {
            var metafile = SetEnhMetaFileBits((uint)data.Length, data);
            return metafile != nint.Zero
                ? metafile
                : throw new Win32Exception(Marshal.GetLastPInvokeError(), "Could not copy a metafile");
        }

        var handle = GlobalAlloc(GMEM_MOVEABLE, (nuint)data.Length);
        if (handle == nint.Zero)
        {
            throw new Win32Exception(Marshal.GetLastPInvokeError(), "Could not allocate clipboard memory");
        }
        // A zero-byte block has nothing to copy, so it is not locked.
        if (data.Length == 0)
        {
            return handle;
        }
        var pointer = GlobalLock(handle);
        if (pointer == nint.Zero)
        {
            GlobalFree(handle);
            throw new Win32Exception(Marshal.GetLastPInvokeError(), "Could not lock clipboard memory");
        }
        Marshal.Copy(data, 0, pointer, data.Length);
        GlobalUnlock(handle);
        return handle;
    }

    private static void Free(uint format, nint handle)
    {
        if (handle == nint.Zero)
        {
            return;
        }
        if (format == CF_ENHMETAFILE)
        {
            DeleteEnhMetaFile(handle);
        }
        else
        {
            GlobalFree(handle);
        }
    }

    private const uint CF_BITMAP = 2;
    private const uint CF_METAFILEPICT = 3;
    private const uint CF_DIB = 8;
    private const uint CF_PALETTE = 9;
    private const uint CF_ENHMETAFILE = 14;
    private const uint CF_DIBV5 = 17;
    private const uint CF_OWNERDISPLAY = 128;
    private const uint CF_DSPBITMAP = 130;
    private const uint CF_DSPMETAFILEPICT = 131;
    private const uint CF_DSPENHMETAFILE = 142;
    private const uint CF_PRIVATEFIRST = 512;
    private const uint CF_PRIVATELAST = 767;

    private const uint GMEM_MOVEABLE = 0x0002;

    // The clipboard is opened on behalf of a message-only window that exists only while it is open.
    private static readonly nint HWND_MESSAGE = new(-3);

    // The clipboard is shared by the whole machine, so another program holding it open must not be
    // able to block us forever: give up and report the failure instead.
    private const int OpenAttempts = 20;
    private const int OpenRetryDelayMs = 50;

    internal sealed class OpenClipboardScope : IDisposable
    {
        // A NativeWindow has no handle until one is created explicitly.
        private readonly NativeWindow _owner = new();

        public OpenClipboardScope()
        {
            _owner.CreateHandle(new CreateParams { Parent = HWND_MESSAGE });
            // OpenClipboard fails while another process holds the clipboard; retrying at 50 ms up
            // to 20 times waits about one second at most.
            for (var attempt = 1; !OpenClipboard(_owner.Handle); attempt++)
            {
                if (attempt == OpenAttempts)
                {
                    // Read before DestroyHandle, which could overwrite the error code.
                    var code = Marshal.GetLastPInvokeError();
                    _owner.DestroyHandle();
                    throw new Win32Exception(code, "The clipboard stayed busy");
                }
                Thread.Sleep(OpenRetryDelayMs);
            }
        }

        /// <summary>
        /// Closing comes before destroying the owner window, because the clipboard is open on that
        /// window's behalf.
        /// </summary>
        public void Dispose()
        {
            CloseClipboard();
            _owner.DestroyHandle();
        }
    }

    [DllImport("user32.dll", SetLastError = true)] private static extern bool OpenClipboard(nint owner);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool CloseClipboard();
    [DllImport("user32.dll", SetLastError = true)] private static extern bool EmptyClipboard();
    [DllImport("user32.dll", SetLastError = true)] private static extern uint EnumClipboardFormats(uint format);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClipboardFormatName(uint format, StringBuilder name, int maxCount);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern uint RegisterClipboardFormat(string format);
    [DllImport("user32.dll", SetLastError = true)] private static extern nint GetClipboardData(uint format);
    [DllImport("user32.dll", SetLastError = true)] private static extern nint SetClipboardData(uint format, nint memory);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern nint GlobalAlloc(uint flags, nuint bytes);
    [DllImport("kernel32.dll")] private static extern nint GlobalFree(nint memory);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern nint GlobalLock(nint memory);
    [DllImport("kernel32.dll")] private static extern bool GlobalUnlock(nint memory);
    [DllImport("kernel32.dll")] private static extern nuint GlobalSize(nint memory);
    [DllImport("gdi32.dll")] private static extern uint GetEnhMetaFileBits(nint metafile, uint size, byte[]? data);
    [DllImport("gdi32.dll", SetLastError = true)] private static extern nint SetEnhMetaFileBits(uint size, byte[] data);
    [DllImport("gdi32.dll")] private static extern bool DeleteEnhMetaFile(nint metafile);
}
