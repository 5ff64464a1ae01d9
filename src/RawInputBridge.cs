/*
 * Bridges native raw-input window messages to managed code. A single static window procedure,
 * exposed through GetCallback, handles input and device-change messages, and the static events let
 * other code subscribe to each kind of data. SetNotifyHandle and SetEnabled control whether input
 * messages are passed on to the procedure previously installed on a notify window; that procedure
 * is read lazily on the first input message after the handle changes. GetDevices enumerates
 * attached devices into InputDevice objects, and RegisterDevice and UnregisterDevice add or drop a
 * usage page and usage. All state is static and shared by every caller.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Rewired.Utils.Attributes;

internal partial class RawInputBridge {
    /// <summary>
    /// Created once in the static constructor and held in a static readonly field, so the same
    /// delegate instance stays reachable and every GetCallback call returns it.
    /// </summary>
    private static readonly NativeCallback callback;

    /// <summary>
    /// Window whose earlier procedure receives forwarded input messages. It stays zero until
    /// SetNotifyHandle is given a non-zero handle.
    /// </summary>
    private static IntPtr notifyWindow;

    private static bool isEnabled;

    private static IntPtr previousWndProc;

    /// <summary>
    /// Set when the notify window changes, telling WindowProc to re-read previousWndProc before it
    /// forwards the next input message.
    /// </summary>
    private static bool wndProcPending;

    private static Action<DeviceArrivalInfo> keyboardInput;

    private static Action<DeviceRemovalInfo> mouseInput;

    private static Action<RawDeviceInfo> hidInput;

    private static Action<IntPtr> deviceConnected;

    private static Action deviceDisconnected;

    public static event Action<DeviceArrivalInfo> KeyboardInput {
        // Lock-free subscribe: the handler is combined with the current list, which is published
        // only if no other thread swapped the field meanwhile; otherwise the loop retries with the
        // newer list. Each of the event accessors below uses the same loop.
        add {
            Action<DeviceArrivalInfo> current = keyboardInput;
            Action<DeviceArrivalInfo> previous;
            do {
                previous = current;
                Action<DeviceArrivalInfo> combined = (Action<DeviceArrivalInfo>)Delegate.Combine(previous, value);
                current = Interlocked.CompareExchange(ref keyboardInput, combined, previous);
            } while ((object)current != (object)previous);
        }
        // Removal uses the same retry loop, so a concurrent add or remove is not overwritten.
        remove {
            Action<DeviceArrivalInfo> current = keyboardInput;
            Action<DeviceArrivalInfo> previous;
            do {
                previous = current;
                Action<DeviceArrivalInfo> combined = (Action<DeviceArrivalInfo>)Delegate.Remove(previous, value);
                current = Interlocked.CompareExchange(ref keyboardInput, combined, previous);
            } while ((object)current != (object)previous);
        }
    }

    public static event Action<DeviceRemovalInfo> MouseInput {
        add {
            Action<DeviceRemovalInfo> current = mouseInput;
            Action<DeviceRemovalInfo> previous;
            do {
                previous = current;
                Action<DeviceRemovalInfo> combined = (Action<DeviceRemovalInfo>)Delegate.Combine(previous, value);
                current = Interlocked.CompareExchange(ref mouseInput, combined, previous);
            } while ((object)current != (object)previous);
        }
        remove {
            Action<DeviceRemovalInfo> current = mouseInput;
            Action<DeviceRemovalInfo> previous;
            do {
                previous = current;
                Action<DeviceRemovalInfo> combined = (Action<DeviceRemovalInfo>)Delegate.Remove(previous, value);
                current = Interlocked.CompareExchange(ref mouseInput, combined, previous);
            } while ((object)current != (object)previous);
        }
    }

    public static event Action<RawDeviceInfo> HidInput {
        add {
            Action<RawDeviceInfo> current = hidInput;
            Action<RawDeviceInfo> previous;
            do {
                previous = current;
                Action<RawDeviceInfo> combined = (Action<RawDeviceInfo>)Delegate.Combine(previous, value);
                current = Interlocked.CompareExchange(ref hidInput, combined, previous);
            } while ((object)current != (object)previous);
        }
        remove {
            Action<RawDeviceInfo> current = hidInput;
            Action<RawDeviceInfo> previous;
            do {
                previous = current;
                Action<RawDeviceInfo> combined = (Action<RawDeviceInfo>)Delegate.Remove(previous, value);
                current = Interlocked.CompareExchange(ref hidInput, combined, previous);
            } while ((object)current != (object)previous);
        }
    }

    public static event Action<IntPtr> DeviceConnectedEvent {
        add {
            Action<IntPtr> current = deviceConnected;
            Action<IntPtr> previous;
            do {
                previous = current;
                Action<IntPtr> combined = (Action<IntPtr>)Delegate.Combine(previous, value);
                current = Interlocked.CompareExchange(ref deviceConnected, combined, previous);
            } while ((object)current != (object)previous);
        }
        remove {
            Action<IntPtr> current = deviceConnected;
            Action<IntPtr> previous;
            do {
                previous = current;
                Action<IntPtr> combined = (Action<IntPtr>)Delegate.Remove(previous, value);
                current = Interlocked.CompareExchange(ref deviceConnected, combined, previous);
            } while ((object)current != (object)previous);
        }
    }

    public static event Action DeviceDisconnectedEvent {
        add {
            Action current = deviceDisconnected;
            Action previous;
            do {
                previous = current;
                Action combined = (Action)Delegate.Combine(previous, value);
                current = Interlocked.CompareExchange(ref deviceDisconnected, combined, previous);
            } while ((object)current != (object)previous);
        }
        remove {
            Action current = deviceDisconnected;
            Action previous;
            do {
                previous = current;
                Action combined = (Action)Delegate.Remove(previous, value);
                current = Interlocked.CompareExchange(ref deviceDisconnected, combined, previous);
            } while ((object)current != (object)previous);
        }
    }

    static RawInputBridge() {
        callback = WindowProc;
    }

    /// <summary>
    /// The enabled flag is stored even when the handle is ignored. A zero handle, or the current
    /// one, leaves the window state as it is, so the saved prior procedure is kept.
    /// </summary>
    public static void SetNotifyHandle(IntPtr handle, bool enabled) {
        isEnabled = enabled;
        if (handle == IntPtr.Zero || handle == notifyWindow) {
            return;
        }
        notifyWindow = handle;
        // The prior procedure is not read here; WindowProc fetches it on the next input message.
        wndProcPending = true;
    }

    public static void SetEnabled(bool enabled) {
        isEnabled = enabled;
    }

    public static NativeCallback GetCallback() {
        return callback;
    }

    /// <summary>
    /// Returns null rather than an empty list when no devices are reported. With checkSandbox set,
    /// it throws if no device could be added but some devices had neither a name nor details.
    /// </summary>
    public static unsafe List<InputDevice> GetDevices(bool checkSandbox) {
        int count = 0;
        // The first call passes no array only to learn the entry count; the second fills an array
        // of that size.
        RawInputNative.GetRawInputDeviceList(null, ref count, MarshalHelper.SizeOf<RawDeviceEntry>());
        if (count == 0) {
            return null;
        }
        RawDeviceEntry[] entries = new RawDeviceEntry[count];
        RawInputNative.GetRawInputDeviceList(entries, ref count, MarshalHelper.SizeOf<RawDeviceEntry>());
        string[] names = new string[count];
        int addedCount = 0;
        int unnamedCount = 0;
        List<InputDevice> devices = new List<InputDevice>();
        for (int i = 0; i < count; i++) {
            bool noName = false;
            IntPtr handle = entries[i].DeviceHandle;
            int nameLength = 0;
            // Uses the same two-step pattern for the name: query the length, then fill a stack
            // buffer of that many chars. A zero length marks the device as unnamed for the sandbox
            // check.
            RawInputNative.GetRawInputDeviceInfo(handle, StatusCode.DeviceName, IntPtr.Zero, ref nameLength);
            if (nameLength == 0) {
                noName = true;
            }
            char* nameBuffer = stackalloc char[nameLength];
            RawInputNative.GetRawInputDeviceInfo(handle, StatusCode.DeviceName, (IntPtr)nameBuffer, ref nameLength);
            // The reported length includes a terminating character, which is dropped here: a
            // length of 5 yields a 4-char name.
            int charCount = (nameLength > 0) ? (nameLength - 1) : 0;
            string name = new string(nameBuffer, 0, charCount);
            if (name.Length == 0) {
                name = string.Empty;
            }
            // Strips zero bytes through the UTF-8 form. A name whose bytes are 41 42 00 43 becomes
            // "ABC", and a name made only of zero bytes becomes empty.
            byte[] bytes = Encoding.UTF8.GetBytes(name);
            int nonZero = 0;
            int j = 0;
            while (j < bytes.Length) {
                if (bytes[j] != 0) {
                    nonZero++;
                }
                j++;
            }
            if (nonZero != bytes.Length) {
                if (nonZero == 0) {
                    name = string.Empty;
                } else {
                    byte[] cleaned = new byte[nonZero];
                    int index = 0;
                    for (int m = 0; m < bytes.Length; m++) {
                        if (bytes[m] != 0) {
                            cleaned[index] = bytes[m];
                            index++;
                        }
                    }
                    name = Encoding.UTF8.GetString(cleaned);
                }
            }
            // Non-empty names are compared case-insensitively with names already kept. A repeat
            // skips the device entirely and leaves its slot in names null. Empty names are never
            // treated as duplicates.
            if (!string.IsNullOrEmpty(name)) {
                bool duplicate = false;
                int n = 0;
                while (n < count) {
                    if (!string.IsNullOrEmpty(names[n]) && string.Equals(names[n], name, StringComparison.OrdinalIgnoreCase)) {
                        duplicate = true;
                        break;
                    }
                    n++;
                }
                if (duplicate) {
                    continue;
                }
            }
            names[i] = name;
            int result = 0;
            int infoSize = 0;
            // Queries the size of the device details. Zero means nothing can be read, and such a
            // device counts toward the sandbox check only if it also had no name.
            result = RawInputNative.GetRawInputDeviceInfo(handle, StatusCode.DeviceInfo, IntPtr.Zero, ref infoSize);
            if (infoSize == 0) {
                if (noName) {
                    unnamedCount++;
                }
            } else {
                // The buffer's first int is set to its own size before the second query fills it.
                // A negative result skips the device without counting it.
                byte* infoBuffer = stackalloc byte[infoSize];
                *(int*)infoBuffer = infoSize;
                result = RawInputNative.GetRawInputDeviceInfo(handle, StatusCode.DeviceInfo, (IntPtr)infoBuffer, ref infoSize);
                if (result >= 0) {
                    try {
                        DeviceDetails details = *(DeviceDetails*)infoBuffer;
                        // Create throws for any Type other than Hid, Keyboard or Mouse, and that
                        // exception ends the whole enumeration.
                        InputDevice device = InputDevice.Create(ref details, name, handle);
                        devices.Add(device);
                    } catch (Exception) {
                        throw;
                    }
                    addedCount++;
                }
            }
        }
        // For example, if three devices had no name and no details and none was added, the
        // exception is raised. It carries key 1 with value "sandbox" in Data so callers can tell
        // it apart.
        if (checkSandbox && addedCount == 0 && unnamedCount > 0) {
            Exception ex = new Exception("Possible sandbox detected.");
            ex.Data.Add(1, "sandbox");
            throw ex;
        }
        return devices;
    }

    /// <summary>
    /// Registers one usage page and usage pair for delivery to the target window, passing the
    /// report type as the entry flags. Both enum values are narrowed to short.
    /// </summary>
    public static void RegisterDevice(DeviceUsagePage usagePage, DeviceUsage usage, ReportType reportType, IntPtr target) {
        HidReportEntry[] entries = new HidReportEntry[1];
        entries[0].UsagePage = (short)usagePage;
        entries[0].Usage = (short)usage;
        entries[0].Flags = (int)reportType;
        entries[0].TargetHandle = target;
        RawInputNative.RegisterRawInputDevices(entries, 1, MarshalHelper.SizeOf<HidReportEntry>());
    }

    /// <summary>
    /// Same registration with the remove flag and no target window.
    /// </summary>
    public static void UnregisterDevice(DeviceUsagePage usagePage, DeviceUsage usage) {
        HidReportEntry[] entries = new HidReportEntry[1];
        entries[0].UsagePage = (short)usagePage;
        entries[0].Usage = (short)usage;
        entries[0].Flags = (int)ReportType.Remove;
        entries[0].TargetHandle = IntPtr.Zero;
        RawInputNative.RegisterRawInputDevices(entries, 1, MarshalHelper.SizeOf<HidReportEntry>());
    }

    /// <summary>
    /// Clears subscribers and window state; device connect and disconnect subscribers are kept.
    /// </summary>
    internal static void ResetState() {
        keyboardInput = null;
        mouseInput = null;
        hidInput = null;
        notifyWindow = IntPtr.Zero;
        isEnabled = false;
        previousWndProc = IntPtr.Zero;
        wndProcPending = false;
    }

    /// <summary>
    /// Code 1 forwards the data pointer to device-connected subscribers, code 2 signals a disconnect;
    /// other codes are ignored.
    /// </summary>
    private static void HandleNotification(IntPtr code, IntPtr data) {
        switch (code.ToInt32()) {
            case 1:
                deviceConnected?.Invoke(data);
                break;
            case 2:
                deviceDisconnected?.Invoke();
                break;
        }
    }

    /// <summary>
    /// Marks the method as a native callback of the NativeCallback shape so it can be handed out
    /// through GetCallback.
    /// </summary>
    [MonoPInvokeCallback(typeof(NativeCallback))]
    private static IntPtr WindowProc(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam) {
        // Message 255 is processed locally and, when enabled and the window still exists, passed
        // on to the window's prior procedure; message 254 carries device connect and disconnect
        // notifications. Always returns zero.
        switch (msg) {
            case 255:
                ProcessInputMessage(lParam);
                if (isEnabled && WindowInterop.IsWindow(notifyWindow)) {
                    // The prior procedure is read here rather than in SetNotifyHandle, so it is
                    // only read once the window is known to exist. It is read once per handle
                    // change.
                    if (wndProcPending) {
                        previousWndProc = WindowInterop.GetWindowLongAuto(notifyWindow, WindowInterop.WindowLongIndex.WndProc);
                        wndProcPending = false;
                    }
                    // If no prior procedure was found, the message is handled only locally.
                    if (previousWndProc != IntPtr.Zero) {
                        WindowInterop.CallWindowProc(previousWndProc, notifyWindow, (int)msg, wParam, lParam);
                    }
                }
                break;
            case 254:
                // Message 254 passes wParam as the notification code and lParam as its data.
                HandleNotification(wParam, lParam);
                break;
        }
        return IntPtr.Zero;
    }
}
