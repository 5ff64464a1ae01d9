/*
 * Turns Windows device-change messages into managed events. Construction creates a hidden message
 * window, or reuses the static one, and points its window procedure at this instance. It then
 * registers that window for device-interface notifications, and WM_DEVICECHANGE messages become
 * the DeviceArrived, DeviceRemovePending and DeviceRemoveComplete events. Focus messages are
 * forwarded through RawMessageReceived, and in the editor a message hook also forwards kill-focus
 * messages. A nested static class counts registrations so that several instances share one OS
 * registration. Disposing releases this instance's share and, in the editor, destroys the window
 * once no registration remains.
 */
using System;
using System.Runtime.InteropServices;

using Rewired;
using Rewired.Interfaces;

internal class DeviceManager : IDisposable, IDeviceManager {

    /// <summary>
    /// Event codes carried in the wParam of WM_DEVICECHANGE, which ProcessMessage switches on.
    /// </summary>
    private const int DBT_DEVICEARRIVAL = 0x8000;
    private const int DBT_DEVICEREMOVEPENDING = 0x8003;
    private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
    /// <summary>
    /// Window message identifiers compared against the msg argument of WndProc and OnHookMessage.
    /// </summary>
    private const int WM_SETFOCUS = 7;
    private const int WM_KILLFOCUS = 8;
    private const int WM_DEVICECHANGE = 537; // notifies an application of a change to the hardware configuration of a device or the computer

    // Public Events - Events fired from the device manager
    public event Action<EventArgs> DeviceArrived {
        // Each accessor forwards to a private delegate field so the raising code can null-check
        // and invoke it directly.
        add { onDeviceArrivedEvent += value; }
        remove { onDeviceArrivedEvent -= value; }
    }
    public event Action<EventArgs> DeviceRemovePending {
        add { onDeviceRemovePendingEvent += value; }
        remove { onDeviceRemovePendingEvent -= value; }
    }
    public event Action<EventArgs> DeviceRemoveComplete {
        add { onDeviceRemoveCompleteEvent += value; }
        remove { onDeviceRemoveCompleteEvent -= value; }
    }
    public event Action<MessageSource, MessageKind> RawMessageReceived {
        add { onRawMessageReceivedEvent += value; }
        remove { onRawMessageReceivedEvent -= value; }
    }

    // Private - Events - Events fired from the device manager
    private Action<EventArgs> onDeviceArrivedEvent;
    private Action<EventArgs> onDeviceRemovePendingEvent;
    private Action<EventArgs> onDeviceRemoveCompleteEvent;
    private Action<MessageSource, MessageKind> onRawMessageReceivedEvent;

    // Private - Members
    private readonly bool isEditor;

    /// <summary>
    /// Copied from the shared window at creation, and ProcessMessage ignores device-change messages
    /// sent to any other handle.
    /// </summary>
    private IntPtr _windowHandle;
    public IntPtr WindowHandle { get { return _windowHandle; } }

    /// <summary>
    /// The window is static and shared, and SetCustomWndProc rebinds it to the newest instance's
    /// WndProc, so only that instance receives its messages.
    /// </summary>
    private static MessageWindow mWindow;

    private WindowMessageHook messageHook;
    /// <summary>
    /// didDispose makes Dispose run its cleanup at most once, and holdsRegistration makes each
    /// instance release its share of the registration count at most once.
    /// </summary>
    private bool didDispose;
    private bool holdsRegistration;

    /// <summary>
    /// If OnCreate throws, OnDestroy disposes whatever was set up, such as a registration already
    /// counted, before the exception is rethrown.
    /// </summary>
    public DeviceManager() {
        isEditor = ReInput.editorPlatform != Rewired.Platforms.EditorPlatform.None;
        try {
            OnCreate();
        } catch { OnDestroy(); throw; }
    }

    public void OnDestroy() {
        Dispose();
    }

    private void OnCreate() {

        // The window must exist first, because registration needs its handle.
        CreateMessageWindow();

        SetDeviceNotification();

        if(isEditor) {
            messageHook = new WindowMessageHook();
            messageHook.SetMessageCallback(OnHookMessage, true);
        }
    }

    public void Dispose() {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    ~DeviceManager() {
        Dispose(false);
    }

    /// <summary>
    /// The disposing flag is not consulted, so a finalizer run performs the same unregister and
    /// window cleanup as an explicit Dispose.
    /// </summary>
    private void Dispose(bool disposing) {
        if(didDispose) return;

        UnregisterForDeviceNotifications();

        // The shared window is destroyed only in the editor, once no instance holds the
        // registration. Outside it, the static window survives for the next instance to reuse.
        if(isEditor) {
            if(messageHook != null) messageHook.Dispose();
            // IsRegistered turns false only when this instance's unregister brought the shared
            // count to zero.
            if(!DeviceNotificationApi.IsRegistered) DestroyMessageWindow();
        }

        didDispose = true;
    }

    // Creates a window to receive device notifications.
    private void CreateMessageWindow() {
        if(mWindow == null) {
            // The first instance creates the window, while later instances take the else branch,
            // which checks the handle and swaps in their own WndProc.
            mWindow = new MessageWindow("RewiredWDMWindow", true, WndProc);
            if(mWindow.Handle == IntPtr.Zero)
                throw new System.Exception("Error creating window.");
        } else {
            if(mWindow.Handle == IntPtr.Zero)
                throw new System.Exception("Message window has invalid handle.");
            mWindow.SetCustomWndProc(WndProc);
        }
        this._windowHandle = mWindow.Handle;
    }

    // This method receives messages directly from the message window.
    private IntPtr WndProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam) {
        // wParam carries the device event type and lParam is cast to a window handle, which
        // ProcessMessage receives as source and window.
        ProcessMessage((NativeWindowHandle)lParam, (MessageSource)wParam, msg, hWnd);
        return IntPtr.Zero;
    }

    private void ProcessMessage(NativeWindowHandle window, MessageSource source, uint msg, IntPtr hWnd) {
        if(msg == WM_DEVICECHANGE) {
            // For example, a wParam of DBT_DEVICEARRIVAL (0x8000) fires DeviceArrived with null
            // arguments, while any other event type is ignored and the method still returns.
            int eventType = source.ToInt32();
            if(hWnd != _windowHandle) return;

            switch(eventType) {
                case DBT_DEVICEARRIVAL:
                    if(onDeviceArrivedEvent != null)
                        onDeviceArrivedEvent(null);
                    break;
                case DBT_DEVICEREMOVEPENDING:
                    if(onDeviceRemovePendingEvent != null)
                        onDeviceRemovePendingEvent(null);
                    break;
                case DBT_DEVICEREMOVECOMPLETE:
                    if(onDeviceRemoveCompleteEvent != null)
                        onDeviceRemoveCompleteEvent(null);
                    break;
            }
            return;
        }

        // Focus gained or lost is passed on with the raw source and a kind translated from the
        // message id.
        if(msg == WM_KILLFOCUS || msg == WM_SETFOCUS) {
            if(onRawMessageReceivedEvent != null)
                onRawMessageReceivedEvent(source, MessageTranslator.GetKind(msg));
        }
    }

    // Receives messages from the window message hook in the editor.
    private void OnHookMessage(NativeWindowHandle window, MessageSource source, uint msg, IntPtr hWnd) {
        // Only kill-focus is forwarded from the hook, unlike WndProc, which also forwards
        // set-focus.
        if(msg == WM_KILLFOCUS) {
            if(onRawMessageReceivedEvent != null)
                onRawMessageReceivedEvent(source, MessageTranslator.GetKind(msg));
        }
    }

    private void DestroyMessageWindow() {
        if(mWindow != null) {
            mWindow.Dispose();
            mWindow = null;
        }
    }

    // Register for device notifications so we can respond to connections/disconnections.
    private void SetDeviceNotification() {
        // This instance counts as a holder even when it only joins an existing registration.
        DeviceNotificationApi.RegisterDeviceInterface(_windowHandle);
        holdsRegistration = true;
    }

    private void UnregisterForDeviceNotifications() {
        if(!holdsRegistration) return;
        holdsRegistration = false;
        DeviceNotificationApi.UnregisterDeviceInterface();
    }

    private static class DeviceNotificationApi {

        private const int DBT_DEVTYP_DEVICEINTERFACE = 5;
        private const int DEVICE_NOTIFY_WINDOW_HANDLE = 0x00000000;

        private static IntPtr deviceNotificationHandle;
        private static bool isDeviceNotificationRegistered;
        private static int registrationCount;

        /// <summary>
        /// This reflects the notification handle, not the isDeviceNotificationRegistered field.
        /// </summary>
        public static bool IsRegistered { get { return deviceNotificationHandle != IntPtr.Zero; } }

        // Registers an application to receive notifications when devices are connected or disconnected.
        // Returns a notification handle used in UnregisterDeviceInterface() to unregister.
        // Documentation: http://msdn.microsoft.com/en-us/library/windows/desktop/aa363431(v=vs.85).aspx
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr RegisterDeviceNotification(IntPtr hRecipient, IntPtr notificationFilter, int flags);

        // Unregisters an application so it stops receiving device notifications.
        // Returns true if successful, false otherwise.
        // Documentation: http://msdn.microsoft.com/en-us/library/windows/desktop/ms363475(v=vs.85).aspx
        [DllImport("user32.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern bool UnregisterDeviceNotification(IntPtr handle);

        public static void RegisterDeviceInterface(IntPtr hRecipient) {
            // A later instance shares the registration already held; the last one to unregister
            // releases it.
            if(deviceNotificationHandle != IntPtr.Zero) {
                registrationCount++;
                return;
            }
            var dbi = new DeviceInterfaceBroadcast();

            // Set necessary parameters to call RegisterDeviceNotification:
            dbi.DeviceType = DBT_DEVTYP_DEVICEINTERFACE;
            dbi.Reserved = 0;
            dbi.InterfaceClassGuid = CLASS_GUID;
            dbi.Flags = 0;
            // Size is taken from the marshalled layout, and the struct is copied into unmanaged
            // memory because the API takes a pointer to the filter.
            dbi.Size = Marshal.SizeOf(dbi);

            IntPtr devBroadcastDeviceInterfaceBuffer = Marshal.AllocHGlobal(dbi.Size);
            Marshal.StructureToPtr(dbi, devBroadcastDeviceInterfaceBuffer, true);

            deviceNotificationHandle = RegisterDeviceNotification(hRecipient, devBroadcastDeviceInterfaceBuffer, DEVICE_NOTIFY_WINDOW_HANDLE);
            isDeviceNotificationRegistered = true;
            // If the call returns zero, the count stays unchanged and the handle stays zero, so
            // the next RegisterDeviceInterface call tries the OS again.
            if(deviceNotificationHandle != IntPtr.Zero) registrationCount = 1;
        }

        public static void UnregisterDeviceInterface() {
            if(deviceNotificationHandle == IntPtr.Zero) return;
            // The count is decremented before the comparison, so only the call that brings it to
            // zero releases the OS handle.
            if(--registrationCount > 0) return;
            UnregisterDeviceNotification(deviceNotificationHandle);
            deviceNotificationHandle = IntPtr.Zero;
            isDeviceNotificationRegistered = false;
        }

        private static readonly Guid CLASS_GUID = new Guid("4D1E55B2-F16F-11CF-88CB-001111000030");

        // It is used as input to the RegisterDeviceNotification method.
        [StructLayoutAttribute(LayoutKind.Sequential)]
        private struct DeviceInterfaceBroadcast {
            internal int Size;
            internal int DeviceType;
            internal int Reserved;
            internal Guid InterfaceClassGuid;
            internal short Flags;
        }
    }
}
