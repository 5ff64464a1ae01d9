/// <summary>
/// Creates or reuses one static hidden message window, registers it for device-interface
/// notifications, and turns the window's messages into DeviceArrived, DeviceRemoved and
/// DeviceChanged events. The native registration is process-wide and reference-counted, so several
/// managers share one notification handle. The window procedure passes every message to
/// OnWindowMessage, with wParam as the device info and lParam as the window. In the editor, an
/// extra dispatcher hook also feeds DeviceChanged. Dispose gives up this instance's share of the
/// registration once, and the editor path also drops the shared window when no registration is
/// left.
/// </summary>
internal class RawInputDeviceManager : System.IDisposable, Rewired.Interfaces.IDeviceManager {
    private const int DeviceRemoveComplete = 32772;
    private const int DeviceArrival = 32768;
    private const int DevNodesChanged = 7;
    private const int WmDeviceChange = 537;
    private const int WmInput = 255;

    public event System.Action<System.EventArgs> DeviceRemoved { add { deviceRemoved += value; } remove { deviceRemoved -= value; } }
    public event System.Action<System.EventArgs> DeviceArrived { add { deviceArrived += value; } remove { deviceArrived -= value; } }
    public event System.Action<RawDeviceInfo, DeviceEventArgs> DeviceChanged { add { deviceChanged += value; } remove { deviceChanged -= value; } }

    private System.Action<System.EventArgs> deviceRemoved;
    private System.Action<System.EventArgs> deviceArrived;
    private System.Action<RawDeviceInfo, DeviceEventArgs> deviceChanged;

    public nint Handle { get { return handle; } }

    private nint handle;
    private MessageDispatcher dispatcher;
    private readonly bool isEditor;
    private static MessageWindow messageWindow;
    private MessageDispatcher editorDispatcher;

    private bool disposed = false;
    private bool holdsRegistration;

    /// <summary>
    /// isEditor is set before Initialize because Dispose branches on it. If Initialize throws
    /// partway, OnDestroy releases any registration already taken before the exception is rethrown.
    /// </summary>
    public RawInputDeviceManager() {
        isEditor = Rewired.ReInput.editorPlatform != Rewired.Platforms.EditorPlatform.None;
        try {
            Initialize();
        } catch {
            OnDestroy();
            throw;
        }
    }

    public void OnDestroy() {
        Dispose();
    }

    /// <summary>
    /// The window must exist before RegisterNotification, because registration targets the handle
    /// that CreateMessageWindow stores.
    /// </summary>
    private void Initialize() {
        CreateMessageWindow();
        RegisterNotification();
        if (isEditor) {
            editorDispatcher = new MessageDispatcher();
            editorDispatcher.InstallHook(OnDispatcherMessage, true);
        }
    }

    public void Dispose() {
        Dispose(true);
        System.GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The finalizer runs the same teardown as Dispose, including the native unregister calls,
    /// since Dispose(bool) does not check the flag.
    /// </summary>
    ~RawInputDeviceManager() {
        Dispose(false);
    }

    private void Dispose(bool disposing) {
        // The disposed flag makes repeated calls, such as OnDestroy after Dispose, do nothing.
        if (disposed) { return; }
        if (isEditor) {
            UnregisterNotification();
            if (editorDispatcher != null) { editorDispatcher.Dispose(); }
            // Only the editor path releases the shared static window and clears the field, once no
            // instance holds the registration, so the next instance creates a fresh window.
            if (messageWindow != null && !DeviceNotificationNative.IsRegistered) {
                messageWindow.Dispose();
                messageWindow = null;
            }
        } else {
            UnregisterNotification();
            if (dispatcher != null) { dispatcher.Dispose(); }
        }
        disposed = true;
    }

    private void RegisterNotification() {
        DeviceNotificationNative.RegisterNotification(handle);
        // The flag is set even when the native call returned a zero handle. In that case the
        // static unregister returns early and leaves the counter alone.
        holdsRegistration = true;
    }

    private void UnregisterNotification() {
        if (!holdsRegistration) { return; }
        // The flag is cleared before the native call, so a second teardown cannot decrement the
        // shared counter twice.
        holdsRegistration = false;
        DeviceNotificationNative.UnregisterNotification();
    }

    private static class DeviceNotificationNative {
        private const int DeviceTypeInterface = 5;
        private const int NotifyWindowHandle = 0;

        private static readonly System.Guid InterfaceClassGuid = new System.Guid("4D1E55B2-F16F-11CF-88CB-001111000030");

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "RegisterDeviceNotification", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private extern static nint RegisterDeviceNotification(nint recipient, nint notificationFilter, int flags);

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "UnregisterDeviceNotification", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private extern static bool UnregisterDeviceNotification(nint notificationHandle);

        private static nint notificationHandle;
        private static bool registered;
        private static int registrationCount;

        /// <summary>
        /// This reads the notification handle rather than the registered flag, so a failed
        /// registration reports false.
        /// </summary>
        public static bool IsRegistered { get { return notificationHandle != System.IntPtr.Zero; } }

        public static void RegisterNotification(nint windowHandle) {
            // A later manager shares the registration already held; the last one to unregister
            // releases it.
            if (notificationHandle != System.IntPtr.Zero) { registrationCount++; return; }
            DeviceBroadcastInterface filter = new DeviceBroadcastInterface();
            filter.DeviceType = DeviceTypeInterface;
            filter.Reserved = 0;
            filter.ClassGuid = InterfaceClassGuid;
            filter.NameOffset = 0;
            // Size is the marshalled size of the whole struct. Assigning it does not change that
            // size, so it can be set last.
            filter.Size = System.Runtime.InteropServices.Marshal.SizeOf(filter);
            nint buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(filter.Size);
            System.Runtime.InteropServices.Marshal.StructureToPtr(filter, buffer, true);
            // The flags value 0 matches NotifyWindowHandle, so the recipient is treated as a
            // window handle.
            notificationHandle = RegisterDeviceNotification(windowHandle, buffer, 0);
            registered = true;
            // The counter starts at 1 only when registration succeeds. After a failure the handle
            // stays zero, and the next caller tries again.
            if (notificationHandle != System.IntPtr.Zero) { registrationCount = 1; }
        }

        public static void UnregisterNotification() {
            if (notificationHandle == System.IntPtr.Zero) { return; }
            // For example, if three managers register, the count is 3. The first two unregisters
            // bring it to 2 and then 1 and return. The third reaches 0 and releases the handle.
            if (--registrationCount > 0) { return; }
            UnregisterDeviceNotification(notificationHandle);
            notificationHandle = System.IntPtr.Zero;
            registered = false;
        }

        /// <summary>
        /// The fields are marshalled in declaration order, so reordering them would change the
        /// filter passed to Windows.
        /// </summary>
        private struct DeviceBroadcastInterface {
            internal int Size;
            internal int DeviceType;
            internal int Reserved;
            internal System.Guid ClassGuid;
            internal short NameOffset;
        }
    }

    /// <summary>
    /// Only device-change messages aimed at this manager's window raise arrival or removal events.
    /// DevNodesChanged and any other event types are dropped.
    /// </summary>
    private void OnWindowMessage(WindowHandle window, RawDeviceInfo deviceInfo, uint message, System.IntPtr windowHandle) {
        if (message == WmDeviceChange) {
            int eventType = deviceInfo.ToInt32();
            if (windowHandle != handle) { return; }
            if (eventType == DevNodesChanged) { return; }
            if (eventType == DeviceArrival) {
                if (deviceArrived != null) {
                    deviceArrived(default(System.EventArgs));
                }
            } else if (eventType == DeviceRemoveComplete) {
                if (deviceRemoved != null) {
                    deviceRemoved(default(System.EventArgs));
                }
            }
        } else if (message == 8u || message == 7u) {
            if (deviceChanged != null) {
                deviceChanged(deviceInfo, MessageConverter.MapFocusMessage(message));
            }
        }
    }

    /// <summary>
    /// The editor hook forwards only message 8. Every other message it sees is ignored.
    /// </summary>
    private void OnDispatcherMessage(WindowHandle window, RawDeviceInfo deviceInfo, uint message, nint windowHandle) {
        if (message == 8u) {
            if (deviceChanged != null) {
                deviceChanged(deviceInfo, MessageConverter.MapFocusMessage(message));
            }
        }
    }

    private void CreateMessageWindow() {
        if (messageWindow == null) {
            messageWindow = new MessageWindow("RewiredWDMWindow", true, WindowProc);
            if (messageWindow.WindowHandle == System.IntPtr.Zero) { throw new System.Exception("Error creating window."); }
        } else {
            if (messageWindow.WindowHandle == System.IntPtr.Zero) { throw new System.Exception("Message window has invalid handle."); }
            // A reused window is repointed to this instance's WindowProc, so from then on only the
            // newest manager receives its messages.
            messageWindow.SetCustomWndProc(WindowProc);
        }
        handle = messageWindow.WindowHandle;
    }

    private nint WindowProc(nint hwnd, uint message, nint wParam, nint lParam) {
        OnWindowMessage((WindowHandle)lParam, (RawDeviceInfo)wParam, message, hwnd);
        // Every message gets zero back, whatever its type.
        return System.IntPtr.Zero;
    }
}
