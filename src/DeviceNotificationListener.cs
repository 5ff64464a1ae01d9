using System;
using System.Runtime.InteropServices;

internal class DeviceNotificationListener : IDisposable, Rewired.Interfaces.IDeviceManager {

    public event System.Action<System.EventArgs> DeviceArrived;
    public event System.Action<System.EventArgs> DeviceRemoved;
    public event System.Action<NativeUWord, DisplayMode> FocusChanged;
    public event System.Action<System.EventArgs> DeviceDisconnectPendingEvent;

    /// <summary>
    /// The handle of the hidden window that receives the device notification messages.
    /// </summary>
    private IntPtr _hWnd;
    private HookListener _messageWindow;

    private readonly bool _isEditor; // true when running inside the editor
    /// <summary>
    /// This window is static, so every listener shares one. A later instance subclasses the
    /// existing window instead of creating a new one; in the editor branch the last listener to
    /// be disposed destroys it.
    /// </summary>
    private static MessageWindow _nativeWindow; // used to create window and get a handle
    private HookListener _focusHook; // hook used to listen for focus changes
    
    private bool _isDisposed;
    private bool _holdsRegistration;

    /// <summary>
    /// Gets the handle of the window that receives the device notification messages.
    /// </summary>
    public IntPtr NotificationHandle {
        get { return _hWnd; }
    }

    #region Initialize

    public DeviceNotificationListener() {
        // Whether an editor platform is present decides if the focus hook is installed and which
        // cleanup branch Dispose takes.
        _isEditor = Rewired.ReInput.editorPlatform != Rewired.Platforms.EditorPlatform.None;
        try {
            Internal_Initilize();
        } catch {
            // If initialization fails partway, this releases whatever was already created before
            // the exception is rethrown. Dispose checks each resource for null, so partial state
            // is fine here.
            OnDestroy();
            throw; // rethrow
        }
    }

    public void OnDestroy() {
        Dispose();
    }

    private void Internal_Initilize() {
        // Create native window for receiving device events
        InitializeNativeWindow();

        // Register the window for device notifications
        RegisterNotifications();

        if(_isEditor) {
            // Create the hook
            _focusHook = new HookListener();

            // Listen for focus changes
            _focusHook.InstallHook(new System.Action<NativeWord, NativeUWord, uint, IntPtr>(_OnHookMessage), true);
        }
    }

    #endregion

    #region Dispose

    // Public implementation of Dispose pattern callable by consumers. 
    public void Dispose() {
        Dispose(true);
        System.GC.SuppressFinalize(this);
    }

    ~DeviceNotificationListener() { // Destructor
        Dispose(false);
    }

    // Protected implementation of Dispose pattern. 
    protected void Dispose(bool disposing) {
        // Both the finalizer and OnDestroy can reach this method, so a second call returns here
        // without cleaning up again.
        if(_isDisposed) return;
        // The window and registration are shared statics, so the finalizer leaves them alone.
        if(!disposing) { _isDisposed = true; return; }

        if(_isEditor) {
            UnregisterNotifications();
            // Clean up the hook
            if(_focusHook != null) _focusHook.Dispose();
            // Clean up the native window once no listener holds the registration
            if(_nativeWindow != null && !DeviceNotificationNative.IsRegistered) {
                _nativeWindow.Dispose();
                _nativeWindow = null;
            }
        } else {
            UnregisterNotifications();
            if(_messageWindow != null) _messageWindow.Dispose();
        }
        _isDisposed = true;
    }
    #endregion

    #region Native Window

    private void InitializeNativeWindow() {
        // Create new native window for receiving device messages
        // This window doesn't do anything but receive certain windows messages
        if(_nativeWindow == null) {
            _nativeWindow = new MessageWindow("RewiredWDMWindow", true, new MessageWindow.WindowProcDelegate(_MessageHandler));
            if(_nativeWindow.Handle == IntPtr.Zero) throw new Exception("Error creating window.");
        } else {
            if(_nativeWindow.Handle == IntPtr.Zero) throw new Exception("Message window has invalid handle.");
            _nativeWindow.SetCustomWndProc(new MessageWindow.WindowProcDelegate(_MessageHandler));
        }

        _hWnd = _nativeWindow.Handle;
    }
    private IntPtr _MessageHandler(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam) {
        // The handler takes lParam first and wParam second, which is the reverse of the window
        // procedure's order.
        _OnWMDeviceChange(lParam, wParam, msg, hWnd);
        // Zero is returned for every message, including the ones that are not handled here.
        return IntPtr.Zero;
    }
    #endregion

    #region Message Handling
       
    private void _OnWMDeviceChange(NativeWord lParam, NativeUWord wParam, uint msg, IntPtr hWnd) {
        if(msg == 0x0219) { // WM_DEVICECHANGE

            int eventType = wParam.ToIntValue(); // get message data
            // The subclassed window procedure can receive messages addressed to other window
            // handles. Only messages for the handle stored at initialization raise events.
            if(hWnd != _hWnd) return;

            // Send event
            switch(eventType) {
                case 0x8000: { // DBT_DEVICEARRIVAL
                    var handler = DeviceArrived;
                    if(handler != null) handler(null);
                    break;
                }
                case 0x8003: { // DBT_DEVICEREMOVEPENDING
                    var handler = DeviceDisconnectPendingEvent;
                    if(handler != null) handler(null);
                    break;
                }
                case 0x8004: { // DBT_DEVICEREMOVECOMPLETE
                    var handler = DeviceRemoved;
                    if(handler != null) handler(null);
                    break;
                }
                default:
                    // ignore other events
                    break;
            }
        } else if(msg == 0x0008 || msg == 0x0007) { // WM_KILLFOCUS, WM_SETFOCUS
            var handler = FocusChanged;
            // Both focus messages pass their message id through MapFocusMessage, so subscribers
            // can tell a focus loss from a focus gain.
            if(handler != null) handler(wParam, PathUtility.MapFocusMessage(msg));
        }
    }

    /// <summary>
    /// The hook forwards only focus loss. Focus gain arrives through the window handler.
    /// </summary>
    private void _OnHookMessage(NativeWord lParam, NativeUWord wParam, uint msg, IntPtr hWnd) {
        if(msg == 0x0008) { // WM_KILLFOCUS
            var handler = FocusChanged;
            if(handler != null) handler(wParam, PathUtility.MapFocusMessage(msg));
        }
    }
    
    private void RegisterNotifications() {
        DeviceNotificationNative.RegisterNotifications(_hWnd);
        _holdsRegistration = true;
    }
    private void UnregisterNotifications() {
        if(!_holdsRegistration) return;
        _holdsRegistration = false;
        DeviceNotificationNative.UnregisterNotifications();
    }
    #endregion

    #region Native

    /// <summary>
    /// The notification handle is static, so one registration is shared across all listeners. A
    /// later listener shares it, and the last one to unregister releases it.
    /// </summary>
    private static class DeviceNotificationNative {

        private static IntPtr _notificationHandle;
        private static bool _isRegistered;
        private static int _registrationCount;

        public static bool IsRegistered { get { return _notificationHandle != IntPtr.Zero; } }

        [DllImport("user32.dll", EntryPoint = "RegisterDeviceNotification", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr RegisterDeviceNotification(IntPtr recipient, IntPtr notificationFilter, int flags);

        [DllImport("user32.dll", EntryPoint = "UnregisterDeviceNotification", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern bool UnregisterDeviceNotification(IntPtr handle);

        public static void RegisterNotifications(IntPtr hWnd) {
            if(_notificationHandle != IntPtr.Zero) {
                _registrationCount++;
                return;
            }
            DeviceBroadcastFilter filter = new DeviceBroadcastFilter();
            filter.DeviceType = 5; // DBT_DEVTYP_DEVICEINTERFACE
            filter.Reserved = 0;
            filter.ClassGuid = _hidInterfaceClassGuid;
            filter.Flags = 0;
            // Size must be set from the marshaled layout of the whole struct, including the GUID,
            // before the struct is copied into native memory.
            filter.Size = Marshal.SizeOf(filter);
            IntPtr buffer = Marshal.AllocHGlobal(filter.Size);
            Marshal.StructureToPtr(filter, buffer, true);
            // A flags value of 0 tells RegisterDeviceNotification that the recipient is a window
            // handle, so notifications arrive as WM_DEVICECHANGE messages to hWnd.
            _notificationHandle = RegisterDeviceNotification(hWnd, buffer, 0); // DEVICE_NOTIFY_WINDOW_HANDLE
            _isRegistered = true;
            if(_notificationHandle != IntPtr.Zero) _registrationCount = 1;
        }

        public static void UnregisterNotifications() {
            // Returns early when no registration handle was ever obtained.
            if(_notificationHandle == IntPtr.Zero) return;
            if(--_registrationCount > 0) return;
            UnregisterDeviceNotification(_notificationHandle);
            _notificationHandle = IntPtr.Zero;
            _isRegistered = false;
        }

        // HID device interface class
        private static readonly Guid _hidInterfaceClassGuid = new Guid("4D1E55B2-F16F-11CF-88CB-001111000030");

        /// <summary>
        /// The field order must match the native filter header followed by the class GUID, because
        /// the struct is marshaled as-is.
        /// </summary>
        private struct DeviceBroadcastFilter {
            internal int Size;
            internal int DeviceType;
            internal int Reserved;
            internal Guid ClassGuid;
            internal short Flags;
        }
    }
    #endregion
}
