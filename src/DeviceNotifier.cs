/// <summary>
/// Creates or reuses one static hidden message window, points its window procedure at this
/// instance, and registers that window for device-interface notifications through a static,
/// reference-counted registrar. WindowProc turns each message's pointers into DeviceInfo and
/// WindowSource values and passes them to HandleMessage, which raises the arrival, removal-complete
/// or removal-pending callbacks for WM_DEVICECHANGE, and DeviceChanged for messages 0x0008 and
/// 0x0007. In the editor, a separate DeviceWatcher feeds HandleRawMessage, which forwards only
/// 0x0008. Disposal gives back this instance's share of the registration, and on the editor path it
/// also destroys the shared window once no share remains. If setup throws, the constructor releases
/// whatever was set up and rethrows.
/// </summary>
internal class DeviceNotifier :
    System.IDisposable,
    IDeviceNotifier {

    /// <summary>
    /// Holds one OS registration shared by every notifier, counting how many notifiers use it so
    /// that only the last unregister releases it.
    /// </summary>
    private static class NotificationRegistrar {

        #region Constants

        // From winuser.h

        private const int DBT_DEVTYP_DEVICEINTERFACE = 5;
        /// <summary>
        /// This zero value is used both as the filter's Reserved field and as the flags argument to
        /// RegisterDeviceNotification.
        /// </summary>
        private const int DEVICE_NOTIFY_WINDOW_HANDLE = 0x00000000;

        #endregion

        #region Static Fields

        private static System.IntPtr notificationHandle;
        private static bool isRegistered;
        /// <summary>
        /// Example: two notifiers register, so the count goes to 1 and then 2. The first unregister
        /// brings it to 1 and returns, and the second brings it to 0 and releases the handle.
        /// </summary>
        private static int registrationCount;

        #endregion

        #region P/Invokes

        [System.Runtime.InteropServices.DllImport(
            "user32.dll",
            SetLastError = true,
            CharSet = System.Runtime.InteropServices.CharSet.Unicode,
            CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall
        )]
        private static extern System.IntPtr RegisterDeviceNotification(
            System.IntPtr hRecipient,
            System.IntPtr notificationFilter, int flags
        );

        [System.Runtime.InteropServices.DllImport(
            "user32.dll",
            CharSet = System.Runtime.InteropServices.CharSet.Unicode,
            CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall
        )]
        private static extern bool UnregisterDeviceNotification(
            System.IntPtr hDeviceNotification
        );

        #endregion

        #region Structs

        /// <summary>
        /// Fields are marshalled in declaration order, since C# structs default to sequential
        /// layout.
        /// </summary>
        private struct DeviceBroadcastInterface {
            internal int Size;
            internal int DeviceType;
            internal int Reserved;
            internal System.Guid ClassGuid;
            internal short ReservedShort;
        }

        #endregion

        #region Static Properties

        /// <summary>
        /// Parsed from the same fixed string on every read, so every registration uses the same
        /// class GUID.
        /// </summary>
        private static System.Guid HidInterfaceGuid {
            get { return new System.Guid("4D1E55B2-F16F-11CF-88CB-001111000030"); }
        }

        /// <summary>
        /// Reads the handle rather than the isRegistered field, so it is false whenever
        /// registration failed or was released.
        /// </summary>
        public static bool IsRegistered {
            get { return notificationHandle != System.IntPtr.Zero; }
        }

        #endregion

        #region Static Methods

        public static void RegisterWithSystem(System.IntPtr windowHandle) {
            // A later notifier shares the registration already held; the last one to unregister
            // releases it.
            if (notificationHandle != System.IntPtr.Zero) {
                registrationCount++;
                return;
            }
            var filter = new DeviceNotifier.NotificationRegistrar.DeviceBroadcastInterface() {
                DeviceType = DBT_DEVTYP_DEVICEINTERFACE,
                Reserved = DEVICE_NOTIFY_WINDOW_HANDLE,
                ClassGuid = HidInterfaceGuid,
                ReservedShort = 0
            };
            // The filter must carry its own marshalled size, so Size is filled in after the struct
            // is built and before it is copied to unmanaged memory.
            filter.Size = System.Runtime.InteropServices.Marshal.SizeOf(filter);
            var buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(filter.Size);
            System.Runtime.InteropServices.Marshal.StructureToPtr(filter, buffer, true);
            // If the OS returns a zero handle, the count keeps its old value and the next call
            // tries to register again.
            notificationHandle = RegisterDeviceNotification(windowHandle, buffer, DEVICE_NOTIFY_WINDOW_HANDLE);
            isRegistered = true;
            if (notificationHandle != System.IntPtr.Zero) registrationCount = 1;
        }

        /// <summary>
        /// Returns early when nothing is registered; otherwise it drops one share and calls the OS
        /// only when the count reaches zero.
        /// </summary>
        public static void UnregisterFromSystem() {
            if (notificationHandle == System.IntPtr.Zero) return;
            if (--registrationCount > 0) return;
            UnregisterDeviceNotification(notificationHandle);
            notificationHandle = System.IntPtr.Zero;
            isRegistered = false;
        }

        #endregion

    }

    #region Constants

    // From winuser.h

    private const int DBT_DEVICEREMOVEPENDING = 0x8003;
    private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
    private const int DBT_DEVICEARRIVAL = 0x8000;
    private const int DBT_DEVNODES_CHANGED = 7;
    private const int WM_DEVICECHANGE = 0x0219;
    private const int WM_INPUT = 0x00ff;

    #endregion

    #region Events

    private System.Action<System.EventArgs> onArrived;
    public void AddArrivedHandler(System.Action<System.EventArgs> handler) {
        onArrived += handler;
    }
    public void RemoveArrivedHandler(System.Action<System.EventArgs> handler) {
        onArrived -= handler;
    }

    private System.Action<System.EventArgs> onRemoveComplete;
    public void AddRemoveCompleteHandler(System.Action<System.EventArgs> handler) {
        onRemoveComplete += handler;
    }
    public void RemoveRemoveCompleteHandler(System.Action<System.EventArgs> handler) {
        onRemoveComplete -= handler;
    }

    private System.Action<System.EventArgs> onRemovePending;
    public void AddRemovePendingHandler(System.Action<System.EventArgs> handler) {
        onRemovePending += handler;
    }
    public void RemoveRemovePendingHandler(System.Action<System.EventArgs> handler) {
        onRemovePending -= handler;
    }

    private System.Action<DeviceInfo, DeviceChangedEventArgs> onDeviceChanged;
    public event System.Action<DeviceInfo, DeviceChangedEventArgs> DeviceChanged {
        add {
            onDeviceChanged += value;
        }
        remove {
            onDeviceChanged -= value;
        }
    }

    #endregion

    #region Fields

    /// <summary>
    /// Copied from the shared window in CreateMessageWindow; HandleMessage compares incoming hWnd
    /// against it.
    /// </summary>
    private System.IntPtr windowHandle;
    private DeviceWatcher messageWatcher;
    private readonly bool isEditor; // stored here on construction so there's no dependency on ReInput during shutdown

    // Persistent vars for RawInput-based detection
    private static MessageWindow messageWindow;
    /// <summary>
    /// Created only on the editor path, in Initialize.
    /// </summary>
    private DeviceWatcher rawInputWatcher;

    private bool disposed;
    /// <summary>
    /// Records that this instance owes exactly one UnregisterFromSystem call.
    /// </summary>
    private bool holdsRegistration;

    #endregion

    #region Constructors

    public DeviceNotifier() {
        isEditor = Rewired.ReInput.editorPlatform != Rewired.Platforms.EditorPlatform.None;
        // If Initialize throws partway, Release undoes only what completed; for example, with no
        // registration taken yet, UnregisterNotifications does nothing.
        try {
            Initialize();
        } catch {
            Release();
            throw;
        }
    }

    #endregion

    #region Properties

    public System.IntPtr WindowHandle {
        get { return windowHandle; }
    }

    #endregion

    #region Methods

    public void Release() {
        Dispose();
    }

    /// <summary>
    /// The window must exist before registering, because registration uses windowHandle.
    /// </summary>
    private void Initialize() {
        CreateMessageWindow();
        RegisterNotifications();

        // Start or restart raw detection if appropriate for current platform
        if (isEditor) {
            rawInputWatcher = new DeviceWatcher();
            rawInputWatcher.Start(
                HandleRawMessage, true
            );
        }
    }

    public void Dispose() {
        Dispose(true);
        System.GC.SuppressFinalize(this);
    }

    ~DeviceNotifier() {
        Dispose(false);
    }

    private void Dispose(bool disposing) {
        // Repeated Dispose calls do nothing after the first.
        if (disposed) return;
        // The window and registration are shared statics, so the finalizer leaves them alone.
        if (!disposing) { disposed = true; return; }

        if (isEditor) {
            UnregisterNotifications();

            if (rawInputWatcher != null) {
                rawInputWatcher.Dispose();
            }

            // The shared window is destroyed and cleared only on the editor path, once no notifier
            // holds the registration, so the next notifier creates a fresh one.
            if (messageWindow != null && !NotificationRegistrar.IsRegistered) {
                // This runs only after the last holder's UnregisterFromSystem has cleared the
                // handle, because IsRegistered reads that handle.
                messageWindow.Dispose();
                messageWindow = null;
            }

        } else {
            // On this path the shared window stays alive and is reused by the next notifier.
            UnregisterNotifications();
            if (messageWatcher != null) {
                messageWatcher.Dispose();
            }
        }

        disposed = true;
    }

    private void RegisterNotifications() {
        NotificationRegistrar.RegisterWithSystem(windowHandle);
        holdsRegistration = true;
    }

    private void UnregisterNotifications() {
        // The flag is cleared before the call, so repeated calls give back at most one share.
        if (!holdsRegistration) return;
        holdsRegistration = false;
        NotificationRegistrar.UnregisterFromSystem();
    }

    /// <summary>
    /// Messages for other windows and DBT_DEVNODES_CHANGED are dropped, and the three removal and
    /// arrival callbacks receive null arguments.
    /// </summary>
    private void HandleMessage(WindowSource source, DeviceInfo info, uint message, System.IntPtr hWnd) {
        // WM_DEVICECHANGE
        if (message == WM_DEVICECHANGE) {
            // Device change event
            int eventType = info.GetEventType();
            // Exclude any messages we don't care about
            if (hWnd != windowHandle || eventType == DBT_DEVNODES_CHANGED) return;
            switch (eventType) {
                case DBT_DEVICEARRIVAL:
                    if (onArrived != null) onArrived(null);
                    break;
                case DBT_DEVICEREMOVECOMPLETE:
                    if (onRemoveComplete != null) onRemoveComplete(null);
                    break;
                case DBT_DEVICEREMOVEPENDING:
                    if (onRemovePending != null) onRemovePending(null);
                    break;
            }
        } else if (message == 0x0008 || message == 0x0007) {
            // DeviceChanged gets the device info plus arguments built from the raw message number.
            if (onDeviceChanged != null) onDeviceChanged(info, DeviceEventArgsFactory.Create(message));
        }
    }

    private void HandleRawMessage(WindowSource source, DeviceInfo info, uint message, System.IntPtr hWnd) {
        // Unlike HandleMessage, this forwards only 0x0008; 0x0007 from the raw watcher is ignored.
        if (message == 0x0008) {
            if (onDeviceChanged != null) onDeviceChanged(info, DeviceEventArgsFactory.Create(message));
        }
    }

    private void CreateMessageWindow() {
        if (messageWindow == null) {
            messageWindow = new MessageWindow("RewiredWDMWindow", true, WindowProc);
            // A zero handle throws, which the constructor catches so it can call Release before
            // rethrowing.
            if (messageWindow.Handle == System.IntPtr.Zero) throw new System.Exception("Error creating window.");
        } else {
            if (messageWindow.Handle == System.IntPtr.Zero) throw new System.Exception("Message window has invalid handle.");
            // Reuse points the shared window's procedure at this instance, so the most recently
            // constructed notifier receives the window's messages.
            messageWindow.SetWindowProc(WindowProc);
        }
        windowHandle = messageWindow.Handle;
    }

    private System.IntPtr WindowProc(System.IntPtr hWnd, uint message, System.IntPtr wParam, System.IntPtr lParam) {
        HandleMessage(WindowSource.FromPointer(lParam), DeviceInfo.FromPointer(wParam), message, hWnd);
        // Every message returns zero, whatever HandleMessage did with it.
        return System.IntPtr.Zero;
    }

    #endregion

}
