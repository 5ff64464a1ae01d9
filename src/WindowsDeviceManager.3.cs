/*
 * Turns Windows device-change messages into Rewired device events by way of a hidden message
 * window. The constructor creates or reuses one process-wide window and points its window
 * procedure at this instance. It then registers that window for HID interface notifications
 * through a static, reference-counted helper, and in the editor it also starts a raw-input
 * listener that forwards focus loss. Each message goes from WndProc to WinMsgProc, which raises
 * the arrival, pending-removal or removal event with null arguments, or passes on focus changes.
 * Dispose gives up this instance's share of the registration once, and only the editor path tears
 * down the shared window.
 */
using System;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.Platforms;

// surpress obsolete warnings
#pragma warning disable 0618

internal class WindowsDeviceManager : IDisposable, Rewired.Interfaces.IDeviceManager
{
    #region Static Members

    /// <summary>
    /// Windows message and device-broadcast codes that WinMsgProc compares against the message id
    /// and wParam.
    /// </summary>
    private const int DBT_DEVICEREMOVEPENDING = 32771;
    private const int DBT_DEVICEREMOVECOMPLETE = 32772;
    private const int DBT_DEVICEARRIVAL = 32768;
    private const int DBT_DEVNODES_CHANGED = 7;
    private const int WM_DEVICECHANGE = 537;
    private const int WM_INPUT = 255;

    private const int WM_SETFOCUS = 7;
    private const int WM_KILLFOCUS = 8;

    /// <summary>
    /// Static, so every manager in the process shares one window. CreateWindow builds it only on
    /// first use.
    /// </summary>
    private static MessageWindow winMsgWindow;

    #endregion

    /// <summary>
    /// Backing delegates for the public events. Handlers are copied to a local before invoking, so
    /// a handler removed at the same moment does not cause a null call.
    /// </summary>
    private Action<EventArgs> _deviceArrived;
    private Action<EventArgs> _devicePendingRemoval;
    private Action<EventArgs> _deviceRemoved;
    private Action<MessageSource, AxisMode> _deviceChanged;

    public event Action<EventArgs> DeviceArrived { add { _deviceArrived += value; } remove { _deviceArrived -= value; } }
    public event Action<EventArgs> DevicePendingRemoval { add { _devicePendingRemoval += value; } remove { _devicePendingRemoval -= value; } }
    public event Action<EventArgs> DeviceRemoved { add { _deviceRemoved += value; } remove { _deviceRemoved -= value; } }
    public event Action<MessageSource, AxisMode> DeviceChanged { add { _deviceChanged += value; } remove { _deviceChanged -= value; } }

    private IntPtr _winMsgWindowHandle;
    private RawInputListener _rawInputListener;
    private RawInputListener _hidPnPWatcher;
    private bool _disposed;
    private bool _holdsRegistration;
    /// <summary>
    /// Fixed at construction and chooses both the extra editor listener in Init and the cleanup
    /// path in Dispose.
    /// </summary>
    private readonly bool _isEditor;

    public IntPtr WindowHandle { get { return _winMsgWindowHandle; } }

    /// <summary>
    /// If Init throws partway through, OnDestroy undoes whatever succeeded (held registration,
    /// watcher) before the exception is rethrown.
    /// </summary>
    public WindowsDeviceManager()
    {
        _isEditor = ReInput.editorPlatform != EditorPlatform.None;
        try
        {
            Init();
        }
        catch
        {
            OnDestroy();
            throw;
        }
    }

    public void OnDestroy()
    {
        this.Dispose();
    }

    // Initialization
    private void Init()
    {
        // The window must exist first, because HookNotifications registers _winMsgWindowHandle,
        // which CreateWindow sets.
        CreateWindow();

        HookNotifications();

        if (_isEditor)
        {
            _hidPnPWatcher = new RawInputListener();
            _hidPnPWatcher.Init(OnWinEvent, true);
        }
    }

    // Cleanup

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    ~WindowsDeviceManager()
    {
        Dispose(false);
    }

    /// <summary>
    /// The _disposed flag makes a second call, whether from Dispose or the finalizer, do nothing.
    /// </summary>
    private void Dispose(bool disposing)
    {
        if(_disposed) return;
        if(_isEditor)
        {
            UnhookNotifications();
            if(_hidPnPWatcher != null) _hidPnPWatcher.Dispose();

            // The shared window is kept while any other manager still holds the registration. With
            // two managers, the first to dispose leaves the window and the second disposes it.
            if(winMsgWindow != null && !DeviceNotificationApi.IsRegistered)
            {
                winMsgWindow.Dispose();
                winMsgWindow = null;
            }
        }
        else
        {
            UnhookNotifications();
            if(_rawInputListener != null) _rawInputListener.Dispose();
        }
        _disposed = true;
    }

    // Window

    // creates the invisible window that receives messages
    private void CreateWindow()
    {
        // A reused window whose handle is zero is treated as fatal, just like a failed creation.
        if(winMsgWindow == null)
        {
            winMsgWindow = new MessageWindow("RewiredWDMWindow", true, WndProc);
            if(winMsgWindow.WindowHandle == IntPtr.Zero)
            {
                // creation failed
                throw new Exception("Error creating window.");
            }
        }
        else
        {
            if(winMsgWindow.WindowHandle == IntPtr.Zero)
            {
                throw new Exception("Message window has invalid handle.");
            }
            // Rebinds the shared window's procedure to this instance, so from now on messages go
            // to the newest manager.
            winMsgWindow.SetWndProc(WndProc);
        }

        _winMsgWindowHandle = winMsgWindow.WindowHandle;
    }

    private void UnhookNotifications()
    {
        // Guards against unregistering twice, which would wrongly decrement the shared count that
        // other managers depend on.
        if(!_holdsRegistration) return;
        _holdsRegistration = false;
        DeviceNotificationApi.UnregisterNotification();
    }

    // HID Notifications

    // Hook to HIDClass notifications
    private void HookNotifications()
    {
        // Register to HID PNP notifications
        DeviceNotificationApi.RegisterNotification(_winMsgWindowHandle);
        // Set even if the native call returned zero. UnhookNotifications still runs, and
        // UnregisterNotification then returns early because the handle is zero.
        _holdsRegistration = true;
    }

    // Windows Message Notification

    private void WinMsgProc(NativeWindow lParam, MessageSource wParam, uint message, IntPtr hWnd)
    {
        switch(message)
        {
            case WM_DEVICECHANGE:
                {
                    int type = wParam.ToInt32(); // get event type
                    // The window is shared, so every instance holds the same handle. This check
                    // only rejects messages addressed to some other window.
                    if(hWnd != _winMsgWindowHandle) return; // only handle messages sent to the window of this instance
                    switch(type)
                    {
                        case DBT_DEVICEARRIVAL:
                            {
                                Action<EventArgs> handler = _deviceArrived;
                                // Subscribers receive null rather than device details. They learn
                                // only that some HID interface changed.
                                if(handler != null) handler(null);
                                break;
                            }
                        case DBT_DEVICEREMOVEPENDING:
                            {
                                Action<EventArgs> handler = _devicePendingRemoval;
                                if(handler != null) handler(null);
                                break;
                            }
                        case DBT_DEVICEREMOVECOMPLETE:
                            {
                                Action<EventArgs> handler = _deviceRemoved;
                                if(handler != null) handler(null);
                                break;
                            }
                    }
                    break;
                }
            // Both focus messages go to DeviceChanged, with the mode taken from the message id.
            case WM_SETFOCUS:
            case WM_KILLFOCUS:
                if(_deviceChanged != null) _deviceChanged(wParam, DeviceChangeKind.FromMessage(message));
                break;
        }
    }

    /// <summary>
    /// Callback for the editor-only raw-input watcher. Only focus loss is forwarded, with the same
    /// arguments WinMsgProc would pass.
    /// </summary>
    private void OnWinEvent(NativeWindow lParam, MessageSource wParam, uint message, IntPtr hWnd)
    {
        if(message == WM_KILLFOCUS && _deviceChanged != null)
        {
            _deviceChanged(wParam, DeviceChangeKind.FromMessage(message));
        }
    }

    // main WndProc
    private IntPtr WndProc(IntPtr hWnd, uint wMessageId, IntPtr wParam, IntPtr lParam)
    {
        WinMsgProc((NativeWindow)lParam, (MessageSource)wParam, wMessageId, hWnd);
        // Every message gets zero back, whether or not WinMsgProc handled it.
        return IntPtr.Zero;
    }

    /// <summary>
    /// Registers the window for device interface notifications.
    /// </summary>
    private static class DeviceNotificationApi
    {
        private const int DBT_DEVTYP_DEVICEINTERFACE = 5;
        private const int DEVICE_NOTIFY_WINDOW_HANDLE = 0;

        /// <summary>
        /// Process-wide state. The handle is non-zero while a registration is live, and the count
        /// records how many managers share it.
        /// </summary>
        private static IntPtr g_HandleHidNotificationHandle;
        private static bool _registered;
        private static int _registrationCount;

        public static bool IsRegistered { get { return g_HandleHidNotificationHandle != IntPtr.Zero; } }

        [DllImport("user32.dll", EntryPoint = "RegisterDeviceNotification", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr RegisterDeviceNotification(IntPtr hRecipient, IntPtr notificationFilter, int flags);

        [DllImport("user32.dll", EntryPoint = "UnregisterDeviceNotification", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern bool UnregisterDeviceNotification(IntPtr handle);

        public static void RegisterNotification(IntPtr hWnd)
        {
            // A later manager shares the registration already held; the last one to unregister
            // releases it.
            if(g_HandleHidNotificationHandle != IntPtr.Zero)
            {
                _registrationCount++;
                return;
            }
            DeviceBroadcastHeader notify = new DeviceBroadcastHeader {
                DeviceType = DBT_DEVTYP_DEVICEINTERFACE,
                Reserved = 0,
                InterfaceClassGuid = HidGuid,
                Name = 0
            };
            // The size is filled in after the struct is built, because Marshal.SizeOf measures the
            // marshaled layout of the finished value.
            notify.Size = Marshal.SizeOf(notify);
            IntPtr hNotify = Marshal.AllocHGlobal(notify.Size);
            Marshal.StructureToPtr(notify, hNotify, true);
            g_HandleHidNotificationHandle = RegisterDeviceNotification(hWnd, hNotify, DEVICE_NOTIFY_WINDOW_HANDLE);
            _registered = true;
            // The count starts at 1 only on success. If registration fails, the handle stays zero
            // and the next manager's call tries again.
            if(g_HandleHidNotificationHandle != IntPtr.Zero) _registrationCount = 1;
        }

        public static void UnregisterNotification()
        {
            if(g_HandleHidNotificationHandle == IntPtr.Zero) return;
            // With a count of 2, the first call drops it to 1 and returns. The second drops it to
            // 0 and releases the native handle.
            if(--_registrationCount > 0) return;
            UnregisterDeviceNotification(g_HandleHidNotificationHandle);
            g_HandleHidNotificationHandle = IntPtr.Zero;
            _registered = false;
        }

        private static readonly Guid HidGuid = new Guid("4D1E55B2-F16F-11CF-88CB-001111000030");

        /// <summary>
        /// Field order follows the device-interface broadcast header that
        /// RegisterDeviceNotification reads from unmanaged memory, so reordering the fields would
        /// break registration.
        /// </summary>
        private struct DeviceBroadcastHeader
        {
            internal int Size;
            internal int DeviceType;
            internal int Reserved;
            internal Guid InterfaceClassGuid;
            internal short Name;
        }
    }
}
