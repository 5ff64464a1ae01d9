internal partial class RawInputForwarder
{
    /// <summary>
    /// Keeps the one delegate instance that GetWindowMessageCallback hands out, so it stays
    /// reachable for the lifetime of the type while native code may call it.
    /// </summary>
    private static readonly WindowMessageCallback windowMessageCallback;

    /// <summary>
    /// Size limits for the forward buffers; the static constructor allocates with the same literal
    /// values, 8192 data bytes and 100 event slots.
    /// </summary>
    private const uint BufferSize = 8192u;

    private const uint MaxEvents = 100u;

    private const uint NativeBufferSize = 8192u;

    private static nint windowHandle;

    private static bool forwardMessages;

    private static nint originalWndProc;

    /// <summary>
    /// SetWindow sets this when the window changes, and CallOriginalWindowProc then re-reads the
    /// window procedure once and clears it.
    /// </summary>
    private static bool wndProcDirty;

    private static readonly int rawInputDataSize;

    private static readonly int rawInputHeaderSize;

    private static readonly Rewired.Utils.Classes.Data.NativeBuffer nativeBuffer;

    public static readonly bool SupportsForwarding;

    /// <summary>
    /// Parallel forward buffers: data bytes plus per-event offset and size arrays, which
    /// FlushForwardBuffer passes pinned to forwardHandler. They stay null if allocation fails in
    /// the static constructor.
    /// </summary>
    private static readonly byte[] forwardData;

    private static readonly uint[] forwardOffsets;

    private static readonly uint[] forwardSizes;

    private static readonly bool isWow64;

    private static RawInputForwardHandler forwardHandler;

    private static bool forwardErrorLogged;

    /// <summary>
    /// When set and returning true, FlushForwardBuffer drops the buffered events without calling
    /// forwardHandler.
    /// </summary>
    public static BoolSupplier<bool> SuppressForwarding;

    public static RawInputForwardHandler ForwardHandler
    {
        get
        {
            return forwardHandler;
        }
        set
        {
            forwardHandler = value;
        }
    }

    public static event System.Action<KeyboardEvent, double> KeyboardEventReceived;

    public static event System.Action<KeyboardChangeArgs, double> KeyboardChanged;

    public static event System.Action<RawInputBuffer, double> HidInputReceived;

    public static event System.Action<nint> DeviceArrived;

    public static event System.Action DeviceRemoved;

    static RawInputForwarder()
    {
        windowMessageCallback = new WindowMessageCallback(WindowProc);
        rawInputDataSize = NativeTypeInfo.SizeOf<RawInputData>();
        rawInputHeaderSize = NativeTypeInfo.SizeOf<RawInputDescriptor>();
        SupportsForwarding = Rewired.Utils.UnityTools.windowsStandalone_supportsRawInputForwarding;
        // An allocation failure turns forwarding off and logs an error instead of letting the type
        // initializer fail.
        if (SupportsForwarding)
        {
            try
            {
                nativeBuffer = new Rewired.Utils.Classes.Data.NativeBuffer(8192);
                forwardData = new byte[8192];
                forwardOffsets = new uint[100];
                forwardSizes = new uint[100];
            }
            catch
            {
                SupportsForwarding = false;
                Rewired.Logger.LogError((object)"Could not allocate memory for Raw Input buffer.", true);
            }
        }
        isWow64 = !Rewired.Utils.SystemInfo.is64Bit && NativeMethods.Is64BitProcess();
    }

    /// <summary>
    /// Updates forwardMessages on every call, but replaces the stored window only for a nonzero
    /// handle that differs from the current one, and such a change marks the cached window
    /// procedure stale.
    /// </summary>
    public static void SetWindow(System.IntPtr handle, bool forward)
    {
        forwardMessages = forward;
        if (!(handle == System.IntPtr.Zero) && !(handle == windowHandle))
        {
            windowHandle = handle;
            wndProcDirty = true;
        }
    }

    public static void SetForwardMessages(bool forward)
    {
        forwardMessages = forward;
    }

    public static WindowMessageCallback GetWindowMessageCallback()
    {
        return windowMessageCallback;
    }

    /// <summary>
    /// Returns null when the device list is empty or can't be read. Each attempt first queries the
    /// count with a null array and then fills the array. A failed fill is retried, up to 5
    /// attempts, only while the last error code is 122, and the count is queried again each time.
    /// </summary>
    public static System.Collections.Generic.List<RawInputDevice2> GetDevices(bool detectSandbox)
    {
        int count = 0;
        RawDeviceListEntry[] entries = null;
        bool found = false;
        for (int attempt = 0; attempt < 5; attempt++)
        {
            count = 0;
            int result = HidQueryNative.GetRawInputDeviceList(null, ref count, NativeTypeInfo.SizeOf<RawDeviceListEntry>());
            if (result < 0 || count <= 0)
            {
                break;
            }
            if (entries == null || entries.Length < count)
            {
                entries = new RawDeviceListEntry[count];
            }
            result = HidQueryNative.GetRawInputDeviceList(entries, ref count, NativeTypeInfo.SizeOf<RawDeviceListEntry>());
            if (result >= 0)
            {
                count = result;
                found = count > 0;
                break;
            }
            if ((uint)NativeMethods.GetLastError() != 122u)
            {
                break;
            }
        }
        if (!found)
        {
            return null;
        }
        // deviceNames is indexed like entries, and the slot of an entry skipped as a duplicate
        // stays null.
        string[] deviceNames = new string[count];
        int addedCount = 0;
        int unnamedFailures = 0;
        System.Collections.Generic.List<RawInputDevice2> list = new System.Collections.Generic.List<RawInputDevice2>();
        for (int i = 0; i < count; i++)
        {
            bool nameMissing = false;
            nint deviceHandle = entries[i].DeviceHandle;
            string text = GetDeviceName(deviceHandle, ref nameMissing);
            if (text.Length == 0)
            {
                text = string.Empty;
            }
            // Zero bytes are removed from the UTF-8 form of the name. For example, "ab" followed
            // by a zero character gives 3 bytes with nonZeroCount 2 and is rebuilt as "ab", while
            // a name made only of zero characters becomes empty.
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(text);
            int nonZeroCount = 0;
            for (int j = 0; j < bytes.Length; j++)
            {
                if (bytes[j] != 0)
                {
                    nonZeroCount++;
                }
            }
            if (nonZeroCount != bytes.Length)
            {
                if (nonZeroCount == 0)
                {
                    text = string.Empty;
                }
                else
                {
                    byte[] cleaned = new byte[nonZeroCount];
                    int index = 0;
                    for (int j = 0; j < bytes.Length; j++)
                    {
                        if (bytes[j] != 0)
                        {
                            cleaned[index] = bytes[j];
                            index++;
                        }
                    }
                    text = System.Text.Encoding.UTF8.GetString(cleaned);
                }
            }
            // Nonempty names are compared case-insensitively with the names already stored, and a
            // match skips the entry, so only the first device with a given name is created. Empty
            // names are never treated as duplicates.
            if (!string.IsNullOrEmpty(text))
            {
                bool duplicate = false;
                for (int j = 0; j < count; j++)
                {
                    if (!string.IsNullOrEmpty(deviceNames[j]) && string.Equals(deviceNames[j], text, System.StringComparison.OrdinalIgnoreCase))
                    {
                        duplicate = true;
                        break;
                    }
                }
                if (duplicate)
                {
                    continue;
                }
            }
            deviceNames[i] = text;
            int infoResult = CreateDevice(deviceHandle, text, nameMissing, ref unnamedFailures, out RawInputDevice2 item);
            if (infoResult >= 0)
            {
                list.Add(item);
                addedCount++;
            }
        }
        // When no device could be created and at least one failure came from a device with neither
        // a name nor info, this throws an exception that carries "sandbox" under key 1 of its
        // Data.
        if (detectSandbox && addedCount == 0 && unnamedFailures > 0)
        {
            throw new System.Exception("Possible sandbox detected.")
            {
                Data = 
                {
                    {
                        1,
                        "sandbox"
                    }
                }
            };
        }
        return list;
    }

    /// <summary>
    /// Queries the name length in characters with a null buffer, then fills a stack buffer of that
    /// size and drops its last character. A zero length sets nameMissing and yields an empty
    /// string.
    /// </summary>
    private unsafe static string GetDeviceName(nint deviceHandle, ref bool nameMissing)
    {
        int num = 0;
        HidQueryNative.GetRawInputDeviceInfo(deviceHandle, HidQueryType.DeviceName, System.IntPtr.Zero, ref num);
        if (num == 0)
        {
            nameMissing = true;
        }
        char* ptr = stackalloc char[num];
        HidQueryNative.GetRawInputDeviceInfo(deviceHandle, HidQueryType.DeviceName, (System.IntPtr)ptr, ref num);
        int length = ((num > 0) ? (num - 1) : 0);
        return new string(ptr, 0, length);
    }

    /// <summary>
    /// Reads the device info record with the same size-query-then-fill pattern and passes it to
    /// RawInputDevice2.Create. A zero size returns -1 and counts an unnamed failure only when the
    /// name was also missing. A negative fill result is returned with a null device.
    /// </summary>
    private unsafe static int CreateDevice(nint deviceHandle, string name, bool nameMissing, ref int unnamedFailures, out RawInputDevice2 device)
    {
        int num = 0;
        int result = HidQueryNative.GetRawInputDeviceInfo(deviceHandle, HidQueryType.DeviceInfo, System.IntPtr.Zero, ref num);
        if (num == 0)
        {
            if (nameMissing)
            {
                unnamedFailures++;
            }
            device = null;
            return -1;
        }
        // Allocates the reported size and writes that size into the first int of the buffer before
        // the fill call.
        byte* ptr = stackalloc byte[num];
        *(int*)ptr = num;
        result = HidQueryNative.GetRawInputDeviceInfo(deviceHandle, HidQueryType.DeviceInfo, (System.IntPtr)ptr, ref num);
        if (result < 0)
        {
            device = null;
            return result;
        }
        RawDeviceInfo info = *(RawDeviceInfo*)ptr;
        device = RawInputDevice2.Create(ref info, name, deviceHandle);
        return result;
    }

    /// <summary>
    /// Registers one usage page and usage pair with the given flags and target. The enum values are
    /// narrowed to short for the native record, and the native return value is ignored.
    /// </summary>
    public static void RegisterDevice(ButtonBlock usagePage, InputEventModifier usage, InputEventData flags, nint target)
    {
        InputEventRecord[] array = new InputEventRecord[1];
        array[0].UsagePage = (short)usagePage;
        array[0].Usage = (short)usage;
        array[0].Flags = (int)flags;
        array[0].Target = target;
        HidQueryNative.RegisterRawInputDevices(array, 1, NativeTypeInfo.SizeOf<InputEventRecord>());
    }

    /// <summary>
    /// Same single-record registration, with flags 1 and a zero target.
    /// </summary>
    public static void UnregisterDevice(ButtonBlock usagePage, InputEventModifier usage)
    {
        InputEventRecord[] array = new InputEventRecord[1];
        array[0].UsagePage = (short)usagePage;
        array[0].Usage = (short)usage;
        array[0].Flags = 1;
        array[0].Target = System.IntPtr.Zero;
        HidQueryNative.RegisterRawInputDevices(array, 1, NativeTypeInfo.SizeOf<InputEventRecord>());
    }

    /// <summary>
    /// Clears three of the events and all window state, so the next SetWindow starts fresh.
    /// DeviceArrived, DeviceRemoved, forwardHandler and SuppressForwarding are left as they are.
    /// </summary>
    internal static void Reset()
    {
        KeyboardEventReceived = null;
        KeyboardChanged = null;
        HidInputReceived = null;
        windowHandle = System.IntPtr.Zero;
        forwardMessages = false;
        originalWndProc = System.IntPtr.Zero;
        wndProcDirty = false;
    }

    /// <summary>
    /// Appends one event to the forward buffers. If it doesn't fit, the buffered events are flushed
    /// and the append is tried once more, and the result of that second try is ignored.
    /// </summary>
    private unsafe static void BufferRawInput(RawInputData* input, byte[] data, uint[] offsets, uint[] sizes, ref uint dataLength, ref uint eventCount)
    {
        if (!TryAddToForwardBuffer(input, data, offsets, sizes, ref dataLength, ref eventCount))
        {
            FlushForwardBuffer(data, offsets, sizes, ref dataLength, ref eventCount);
            TryAddToForwardBuffer(input, data, offsets, sizes, ref dataLength, ref eventCount);
        }
    }

    /// <summary>
    /// Hands the buffered events to forwardHandler with the three arrays pinned, unless there is no
    /// handler, nothing is buffered, or SuppressForwarding returns true. Length and count are reset
    /// on every path, so skipped or failed batches are dropped, not resent.
    /// </summary>
    private unsafe static void FlushForwardBuffer(byte[] data, uint[] offsets, uint[] sizes, ref uint dataLength, ref uint eventCount)
    {
        if (forwardHandler == null || eventCount == 0 || dataLength == 0)
        {
            dataLength = 0u;
            eventCount = 0u;
            return;
        }
        // Copied to a local so the null check and the call use the same delegate.
        BoolSupplier<bool> suppress = SuppressForwarding;
        if (suppress == null || !suppress())
        {
            try
            {
                fixed (byte* dataPtr = data)
                {
                    fixed (uint* offsetsPtr = offsets)
                    {
                        fixed (uint* sizesPtr = sizes)
                        {
                            forwardHandler((System.IntPtr)offsetsPtr, (System.IntPtr)sizesPtr, eventCount, (System.IntPtr)dataPtr, dataLength);
                        }
                    }
                }
            }
            catch (System.NotSupportedException e)
            {
                // Only the first NotSupportedException is logged, while any other exception is
                // logged every time.
                if (!forwardErrorLogged)
                {
                    Rewired.Logger.LogError((object)("An exception occurred while forwarding Raw Input events to Unity. This is a Unity bug, not a Rewired bug. In order to allow Unity's input systems to function at the same time as Rewired on Windows, Rewired must forward Raw Input events to Unity. When certain build targets are selected, some versions of the Unity Editor will throw an exception when this function to forward events is called. This is a Unity Editor bug and has been reported to Unity. This does not affect Rewired's functioning." + "\n" + e.ToString()), true);
                    forwardErrorLogged = true;
                }
            }
            catch (System.Exception e2)
            {
                Rewired.Logger.LogError((object)e2, true);
            }
        }
        dataLength = 0u;
        eventCount = 0u;
    }

    /// <summary>
    /// wParam is truncated to int. A value of 1 raises DeviceArrived with the device handle, 2
    /// raises DeviceRemoved with no argument, and any other value is ignored.
    /// </summary>
    private static void OnDeviceChange(System.IntPtr change, nint deviceHandle)
    {
        switch ((int)change.ToInt64())
        {
        case 1:
            if (DeviceArrived != null)
            {
                DeviceArrived(deviceHandle);
            }
            break;
        case 2:
            if (DeviceRemoved != null)
            {
                DeviceRemoved();
            }
            break;
        }
    }

    /// <summary>
    /// Native window message callback: message 254 goes to OnDeviceChange, and 255 goes to
    /// ProcessRawInput with the current ReInput.realTime. Every message returns zero.
    /// </summary>
    [Rewired.Utils.Attributes.MonoPInvokeCallbackAttribute(typeof(WindowMessageCallback))]
    private static nint WindowProc(nint hWnd, uint message, nint wParam, nint lParam)
    {
        if (message != 254)
        {
            if (message == 255)
            {
                ProcessRawInput(lParam, Rewired.ReInput.realTime);
                // The window's previous procedure gets the message only when forwarding is
                // requested but forward buffers are unsupported.
                if (forwardMessages && !SupportsForwarding)
                {
                    CallOriginalWindowProc(hWnd, message, wParam, lParam);
                }
            }
        }
        else
        {
            OnDeviceChange(wParam, lParam);
        }
        return System.IntPtr.Zero;
    }

    /// <summary>
    /// Does nothing if the stored handle is no longer a window. The previous procedure is read
    /// again after each window change, and if that read gives zero, nothing is called.
    /// </summary>
    private static void CallOriginalWindowProc(nint hWnd, uint message, nint wParam, nint lParam)
    {
        if (GuidResolver.IsWindow(windowHandle))
        {
            if (wndProcDirty)
            {
                originalWndProc = GuidResolver.GetWindowLongPtr(windowHandle, GuidResolver.WindowLongIndex.WndProc);
                wndProcDirty = false;
            }
            if (originalWndProc != System.IntPtr.Zero)
            {
                GuidResolver.CallWindowProc(originalWndProc, windowHandle, (int)message, wParam, lParam);
            }
        }
    }
}
