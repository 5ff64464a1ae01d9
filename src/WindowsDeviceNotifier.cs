/*
 * Watches for Windows device changes through a hidden message window and raises events for
 * subscribers. The constructor creates one static message window, or reuses the one that exists,
 * and points that window's procedure at the newest instance. It then registers a device-interface
 * notification filter, and in the editor it also starts a second notifier that reports to
 * OnEditorMessage. Window messages go through MessageWindowProc into OnMessage, which picks an
 * event from the message number and the event type. Registration is reference counted in
 * DeviceNotificationNative, so each instance's Dispose releases its share, and the editor tears
 * down the shared window once the count reaches zero.
 */
using System;

internal class WindowsDeviceNotifier : IDisposable, Rewired.Interfaces.IDeviceManager {
    // Device change constants
    private const int DbtDeviceRemovePending = 32771;
    private const int DbtDeviceRemoveComplete = 32772;
    private const int DbtDeviceArrival = 32768;
    private const int DbtDevNodesChanged = 7;
    /// <summary>
    /// OnMessage compares this against the message number; 537 is 0x219.
    /// </summary>
    private const int WmDeviceChange = 537;
    private const int ByteMask = 255;

    // Events
    public event Action<EventArgs> ConfigurationChanged;
    public event Action<EventArgs> DeviceRemoved;
    public event Action<EventArgs> DeviceArrived;
    public event Action<DeviceChangeSource, DeviceChangeKind> DeviceChanged;

    /// <summary>
    /// Handle of the message window that receives the device notifications.
    /// </summary>
    public IntPtr WindowHandle { get; private set; }

    DeviceNotifier gameRawInput; // never created, disposed outside the editor
    private readonly bool isEditorPlatform;
    /// <summary>
    /// Because it is static, it outlives the instance that created it, and only the editor branch
    /// of Dispose disposes it.
    /// </summary>
    private static MessageWindow messageWindow; // shared device notification window
    DeviceNotifier editorRawInput; // extra notifier used only in the editor

    #region Init

    /// <summary>
    /// If SpawnWindows throws before registering, holdsRegistration is still false, so the cleanup
    /// in OnDestroy does not lower the shared registration count.
    /// </summary>
    public WindowsDeviceNotifier() {
        isEditorPlatform = Rewired.ReInput.editorPlatform != Rewired.Platforms.EditorPlatform.None;

        // Init
        try {
            SpawnWindows();
        } catch {
            // Dispose of the windows and rethrow exception so the framework can handle it.
            OnDestroy();
            throw;
        }
    }

    public void OnDestroy() {
        Dispose();
    }

    /// <summary>
    /// The window must come first, because Register passes WindowHandle, which stays IntPtr.Zero
    /// until CreateMessageWindow sets it.
    /// </summary>
    private void SpawnWindows() {
        CreateMessageWindow();
        RegisterForDeviceNotifications();

        if(isEditorPlatform) {
            editorRawInput = new DeviceNotifier();
            editorRawInput.QkYLNHhMfQckIeKcegWADsPmNjf(new Action<DeviceChangeInfo, DeviceChangeSource, uint, IntPtr>(OnEditorMessage), true);
        }
    }
    #endregion

    #region IDisposable

    public void Dispose() {
        Dispose(true);
        System.GC.SuppressFinalize(this);
    }

    // Finalizer
    ~WindowsDeviceNotifier() {
        Dispose(false);
    }

    private bool disposed;
    private bool holdsRegistration;
    /// <summary>
    /// Runs the same steps whether it is called from Dispose or from the finalizer; the disposed
    /// flag makes every call after the first do nothing.
    /// </summary>
    private void Dispose(bool disposing) {
        if(disposed) return;

        if(isEditorPlatform) {
            UnregisterForDeviceNotifications();
            if(editorRawInput != null) editorRawInput.Dispose();
            if(messageWindow != null && !WindowsDeviceNotifier.DeviceNotificationNative.IsRegistered) {
                messageWindow.Dispose();
                // Disposed once no instance holds the registration. The field is cleared so that
                // a later instance creates a new window instead of reusing a disposed one.
                messageWindow = null;
            }
        } else {
            // Outside the editor the shared message window is left alive, and only this instance's
            // registration is released.
            UnregisterForDeviceNotifications();
            if(gameRawInput != null) gameRawInput.Dispose();
        }

        disposed = true;
    }
    #endregion

    #region Hidden Window Hooks

    /// <summary>
    /// Register For Device Notification
    /// </summary>
    private void RegisterForDeviceNotifications() {
        WindowsDeviceNotifier.DeviceNotificationNative.Register(WindowHandle);
        holdsRegistration = true;
    }

    /// <summary>
    /// Unregister for device notification
    /// </summary>
    private void UnregisterForDeviceNotifications() {
        // This guard keeps one instance from decrementing the shared count twice. For example,
        // with two instances the count is 2; the first Unregister drops it to 1 and keeps the
        // handle, and the second drops it to 0 and releases it.
        if(!holdsRegistration) return;
        holdsRegistration = false;
        WindowsDeviceNotifier.DeviceNotificationNative.Unregister();
    }

    private void OnMessage(DeviceChangeInfo info, DeviceChangeSource source, uint msg, System.IntPtr hWnd) {
        // Device-change messages return inside the switch, so they never reach the check for
        // messages 7 and 8 below.
        if(msg == WmDeviceChange) {
            int eventType = source.ohqqJFgOQDadQTeCZgnmeISluGq();
            // ignore device broadcasts to anything but the message window
            if(hWnd != WindowHandle) return;

            // Any other event type, including DbtDevNodesChanged (7), raises nothing.
            switch(eventType) {
                case DbtDeviceArrival:
                    ConfigurationChanged?.Invoke(null);
                    return;
                case DbtDeviceRemovePending:
                    DeviceArrived?.Invoke(null);
                    return;
                case DbtDeviceRemoveComplete:
                    DeviceRemoved?.Invoke(null);
                    return;
                default:
                    return;
            }
        }

        if(msg == 8u || msg == 7u) {
            if(DeviceChanged != null) DeviceChanged(source, CFARATClureSrbfYUDwJctATwFV.foOPMGmcqpXPdbkGgQjFqItwaqG(msg));
        }
    }

    /// <summary>
    /// Only message 8 is forwarded; every other message from the editor notifier is ignored.
    /// </summary>
    void OnEditorMessage(DeviceChangeInfo info, DeviceChangeSource source, uint msg, IntPtr hWnd) {
        switch(msg) {
            case 0x00000008:
                if(DeviceChanged != null) DeviceChanged(source, CFARATClureSrbfYUDwJctATwFV.foOPMGmcqpXPdbkGgQjFqItwaqG(msg));
                break;
        }
    }
    #endregion

    #region Windows - Message Window Handling

    /// <summary>
    /// Later instances take over the existing window's procedure, so its messages reach only the
    /// most recently constructed instance. A zero handle throws, and the constructor catches that
    /// and disposes.
    /// </summary>
    private void CreateMessageWindow() {
        if(messageWindow == null) { // not created
            messageWindow = new MessageWindow("RewiredWDMWindow", true, new MessageWindow.WindowProcDelegate(MessageWindowProc));
            if(messageWindow.Handle == System.IntPtr.Zero) throw new System.Exception("Error creating window."); // sanity check
        } else {
            if(messageWindow.Handle == System.IntPtr.Zero) throw new System.Exception("Message window has invalid handle."); // sanity check

            // the window already exists, route its messages to this instance
            messageWindow.SetCustomWndProc(new MessageWindow.WindowProcDelegate(MessageWindowProc));
        }

        WindowHandle = messageWindow.Handle;
    }

    // Message window delegate
    private IntPtr MessageWindowProc(IntPtr hWnd, uint msg, System.IntPtr wParam, System.IntPtr lParam) {
        OnMessage((DeviceChangeInfo)lParam, (DeviceChangeSource)wParam, msg, hWnd);
        return IntPtr.Zero;
    }
    #endregion

    #region WinAPI Import
    private static class DeviceNotificationNative {
        private const int DbtDevTypDeviceInterface = 5;
        /// <summary>
        /// A value of 0 tells the native call that its first argument is a window handle.
        /// </summary>
        private const int DeviceNotifyWindowHandle = 0;

        private static IntPtr notificationHandle;
        private static bool isRegistered;
        private static int registrationCount;

        public static bool IsRegistered { get { return notificationHandle != IntPtr.Zero; } }

        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern IntPtr RegisterDeviceNotification(IntPtr p0, IntPtr p1, int p2);
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern bool UnregisterDeviceNotification(IntPtr p0);

        /// <summary>
        /// If the native call returns zero, the count is not set and IsRegistered stays false. The
        /// next Register call therefore tries the full registration again.
        /// </summary>
        public static void Register(IntPtr windowHandle) {
            // A later instance shares the registration already held; the last one to unregister
            // releases it.
            if(notificationHandle != IntPtr.Zero) {
                registrationCount++;
                return;
            }
            var filter = new DeviceInterfaceBroadcast();
            filter.DeviceType = DbtDevTypDeviceInterface;
            filter.Reserved = 0;
            filter.ClassGuid = hidClassGuid;
            filter.Name = 0;
            // Marshal.SizeOf gives 32 here: three ints (12 bytes), a Guid (16) and a short (2)
            // make 30, which is padded to 4-byte alignment.
            filter.Size = System.Runtime.InteropServices.Marshal.SizeOf(filter);
            IntPtr buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(filter.Size);
            System.Runtime.InteropServices.Marshal.StructureToPtr(filter, buffer, true);
            notificationHandle = RegisterDeviceNotification(windowHandle, buffer, DeviceNotifyWindowHandle);
            isRegistered = true;
            if(notificationHandle != IntPtr.Zero) registrationCount = 1;
        }

        public static void Unregister() {
            if(notificationHandle == IntPtr.Zero) return;
            // Returns while other instances still share the handle, so only the last caller
            // releases the native registration.
            if(--registrationCount > 0) return;
            UnregisterDeviceNotification(notificationHandle);
            notificationHandle = IntPtr.Zero;
            isRegistered = false;
        }

        private static readonly System.Guid hidClassGuid =
            new System.Guid("4D1E55B2-F16F-11CF-88CB-001111000030");

        /// <summary>
        /// The field order must match the native device-interface broadcast header, because the
        /// struct is marshalled byte for byte into the buffer.
        /// </summary>
        private struct DeviceInterfaceBroadcast {
            internal int Size;
            internal int DeviceType;
            internal int Reserved;
            internal System.Guid ClassGuid;
            internal short Name;
        }
    }
    #endregion
}
