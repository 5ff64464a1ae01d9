/*
 * Creates one hidden native message window, shared through a static field by every instance, and
 * registers it with Windows for device-interface notifications filtered by an interface class
 * GUID. Messages arriving at the window's procedure become managed events. WM_DEVICECHANGE
 * messages for this window are routed by their event code to DeviceAttached, SessionStateChanged
 * or DeviceDetached, while messages 7 and 8 go to DeviceNotificationReceived. In an editor, an
 * extra DeviceNotifier hook also forwards message 8. The nested NativeMethods keeps a single OS
 * registration handle and a count of the instances sharing it.
 */
using System;
using System.Runtime.InteropServices;

internal class DeviceWindowManager : IDisposable, Rewired.Interfaces.IDeviceManager {

    private const int DBT_DEVICEREMOVEPENDING = 0x8003;
    private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
    private const int DBT_DEVICEARRIVAL = 0x8000;
    private const int DBT_DEVNODES_CHANGED = 7;
    private const int WM_DEVICECHANGE = 0x0219;
    private const int WM_INPUT = 0xFF;

    /// <summary>
    /// Explicit add/remove accessors let ProcessMessage null-check this delegate and invoke it
    /// directly; the attach, detach and session events are always raised with a null argument.
    /// </summary>
    private Action<EventArgs> deviceAttached;
    public event Action<EventArgs> DeviceAttached {
        add {
            deviceAttached += value;
        }
        remove {
            deviceAttached -= value;
        }
    }

    private Action<EventArgs> deviceDetached;
    public event Action<EventArgs> DeviceDetached {
        add {
            deviceDetached += value;
        }
        remove {
            deviceDetached -= value;
        }
    }

    private Action<EventArgs> sessionStateChanged;
    public event Action<EventArgs> SessionStateChanged {
        add {
            sessionStateChanged += value;
        }
        remove {
            sessionStateChanged -= value;
        }
    }

    private Action<DeviceSource, DeviceEventArgs> deviceNotificationReceived;
    public event Action<DeviceSource, DeviceEventArgs> DeviceNotificationReceived {
        add {
            deviceNotificationReceived += value;
        }
        remove {
            deviceNotificationReceived -= value;
        }
    }

    /// <summary>
    /// Copied from the shared window in CreateMessageWindow; ProcessMessage drops device-change
    /// messages whose hWnd differs from it.
    /// </summary>
    private IntPtr windowHandle;
    public System.IntPtr WindowHandle {
        get { return windowHandle; }
    }

    private DeviceNotifier deviceNotifier;
    private readonly bool isInEditor;
    /// <summary>
    /// Static, so the first instance creates the window and every later instance reuses it,
    /// installing its own WndProc through SetCustomWndProc.
    /// </summary>
    private static NativeWindow messageWindow;
    private DeviceNotifier editorNotifier;
    private bool disposed;
    /// <summary>
    /// Set only after RegisterDeviceHandle returns, so a constructor that fails while creating the
    /// window does not decrement a shared count it never incremented.
    /// </summary>
    private bool holdsRegistration;

    public DeviceWindowManager() {
        // Fixed at construction; it decides whether Initialize adds the editor hook and which
        // notifier Dispose releases.
        isInEditor = Rewired.ReInput.editorPlatform != Rewired.Platforms.EditorPlatform.None;
        try {
            Initialize();
        } catch {
            // Releases any partial setup before rethrowing; the disposed flag then turns later
            // Dispose calls into no-ops.
            OnDestroy();
            throw;
        }
    }

    // Disposes the device manager.
    public void OnDestroy() {
        this.Dispose();
    }

    private void Initialize() {
        // The window must exist first because its handle is passed to Windows as the notification
        // recipient.
        CreateMessageWindow();
        RegisterDeviceNotification();

        if (isInEditor) {
            editorNotifier = new DeviceNotifier();
            // OnEditorMessage forwards only message 8 and ignores the window-handle check used by
            // ProcessMessage.
            editorNotifier.InstallHook(OnEditorMessage, true);
        }
    }

    public void Dispose() {
        Dispose(true);
        // Cleanup has already run, so the finalizer is not needed.
        GC.SuppressFinalize(this);
    }

    ~DeviceWindowManager() {
        Dispose(false);
    }

    private void Dispose(bool disposing) {
        // Makes repeated Dispose calls, including the one from a failed constructor, no-ops.
        if (disposed) return;
        UnregisterDeviceNotification();
        if (isInEditor) {
            if (editorNotifier != null) {
                editorNotifier.Dispose();
            }
            // The shared window is torn down only in the editor, once no instance holds the
            // registration; outside it, the window stays for reuse by later instances.
            if (messageWindow != null && !DeviceWindowManager.NativeMethods.IsRegistered) {
                messageWindow.Dispose();
                messageWindow = null;
            }
        } else {
            if (deviceNotifier != null) {
                deviceNotifier.Dispose();
            }
        }
        disposed = true;
    }

    /// <summary>
    /// Permits the app to receive device notifications for device or volume events.
    /// </summary>
    private void RegisterDeviceNotification() {
        DeviceWindowManager.NativeMethods.RegisterDeviceHandle(windowHandle);
        holdsRegistration = true;
    }

    /// <summary>
    /// Stops receiving device notifications.
    /// </summary>
    private void UnregisterDeviceNotification() {
        if (!holdsRegistration) {
            return;
        }
        holdsRegistration = false;
        DeviceWindowManager.NativeMethods.UnregisterDeviceHandle();
    }

    private void ProcessMessage(NotificationSender sender, DeviceSource source, uint msg, IntPtr hWnd) {
        // Messages other than WM_DEVICECHANGE are dropped unless they are 7 or 8, which are
        // forwarded with arguments built by DeviceNameMapper.
        if (msg != WM_DEVICECHANGE) {
            if (msg == 8u || msg == 7u) {
                if (deviceNotificationReceived != null) {
                    deviceNotificationReceived(source, DeviceNameMapper.GetEventArgs(msg));
                }
            }
            return;
        }

        // For WM_DEVICECHANGE, wParam (passed in as source) carries the event code; for example
        // 0x8000 raises DeviceAttached and 0x8004 raises DeviceDetached.
        int eventType = source.ToInt32();
        if (hWnd != this.windowHandle) { // Message does not apply to this window
            return;
        }
        if (eventType == DBT_DEVICEARRIVAL) {
            if (deviceAttached != null) {
                deviceAttached(null);
            }
            return;
        }
        // A pending removal raises SessionStateChanged, not DeviceDetached; codes matching none of
        // the three checks, such as DBT_DEVNODES_CHANGED, raise nothing.
        if (eventType == DBT_DEVICEREMOVEPENDING) {
            if (sessionStateChanged != null) {
                sessionStateChanged(null);
            }
            return;
        }
        if (eventType == DBT_DEVICEREMOVECOMPLETE) {
            if (deviceDetached != null) {
                deviceDetached(null);
            }
            return;
        }
    }

    private void OnEditorMessage(NotificationSender sender, DeviceSource source, uint msg, IntPtr hWnd) {
        if (msg == 8u) {
            if (deviceNotificationReceived != null) {
                deviceNotificationReceived(source, DeviceNameMapper.GetEventArgs(msg));
            }
        }
    }

    private void CreateMessageWindow() {
        if (messageWindow == null) {
            // A zero handle throws, and the constructor's catch then disposes this instance.
            messageWindow = new NativeWindow("RewiredWDMWindow", true, WndProc);
            if (messageWindow.Handle == System.IntPtr.Zero) {
                throw new System.Exception("Error creating window.");
            }
        } else {
            if (messageWindow.Handle == IntPtr.Zero) throw new Exception("Message window has invalid handle.");
            // A reused window gets this instance's WndProc so its messages reach this instance's
            // events.
            messageWindow.SetCustomWndProc(WndProc);
        }
        this.windowHandle = messageWindow.Handle;
    }

    private IntPtr WndProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam) {
        // wParam and lParam are cast to the event-code and sender types; zero is returned for
        // every message.
        ProcessMessage((NotificationSender)lParam, (DeviceSource)wParam, msg, hWnd);
        return System.IntPtr.Zero;
    }

    private static class NativeMethods {

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall, EntryPoint = "RegisterDeviceNotification")]
        private static extern IntPtr RegisterDeviceNotification(IntPtr recipient, IntPtr hRecipient, int notificationFilter);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall, EntryPoint = "UnregisterDeviceNotification")]
        private static extern bool UnregisterDeviceNotification(IntPtr handle);

        private const int DBT_DEVTYP_DEVICEINTERFACE = 0x00000005;
        private const int DEVICE_NOTIFY_WINDOW_HANDLE = 0x00000000; // The hRecipient parameter is a window handle.

        /// <summary>
        /// A nonzero handle means the OS registration is live, and IsRegistered reads only this, so
        /// Dispose in the editor frees the window only after the count reaches zero.
        /// </summary>
        private static IntPtr notificationHandle;
        private static bool isRegistered;
        private static int registrationCount;

        public static bool IsRegistered {
            get { return notificationHandle != IntPtr.Zero; }
        }

        private static readonly Guid HidDeviceInterface = new Guid("4D1E55B2-F16F-11CF-88CB-001111000030");

        public static void RegisterDeviceHandle(IntPtr windowHandle) {
            // A later instance shares the registration already held; the last one to unregister
            // releases it.
            if (notificationHandle != IntPtr.Zero) {
                // Example: two instances register, so the count goes 1 then 2; the first
                // unregister drops it to 1 with no OS call, and the second drops it to 0 and
                // releases the handle.
                registrationCount++;
                return;
            }
            DeviceBroadcastFilter usbNotificationFilter;
            usbNotificationFilter.DataSize = 0;
            usbNotificationFilter.DeviceType = DBT_DEVTYP_DEVICEINTERFACE;
            usbNotificationFilter.Reserved = 0;
            usbNotificationFilter.InterfaceClassGuid = HidDeviceInterface;
            usbNotificationFilter.Flags = 0;

            // Filled in after the other fields, with the struct's marshalled size, because the
            // native API reads this size field to know how much of the buffer to use.
            usbNotificationFilter.DataSize = Marshal.SizeOf(usbNotificationFilter);
            var obj = Marshal.AllocHGlobal(usbNotificationFilter.DataSize);
            Marshal.StructureToPtr(usbNotificationFilter, obj, true);
            // A failed call returns zero, leaving the count unchanged, so the next instance that
            // registers tries again.
            notificationHandle = RegisterDeviceNotification(windowHandle, obj, DEVICE_NOTIFY_WINDOW_HANDLE);
            isRegistered = true;
            if (notificationHandle != IntPtr.Zero) {
                registrationCount = 1;
            }
        }

        /// <summary>
        /// Disables device notification.
        /// </summary>
        public static void UnregisterDeviceHandle() {
            // Nothing to release when registration never produced a handle, or while another
            // instance still shares it.
            if (notificationHandle == IntPtr.Zero || --registrationCount > 0) {
            } else {
                // Reached only when the count drops to zero or below, which releases the shared
                // handle; resetting it lets a later RegisterDeviceHandle perform a fresh
                // registration.
                UnregisterDeviceNotification(notificationHandle);
                notificationHandle = IntPtr.Zero;
                isRegistered = false;
            }
        }

        /// <summary>
        /// Sequential layout keeps the marshalled field order matching the native structure the API
        /// expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct DeviceBroadcastFilter { // DEV_BROADCAST_DEVICEINTERFACE
            internal int DataSize; // dbcc_size
            internal int DeviceType; // dbcc_devicetype
            internal int Reserved; // dbcc_reserved
            internal Guid InterfaceClassGuid; // dbcc_classguid
            internal short Flags; // dbcc_name
        }
    }
}
