/*
 * Turns Windows device-change and focus window messages into arrival, removal and device-message
 * callbacks. One static hidden message window is created on first use and reused by later
 * instances. A nested static registry ties that window to one device-interface notification,
 * shared by reference count. Messages flow from WDMWndProc through WindowMessageReceived to the
 * subscribed handlers, and disposal gives back this instance's share, destroying the window in
 * editor or standalone builds once no share remains.
 */
using System;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.Interfaces;

internal class DeviceNotifier : IDisposable, IDeviceManager {

    #region Constants

    private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
    private const int DBT_DEVICEARRIVAL = 0x8000;
    private const int DBT_DEVNODES_CHANGED = 0x0007;
    private const int WM_DEVICECHANGE = 0x0219;
    private const uint WM_SETFOCUS = 0x0007;
    private const uint WM_KILLFOCUS = 0x0008;

    #endregion

    #region Private Fields

    /// <summary>
    /// Backing delegates for the public events; each stays null until a handler is added, so every
    /// raise checks for null first.
    /// </summary>
    private Action<EventArgs> _arrivalReceived;
    private Action<EventArgs> _removalReceived;
    private Action<DeviceMessage, DeviceEventArgs> _deviceMessageReceived;
    private IntPtr _wdmWindowHandle;
    /// <summary>
    /// Set once from the Rewired editor platform; when true, a message hook is added and the shared
    /// window is torn down on disposal, otherwise disposal only releases the registration.
    /// </summary>
    private readonly bool _isEditorAndStandalone;
    /// <summary>
    /// Static, so all instances share one window; the most recently constructed instance installs
    /// its own window procedure on it.
    /// </summary>
    private static MessageWindow _wdmMessageWindow;
    private MessageHook _messageHook;
    private bool _isDisposed;
    /// <summary>
    /// Guards UnregisterWDMMonitor so each instance gives back at most one share, even when
    /// disposed twice or after a failed construction.
    /// </summary>
    private bool _holdsRegistration;

    #endregion

    #region Public Events

    public event Action<EventArgs> ArrivalReceived {
        add { _arrivalReceived += value; }
        remove { _arrivalReceived -= value; }
    }

    public event Action<EventArgs> RemovalReceived {
        add { _removalReceived += value; }
        remove { _removalReceived -= value; }
    }

    public event Action<DeviceMessage, DeviceEventArgs> DeviceMessageReceived {
        add { _deviceMessageReceived += value; }
        remove { _deviceMessageReceived -= value; }
    }

    #endregion

    #region Public Properties

    public IntPtr WindowHandle { get { return _wdmWindowHandle; } }

    #endregion

    #region Constructors

    public DeviceNotifier() {
        _isEditorAndStandalone = ReInput.editorPlatform != Rewired.Platforms.EditorPlatform.None;

        // If setup throws, whatever was acquired before the exception is released before
        // rethrowing, so no share of the registration is leaked.
        try {
            Initialize();
        } catch {
            OnDestroy();
            throw;
        }
    }

    #endregion

    #region Public Methods

    public void OnDestroy() {
        Dispose();
    }

    public void Dispose() {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    ~DeviceNotifier() {
        Dispose(false);
    }

    /// <summary>
    /// The disposing flag does not change the work done; the same release runs from Dispose and
    /// from the finalizer, and _isDisposed makes repeats no-ops.
    /// </summary>
    private void Dispose(bool disposing) {
        if(_isDisposed) return;
        if(_isEditorAndStandalone) {
            UnregisterWDMMonitor();
            if(_messageHook != null) _messageHook.Dispose();
            // IsRegistered turns false only after the last share is released, so an earlier
            // instance leaves the window in place for the others.
            if(_wdmMessageWindow != null && !NotificationRegistry.IsRegistered) {
                _wdmMessageWindow.Dispose();
                // Disposed once no notifier holds the registration. Clearing the static field makes
                // the next notifier create a fresh window instead of reusing a disposed one.
                _wdmMessageWindow = null;
            }
        } else {
            UnregisterWDMMonitor();
        }
        _isDisposed = true;
    }

    #endregion

    #region Private Methods

    private void Initialize() {
        // The window handle must exist before registration, which passes it as the notification
        // recipient.
        CreateWDMMessageWindow();
        RegisterWDMMonitor();
        if(_isEditorAndStandalone) {
            _messageHook = new MessageHook();
            _messageHook.AddHandler(new Action<DeviceSender, DeviceMessage, uint, IntPtr>(MessageHook_MessageReceived), true);
        }
    }

    private void RegisterWDMMonitor() {
        NotificationRegistry.RegisterNotification(_wdmWindowHandle);
        _holdsRegistration = true;
    }

    private void UnregisterWDMMonitor() {
        if(!_holdsRegistration) return;
        _holdsRegistration = false;
        NotificationRegistry.UnregisterNotification();
    }

    private void WindowMessageReceived(DeviceSender sender, DeviceMessage message, uint msg, IntPtr hWnd) {

        if(msg == WM_DEVICECHANGE) {
            int eventType = message.ToInt32();
            // Messages for any other window are dropped, and node-change events raise nothing.
            if(hWnd != _wdmWindowHandle) return;
            if(eventType == DBT_DEVNODES_CHANGED) return;

            if(eventType == DBT_DEVICEARRIVAL) {
                // Handlers receive a null argument; only the fact of an arrival is reported.
                if(_arrivalReceived != null) _arrivalReceived(null);
                return;
            }

            if(eventType == DBT_DEVICEREMOVECOMPLETE) {
                if(_removalReceived != null) _removalReceived(null);
            }
            return;
        }

        // Focus messages are forwarded with a name resolved from the message code.
        if(msg == WM_KILLFOCUS || msg == WM_SETFOCUS) {
            if(_deviceMessageReceived != null) _deviceMessageReceived(message, DeviceNameResolver.Resolve(msg));
        }
    }

    private void MessageHook_MessageReceived(DeviceSender sender, DeviceMessage message, uint msg, IntPtr hWnd) {
        // The hook forwards only kill-focus; set-focus reaches handlers solely through the window
        // procedure.
        if(msg != WM_KILLFOCUS) return;
        if(_deviceMessageReceived != null) _deviceMessageReceived(message, DeviceNameResolver.Resolve(msg));
    }

    //Create the Message Window
    private void CreateWDMMessageWindow() {

        // The first instance creates the window; later ones reuse it if its handle is still valid.
        // Either path throws on a zero handle, which the constructor turns into cleanup.
        if(_wdmMessageWindow == null) {
            _wdmMessageWindow = new MessageWindow("RewiredWDMWindow", true, new MessageWindow.WindowProcDelegate(WDMWndProc));
            if(_wdmMessageWindow.Handle == IntPtr.Zero) throw new Exception("Error creating window.");
        } else {
            if(_wdmMessageWindow.Handle == IntPtr.Zero) throw new Exception("Message window has invalid handle.");
            _wdmMessageWindow.SetCustomWindowProc(new MessageWindow.WindowProcDelegate(WDMWndProc));
        }

        _wdmWindowHandle = _wdmMessageWindow.Handle;
    }

    private IntPtr WDMWndProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam) {
        WindowMessageReceived((DeviceSender)lParam, (DeviceMessage)wParam, msg, hWnd);
        return IntPtr.Zero;
    }

    #endregion

    private static class NotificationRegistry {

        #region Fields

        private const int DBT_DEVTYP_DEVICEINTERFACE = 0x5;
        private const int DEVICE_NOTIFY_WINDOW_HANDLE = 0x0;

        /// <summary>
        /// A non-zero handle means a live registration, and _registrationCount counts the instances
        /// sharing it.
        /// </summary>
        private static IntPtr _deviceChangeNotificationHandle = IntPtr.Zero;
        private static bool _isRegistered = false;
        private static int _registrationCount;

        public static bool IsRegistered { get { return _deviceChangeNotificationHandle != IntPtr.Zero; } }

        private static readonly Guid GuidClassHidHydra = new Guid("4D1E55B2-F16F-11CF-88CB-001111000030");

        private struct DeviceBroadcastHeader {
            internal int Size;
            internal int DeviceType;
            internal int Reserved;
            internal Guid ClassGuid;
            internal short Flags;
        }

        //Windows API Functions
        [DllImport("user32.dll", EntryPoint = "RegisterDeviceNotification", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr RegisterDeviceNotification(IntPtr hRecipient, IntPtr notificationFilter, int flags);
        [DllImport("user32.dll", EntryPoint = "UnregisterDeviceNotification", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern bool UnregisterDeviceNotification(IntPtr hHandle);

        #endregion

        #region Methods

        /// <summary>
        /// Example: instance A registers with count 1 and B raises it to 2; disposing A drops it to
        /// 1 and returns, so the window survives; disposing B drops it to 0, unregisters and clears
        /// the handle.
        /// </summary>
        public static void RegisterNotification(IntPtr windowHandle) {
            // A later notifier shares the registration already held; the last one to unregister
            // releases it.
            if(_deviceChangeNotificationHandle != IntPtr.Zero) {
                _registrationCount++;
                return;
            }
            var devBroadcastDeviceInterface = new DeviceBroadcastHeader();
            var devBroadcastDeviceInterfaceBuffer = IntPtr.Zero;

            devBroadcastDeviceInterface.DeviceType = DBT_DEVTYP_DEVICEINTERFACE;
            devBroadcastDeviceInterface.Reserved = 0;
            devBroadcastDeviceInterface.ClassGuid = GuidClassHidHydra;
            devBroadcastDeviceInterface.Flags = 0;
            // Size must match the marshalled structure, so it is measured from the filled struct
            // before the copy into unmanaged memory.
            devBroadcastDeviceInterface.Size = Marshal.SizeOf(devBroadcastDeviceInterface);

            devBroadcastDeviceInterfaceBuffer = Marshal.AllocHGlobal(devBroadcastDeviceInterface.Size);
            Marshal.StructureToPtr(devBroadcastDeviceInterface, devBroadcastDeviceInterfaceBuffer, true);

            // Register for Device Change Notification
            _deviceChangeNotificationHandle = RegisterDeviceNotification(windowHandle, devBroadcastDeviceInterfaceBuffer, DEVICE_NOTIFY_WINDOW_HANDLE);
            _isRegistered = true;
            // The count starts only when a handle comes back; if none does, IsRegistered stays
            // false and the next call tries again.
            if(_deviceChangeNotificationHandle != IntPtr.Zero) _registrationCount = 1;
        }

        public static void UnregisterNotification() {
            if(_deviceChangeNotificationHandle == IntPtr.Zero) return;
            // Pre-decrement: a count of 2 becomes 1 and returns early, while a count of 1 becomes
            // 0 and falls through to the release.
            if(--_registrationCount > 0) return;
            UnregisterDeviceNotification(_deviceChangeNotificationHandle);
            _deviceChangeNotificationHandle = IntPtr.Zero;
            _isRegistered = false;
        }

        #endregion
    }
}
