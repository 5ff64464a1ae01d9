/*
 * Turns Windows device-change messages sent to a hidden message window into .NET events.
 * Construction creates or reuses one static hidden window, points its window procedure at this
 * instance's WndProc, and registers that window for HID device-interface notifications through
 * NativeMethods. NativeMethods keeps a static handle and count so several listeners can share one
 * registration. WndProc unpacks each message, and onWindowMessage raises the arrival,
 * pending-removal or removal-complete event, or DeviceChanged for messages 8 and 7. When
 * editorPlatform is not None, a MessageDispatcher hook also feeds message 8 into DeviceChanged,
 * and Dispose releases this instance's share of the registration and, once none remain, the shared
 * window.
 */
using System;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.Platforms;
using Rewired.Interfaces;

/// <summary>
/// Windows event listener which listens for system messages. DBT messages are remapped to events for consumption.
/// </summary>
#pragma warning disable 0169 // ignore unused private member warnings for PInvoked members
internal class DeviceNotificationListener : IDisposable, IDeviceManager
{
    /// <summary>DBT_DEVICEREMOVEPENDING</summary>
    const int DbtDeviceRemovePending = 0x00008003;
    /// <summary>DBT_DEVICEREMOVECOMPLETE</summary>
    const int DbtDeviceRemoveComplete = 0x00008004;
    /// <summary>DBT_DEVICEARRIVAL</summary>
    const int DbtDeviceArrival = 0x00008000;
    /// <summary>DBT_DEVNODES_CHANGED</summary>
    const int DbtDevNodesChanged = 0x00000007;
    /// <summary>WM_DEVICECHANGE</summary>
    const int WmDeviceChange = 0x0219;
    const int crushDW = 255;

    /// <summary>
    /// Handler fields behind the explicit event accessors. Each is null until a handler is added,
    /// which is why every raise site checks for null first.
    /// </summary>
    Action<EventArgs> _deviceArrived;

    Action<EventArgs> _deviceRemoveComplete;

    Action<EventArgs> _deviceQueryRemove;

    Action<DeviceSource, DeviceChangeKind> _deviceChanged;

    /// <summary>
    /// Handle of the shared hidden window, copied at construction. onWindowMessage only raises DBT
    /// events for messages addressed to this handle.
    /// </summary>
    nint _hwnd;

    MessageDispatcher secondaryDispatcher;

    /// <summary>
    /// Set once in the constructor. It decides whether a dispatcher hook is installed and which
    /// cleanup branch Dispose takes.
    /// </summary>
    readonly bool useWindowsDeviceNotifications;

    /// <summary>
    /// Static, so every listener in the process shares one hidden window. The instance constructed
    /// most recently has its WndProc installed on it.
    /// </summary>
    static HiddenWindow win;

    MessageDispatcher dispatcher;

    bool Disposed;

    /// <summary>
    /// True once this instance has asked NativeMethods to register, so that Dispose decrements the
    /// shared registration count at most once per instance.
    /// </summary>
    bool holdsRegistration;

    public event Action<EventArgs> DeviceArrived { add { _deviceArrived += value; } remove { _deviceArrived -= value; } }

    public event Action<EventArgs> DeviceRemoveComplete { add { _deviceRemoveComplete += value; } remove { _deviceRemoveComplete -= value; } }

    public event Action<EventArgs> DeviceQueryRemove { add { _deviceQueryRemove += value; } remove { _deviceQueryRemove -= value; } }

    public event Action<DeviceSource, DeviceChangeKind> DeviceChanged { add { _deviceChanged += value; } remove { _deviceChanged -= value; } }

    public nint WindowHandle { get { return _hwnd; } }

    /// <summary>Constructor</summary>
    public DeviceNotificationListener()
    {
        useWindowsDeviceNotifications = ReInput.editorPlatform != EditorPlatform.None;
        // If initialize throws partway, Dispose cleans up whatever was set up, including a
        // registration taken before the failure, and the exception is rethrown to the caller.
        try
        {
            initialize();
        }
        catch { OnDestroy(); throw; } // destroy
    }

    /// <summary>Destructor</summary>
    public void OnDestroy()
    {
        Dispose();
    }

    #region Lifecycle

    void initialize()
    {
        createMessageWindow();
        // Registration must follow window creation because it sends notifications to _hwnd, which
        // createMessageWindow sets.
        registerDeviceInterface();
        if (useWindowsDeviceNotifications)
        {
            dispatcher = new MessageDispatcher();
            // The hook routes message 8 through onDispatchedMessage into DeviceChanged.
            dispatcher.InstallHook(new Action<WindowSource, DeviceSource, uint, nint>(onDispatchedMessage), true);
        }
    }

    public void Dispose()
    {
        Dispose(true);
        // Disposed makes repeat calls no-ops, and suppressing finalization keeps the finalizer
        // from running Dispose(false) after explicit disposal.
        GC.SuppressFinalize(this);
    }

    ~DeviceNotificationListener()
    {
        Dispose(false);
    }

    void Dispose(bool disposing)
    {
        if (Disposed) return;

        // Both branches release this instance's share of the registration first, so IsRegistered
        // then shows whether any other listener still holds it.
        if (useWindowsDeviceNotifications)
        {
            unregisterDeviceInterface();
            if (dispatcher != null) { dispatcher.Dispose(); }
            // The shared window is disposed once no listener holds the registration. Setting it to
            // null lets the next instance create a new one rather than reuse a destroyed handle.
            if (win != null && !NativeMethods.IsRegistered) { win.Dispose(); win = null; }
        }
        else
        {
            unregisterDeviceInterface();
            if (secondaryDispatcher != null) { secondaryDispatcher.Dispose(); }
        }

        Disposed = true;
    }

    void registerDeviceInterface()
    {
        NativeMethods.RegisterDeviceInterface(_hwnd);
        // Set even when the native call failed. NativeMethods treats a zero handle as nothing to
        // unregister.
        holdsRegistration = true;
    }

    void unregisterDeviceInterface()
    {
        // Clearing the flag before the native call stops a second cleanup path from decrementing
        // the shared count twice.
        if (!holdsRegistration) return;
        holdsRegistration = false;
        NativeMethods.UnregisterDeviceInterface();
    }

    #endregion

    void onWindowMessage(WindowSource source, DeviceSource device, uint msg, IntPtr hWnd)
    {
        if (msg == WmDeviceChange)
        {
            // For WM_DEVICECHANGE, wParam carries the DBT event code. For example, 0x8000 selects
            // the arrival case.
            int value = device.ToInt32();
            if (hWnd == _hwnd)
            {
                switch (value)
                {
                // All three DBT events are raised with null EventArgs, so handlers get no device
                // detail. Other codes, including DbtDevNodesChanged, fall to default and are
                // dropped.
                case DbtDeviceArrival: // controller connection
                    if (_deviceArrived != null)
                    {
                        _deviceArrived((EventArgs)null);
                    }
                    break;
                case DbtDeviceRemovePending:
                    if (_deviceQueryRemove != null)
                    {
                        _deviceQueryRemove((EventArgs)null);
                    }
                    break;
                case DbtDeviceRemoveComplete:
                    if (_deviceRemoveComplete != null)
                    {
                        _deviceRemoveComplete((EventArgs)null);
                    }
                    break;
                default:
                    break;
                }
            }
        }
        else if (msg == 8 || msg == DbtDevNodesChanged)
        {
            // Messages 8 and 7 (the value of DbtDevNodesChanged) skip the handle check. They pass
            // the raw wParam as the device, with a kind mapped from the message id.
            if (_deviceChanged != null)
            {
                _deviceChanged(device, DeviceChangeConverter.MapFocusMessage(msg));
            }
        }
    }

    void onDispatchedMessage(WindowSource source, DeviceSource device, uint msg, nint hWnd)
    {
        // Only message 8 is forwarded from the dispatcher hook, and everything else it delivers is
        // ignored.
        if (msg == 8)
        {
            if (_deviceChanged != null)
            {
                _deviceChanged(device, DeviceChangeConverter.MapFocusMessage(msg));
            }
        }
    }

    /// <summary>Handle the window messages</summary>
    /// <param name="hWnd">the window handle</param>
    /// <param name="msg">the message type</param>
    /// <param name="wParam">the message data</param>
    /// <param name="lParam">the message parameter</param>
    /// <returns></returns>
    nint WndProc(nint hWnd, uint msg, nint wParam, nint lParam)
    {
        // lParam and wParam are reinterpreted as WindowSource and DeviceSource without inspection.
        // Zero is returned for every message, including ones this listener ignores.
        onWindowMessage((WindowSource)lParam, (DeviceSource)wParam, msg, hWnd);
        return IntPtr.Zero;
    }

    #region Hidden Win32 Window

    private void createMessageWindow()
    {
        // The first listener creates the window. Later ones reuse it and replace its procedure, so
        // messages then reach only the newest instance's WndProc.
        if (win == null)
        {
            win = new HiddenWindow("RewiredWDMWindow", true, new HiddenWindow.WndProcDelegate(WndProc));
            if (win.WindowHandle == IntPtr.Zero)
            {
                throw new Exception("Error creating window.");
            }
        }
        else
        {
            if (win.WindowHandle == IntPtr.Zero) throw new Exception("Message window has invalid handle.");
            win.SetCustomWndProc(new HiddenWindow.WndProcDelegate(WndProc));
        }
        // Every instance records the same handle, which WindowHandle exposes.
        _hwnd = win.WindowHandle;
    }

    #endregion

    /// <summary>Windows helper for device removal/insertion notifications</summary>
    private static class NativeMethods
    {
        /// <summary>
        /// Filter values for the native registration: the device type written into the filter, and
        /// the flag that marks the recipient as a window handle.
        /// </summary>
        const int DeviceTypeInterface = 5; // DBT_DEVTYP_DEVICEINTERFACE
        const int DeviceNotifyWindowHandle = 0; // DEVICE_NOTIFY_WINDOW_HANDLE

        static nint notificationHandle;
        static bool registered;
        /// <summary>
        /// Number of listeners sharing notificationHandle. For example, two registrations give 2;
        /// the first unregister drops it to 1 and keeps the handle, and the second reaches 0 and
        /// releases it.
        /// </summary>
        static int registrationCount;

        /// <summary>
        /// Dispose uses this to decide when the shared window can be destroyed.
        /// </summary>
        public static bool IsRegistered { get { return notificationHandle != IntPtr.Zero; } }

        /// <summary>registers this window to receive DBT notifications for device interfaces.</summary>
        [DllImport("user32.dll", EntryPoint = "RegisterDeviceNotification", CallingConvention = CallingConvention.StdCall, SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern nint RegisterDeviceNotification(nint recipient, nint notificationFilter, int flags);

        /// <summary>unregister's this window from receving DBT notifications</summary>
        /// <param name="handle">the handle returned from RegisterDeviceNotification</param>
        /// <returns></returns>
        [DllImport("user32.dll", EntryPoint = "UnregisterDeviceNotification", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern bool UnregisterDeviceNotification(nint handle);

        /// <summary>Registers a window to recieve DBT notifications</summary>
        /// <param name="windowHandle">the window to handle DBT messages</param>
        public static void RegisterDeviceInterface(nint windowHandle)
        {
            // A later listener shares the registration already held; the last one to unregister
            // releases it.
            if (notificationHandle != IntPtr.Zero) { registrationCount++; return; }

            DeviceBroadcastInterface filter;
            nint buffer;

            // Builds a filter asking for device-interface notifications of the HidInterfaceGuid
            // class.
            DeviceBroadcastInterface template = new DeviceBroadcastInterface() { deviceType = DeviceTypeInterface };
            template.reserved = 0;
            template.classGuid = HidInterfaceGuid;
            template.reservedShort = 0;
            filter = template;
            // The size field must hold the marshalled byte size of the struct itself before it is
            // copied to unmanaged memory.
            filter.size = Marshal.SizeOf(filter);
            buffer = Marshal.AllocHGlobal(filter.size);
            Marshal.StructureToPtr(filter, buffer, true);
            notificationHandle = RegisterDeviceNotification(windowHandle, buffer, DeviceNotifyWindowHandle); // create the filter
            registered = true;
            // On failure notificationHandle stays zero and the count is untouched, so the next
            // call tries the native registration again.
            if (notificationHandle != IntPtr.Zero) { registrationCount = 1; }
        }

        /// <summary>Unregisters this window to recieving DBT notifications</summary>
        public static void UnregisterDeviceInterface()
        {
            // A zero handle means registration never succeeded, so the unregister call is skipped;
            // it is also skipped while another listener still shares the registration.
            if (notificationHandle != IntPtr.Zero && --registrationCount <= 0)
            {
                UnregisterDeviceNotification(notificationHandle); // unregister
                notificationHandle = IntPtr.Zero;
                registered = false;
            }
        }

        /// <summary>Device intrface GUID</summary>
        static readonly Guid HidInterfaceGuid = new Guid("4D1E55B2-F16F-11CF-88CB-001111000030");

        /// <summary>
        /// Sequential layout keeps the fields in declared order when the struct is marshalled into
        /// the unmanaged filter buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct DeviceBroadcastInterface
        {
            internal int size;
            internal int deviceType;
            internal int reserved;
            internal Guid classGuid;
            internal short reservedShort;
        }
    }
}
