/*
 * Turns Windows device-change messages into DeviceArrived, DeviceRemoved and DeviceChanged events.
 * Construction creates or reuses one process-wide message window, points its window procedure at
 * the new instance, and registers that window with user32 for device-interface notifications. The
 * window and the native registration are static and shared by all instances, and a count decides
 * when the registration is released. Messages flow from CustomWindowProcedure to
 * OnDeviceMessageReceived, which filters them by message number and window handle. When an editor
 * platform is set, a second hidden window also forwards message 8 as DeviceChanged. Dispose,
 * OnDestroy or the finalizer unregister first and then release windows.
 */
using System;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.Interfaces;
using Rewired.Platforms;

internal class DeviceNotificationManager : IDisposable, IDeviceManager
{
    private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
    private const int DBT_DEVICEARRIVAL = 0x8000;
    private const int DBT_DEVNODES_CHANGED = 0x0007;
    private const int WM_DEVICECHANGE = 0x0219;
    private const int WM_INPUT = 0x00FF;

    public event Action<EventArgs> DeviceArrived;
    public event Action<EventArgs> DeviceRemoved;
    public event Action<NotificationPayload, DeviceChangedArgs> DeviceChanged;

    private IntPtr _windowHandle;

    /// <summary>
    /// MS Win32 window handle.
    /// </summary>
    public IntPtr WindowHandleValue { get { return _windowHandle; } }

    private HiddenMessageWindow _hiddenWindow;
    private readonly bool _useListenerWindow;
    /// <summary>
    /// Static, so every instance shares one window; each new instance rebinds the window procedure
    /// to itself in CreateMessageWindow.
    /// </summary>
    private static MessageWindow _messageWindow;

    private HiddenMessageWindow _notifyDeviceListeners;
    private bool _disposed;
    /// <summary>
    /// Set once this instance has added to the shared registration count, so
    /// UnregisterDeviceNotification decrements that count at most once per instance.
    /// </summary>
    private bool _holdsRegistration;

    /// <summary>
    /// Constructor
    /// </summary>
    public DeviceNotificationManager()
    {
        // Decided once, before Initialize; it picks both whether the listener window is created
        // and which cleanup branch Dispose takes.
        _useListenerWindow = ReInput.editorPlatform != EditorPlatform.None;
        try
        {
            Initialize();
        }
        catch
        {
            // If creating the window or registering throws, whatever was already acquired is
            // released before the exception is rethrown; the disposed flag then makes later
            // Dispose calls no-ops.
            OnDestroy();
            throw;
        }
    }

    /// <summary>
    /// Call this when done with this class.
    /// If you don't call this, you must call Dispose() when done with this class.
    /// </summary>
    public void OnDestroy()
    {
        Dispose();
    }

    /// <summary>
    /// Manual initialization
    /// </summary>
    private void Initialize()
    {
        // Create window to receive Windows messages
        CreateMessageWindow();

        // Register for device notification
        RegisterDeviceNotification();

        // Create listeners
        if (_useListenerWindow)
        {
            _notifyDeviceListeners = new HiddenMessageWindow();
            _notifyDeviceListeners.Create(new Action<WindowHandle, NotificationPayload, uint, IntPtr>(OnListenerMessageReceived), true);
        }
    }

    /// <summary>
    /// IDisposable
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Destructor
    /// </summary>
    ~DeviceNotificationManager()
    {
        Dispose(false);
    }

    /// <summary>
    /// IDisposable
    /// </summary>
    private void Dispose(bool disposing)
    {
        // Guards against a second cleanup from OnDestroy, Dispose or the finalizer.
        if (_disposed) return;

        // clean up
        if (_useListenerWindow)
        {
            UnregisterDeviceNotification();
            if (_notifyDeviceListeners != null) _notifyDeviceListeners.Dispose();
            // The shared window is disposed only after the last registration is gone: with two
            // instances, the first Dispose drops the count to 1 and leaves the window, and the
            // second drops it to 0, releases the native handle and disposes the window.
            if (_messageWindow != null && !NativeDeviceNotifications.IsRegistered)
            {
                _messageWindow.Dispose();
                // release static
                _messageWindow = null;
            }
        }
        else
        {
            // In this branch the static message window is left in place; only the instance's own
            // hidden window is disposed.
            UnregisterDeviceNotification();
            if (_hiddenWindow != null) _hiddenWindow.Dispose();
        }
        _disposed = true;
    }

    private void RegisterDeviceNotification()
    {
        NativeDeviceNotifications.RegisterDeviceNotification(_windowHandle);
        _holdsRegistration = true;
    }

    private void UnregisterDeviceNotification()
    {
        // Clearing the flag first keeps repeated calls from decrementing the shared count twice.
        if (!_holdsRegistration) return;
        _holdsRegistration = false;
        NativeDeviceNotifications.UnregisterDeviceNotification();
    }

    /// <summary>
    /// Device message handler
    /// </summary>
    private void OnDeviceMessageReceived(WindowHandle window, NotificationPayload payload, uint msg, IntPtr hWnd)
    {
        if (msg == WM_DEVICECHANGE)
        {
            int eventType = payload.ToInt32();
            // The event type is read before this check, but nothing is raised unless the message
            // arrived on the window this instance registered.
            if (hWnd != _windowHandle) return; // ignore messages not from our window
            // Event types other than arrival and removal-complete, such as DBT_DEVNODES_CHANGED,
            // match no case and are dropped; both events are raised with null arguments.
            switch (eventType)
            {
                case DBT_DEVICEARRIVAL:
                    if (DeviceArrived != null) DeviceArrived.Invoke(null);
                    break;
                case DBT_DEVICEREMOVECOMPLETE:
                    if (DeviceRemoved != null) DeviceRemoved.Invoke(null);
                    break;
            }
            return;
        }
        // Message numbers 8 and 7 go to DeviceChanged with the payload and an argument built from
        // the message number.
        if (msg == 8u || msg == 7u)
        {
            if (DeviceChanged != null) DeviceChanged.Invoke(payload, DeviceNameFormatter.FromMessage(msg));
        }
    }

    private void OnListenerMessageReceived(WindowHandle window, NotificationPayload payload, uint msg, IntPtr hWnd)
    {
        // The listener window forwards only message 8; it raises nothing for other messages.
        if (msg == 8u && DeviceChanged != null)
        {
            DeviceChanged.Invoke(payload, DeviceNameFormatter.FromMessage(msg));
        }
    }

    /// <summary>
    /// Creates window to handle Windows messages
    /// </summary>
    private void CreateMessageWindow()
    {
        if (_messageWindow == null)
        {
            _messageWindow = new MessageWindow("RewiredWDMWindow", true, new MessageWindow.WndProcDelegate(CustomWindowProcedure));
            if (_messageWindow.WindowHandle == IntPtr.Zero)
            {
                throw new Exception("Error creating window.");
            }
        }
        else
        {
            if (_messageWindow.WindowHandle == IntPtr.Zero)
            {
                throw new Exception("Message window has invalid handle.");
            }
            // Because the window is reused, only the most recently constructed instance receives
            // its messages.
            _messageWindow.SetCustomWndProc(new MessageWindow.WndProcDelegate(CustomWindowProcedure));
        }

        _windowHandle = _messageWindow.WindowHandle;
    }

    /// <summary>
    /// Custom Windows message handler
    /// </summary>
    IntPtr CustomWindowProcedure(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam)
    {
        // lParam is passed as the WindowHandle argument and wParam as the payload; every message
        // is reported to the system as processed by returning zero.
        OnDeviceMessageReceived((WindowHandle)lParam, (NotificationPayload)wParam, msg, hWnd);
        return IntPtr.Zero; // processed
    }

    private static class NativeDeviceNotifications
    {
        private const int DBT_DEVTYP_DEVICEINTERFACE = 5;
        private const int DEVICE_NOTIFY_WINDOW_HANDLE = 0;

        private static IntPtr _deviceNotificationHandle;
        private static bool _deviceNotificationRegistered;
        /// <summary>
        /// Number of instances sharing the native handle; set to 1 on the first successful
        /// registration and raised by each later one.
        /// </summary>
        private static int _registrationCount;

        public static bool IsRegistered { get { return _deviceNotificationHandle != IntPtr.Zero; } }

        [DllImport("user32.dll", EntryPoint = "RegisterDeviceNotification", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr NativeRegisterDeviceNotification(IntPtr recipient, IntPtr notificationFilter, int flags);

        [DllImport("user32.dll", EntryPoint = "UnregisterDeviceNotification", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern bool NativeUnregisterDeviceNotification(IntPtr handle);

        /// <summary>
        /// Registers for device notification
        /// </summary>
        public static void RegisterDeviceNotification(IntPtr window)
        {
            // A later instance shares the registration already held; the last one to unregister
            // releases it.
            if (_deviceNotificationHandle != IntPtr.Zero)
            {
                _registrationCount++;
                return;
            }
            // Register for Human Interface Devices (gamepads, joysticks)
            var filter = new DeviceBroadcastFilter
            {
                DeviceType = DBT_DEVTYP_DEVICEINTERFACE,
                Reserved = 0,
                ClassGuid = HumanInterfaceDevice,
                NameFlags = 0
            };
            // Size has to hold the marshalled byte size of the struct, so it is measured after the
            // filter is built; the native call reads the unmanaged copy made next.
            filter.Size = Marshal.SizeOf(filter);
            IntPtr pData = Marshal.AllocHGlobal(filter.Size);
            Marshal.StructureToPtr(filter, pData, true);
            _deviceNotificationHandle = NativeRegisterDeviceNotification(window, pData, DEVICE_NOTIFY_WINDOW_HANDLE);
            _deviceNotificationRegistered = true;
            // The count starts only on success; a failed registration leaves the handle zero and
            // IsRegistered false, so the next call tries the native registration again.
            if (_deviceNotificationHandle != IntPtr.Zero) _registrationCount = 1;
        }

        /// <summary>
        /// Unregisters for device notifications
        /// </summary>
        public static void UnregisterDeviceNotification()
        {
            if (_deviceNotificationHandle == IntPtr.Zero) return;
            // Pre-decrement: with a count of 2 the first call leaves 1 and returns; the next
            // reaches 0 and releases the native handle.
            if (--_registrationCount > 0) return;
            NativeUnregisterDeviceNotification(_deviceNotificationHandle);
            _deviceNotificationHandle = IntPtr.Zero;
            _deviceNotificationRegistered = false;
        }

        private static readonly Guid HumanInterfaceDevice = new Guid("4D1E55B2-F16F-11CF-88CB-001111000030");

        /// <summary>
        /// Fields are marshalled in declaration order, so their order and types fix the unmanaged
        /// layout handed to RegisterDeviceNotification.
        /// </summary>
        private struct DeviceBroadcastFilter
        {
            internal int Size;
            internal int DeviceType;
            internal int Reserved;
            internal Guid ClassGuid;
            internal short NameFlags;
        }
    }
}
