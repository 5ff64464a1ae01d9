using System;
using System.Runtime.InteropServices;
using Rewired;

/// <summary>
/// Watches for device plug/unplug events by registering for notifications and listening
/// for device change messages.
/// </summary>
internal class DeviceNotificationListener : IDeviceListener, IDisposable {

    #region Constants

    /// <summary>
    /// Win32 device broadcast event codes carried in wParam of WM_DEVICECHANGE, compared against
    /// the value read from the RawInputDevice wrapper.
    /// </summary>
    private const int DBT_DEVICEARRIVAL = 0x8000;
    private const int DBT_DEVICEREMOVEPENDING = 0x8003;
    private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
    /// <summary>
    /// WM_DEVICECHANGE is 0x0219; written here in decimal.
    /// </summary>
    private const int WM_DEVICECHANGE = 537;
    private const int DBT_DEVNODES_CHANGED = 7;

    #endregion

    #region Private Fields

    private event Action<System.EventArgs> deviceAdded;
    private event Action<System.EventArgs> deviceRemoved;
    private event Action<System.EventArgs> deviceChanged;
    private event Action<RawInputDevice, DeviceChangeKind> OnWindowMessage_DeviceChange;

    private IntPtr windowHandleWarning_nonBridgedMode = IntPtr.Zero;
    private MessagePump rawInputMessageReceiver;

    private readonly bool isEditor;

    /// <summary>
    /// Static, so every listener shares one window; a new instance re-points its window procedure
    /// instead of creating a second window.
    /// </summary>
    private static NativeWindow _messageWindow;
    private bool m_OnDestroy_disposed;
    private bool holdsRegistration;

    #endregion

    #region Public Properties

    /// <summary>
    /// The event names do not match the handler names: remove-pending handlers go to deviceChanged,
    /// and remove-complete handlers go to deviceRemoved.
    /// </summary>
    public void AddArrivalHandler(Action<System.EventArgs> handler) { deviceAdded += handler; }
    public void RemoveArrivalHandler(Action<System.EventArgs> handler) { deviceAdded -= handler; }
    public void AddRemovePendingHandler(Action<System.EventArgs> handler) { deviceChanged += handler; }
    public void RemoveRemovePendingHandler(Action<System.EventArgs> handler) { deviceChanged -= handler; }
    public void AddRemoveCompleteHandler(Action<System.EventArgs> handler) { deviceRemoved += handler; }
    public void RemoveRemoveCompleteHandler(Action<System.EventArgs> handler) { deviceRemoved -= handler; }
    public event Action<RawInputDevice, DeviceChangeKind> DeviceChanged 
    { 
        add { OnWindowMessage_DeviceChange += value; } 
        remove { OnWindowMessage_DeviceChange -= value; } 
    }
    public IntPtr WindowHandle { get { return windowHandleWarning_nonBridgedMode; } }
    #endregion

    public DeviceNotificationListener()
    {
        this.isEditor = ReInput.editorPlatform != EditorPlatform.None;

        try
        {
            Reinitialize();
        }
        catch
        {
            // Releases whatever Reinitialize managed to set up before the exception is rethrown,
            // since the caller never receives a half-built object to dispose.
            DisposeOnFailure();

            //We need to throw whatever exception was caused -- explicitly let it bubble up
            throw;
        }
    }

    #region Public Methods

    public void DisposeOnFailure()
    {
        Dispose();
    }

    public void Dispose()
    {
        DestroyResources(true);
        GC.SuppressFinalize(this);
    }

    ~DeviceNotificationListener()
    {
        DestroyResources(false);
    }

    #endregion

    #region Private Methods

    // Creates the message window and registers for device notifications,
    // in the editor also listens to the message pump.
    private void Reinitialize()
    {
        // The window must exist first because notification registration needs its handle.
        CreateAndHookMessageWindow();

        RegisterForConnectionNotifications();

        if (isEditor)
        {
            rawInputMessageReceiver = new MessagePump();

            rawInputMessageReceiver.AddListener(new Action<MessageSource, RawInputDevice, uint, IntPtr>(OnMessagePumpMessage), true);
        }
    }

    /// <summary>
    /// Destroy any resources we explicitly newed.
    /// </summary>
    private void DestroyResources(bool disposing)
    {
        // Guards against running twice, for example Dispose followed by the finalizer or repeated
        // Dispose calls.
        if (m_OnDestroy_disposed) return;

        UnregisterForConnectionNotifications();

        // The shared window and the pump are only released in the editor, the window once no
        // listener holds the registration; outside the editor the static window stays alive.
        if (isEditor)
        {
            if (rawInputMessageReceiver != null)
                rawInputMessageReceiver.Dispose();

            if (_messageWindow != null && !DeviceNotificationNative.IsRegistered)
            {
                _messageWindow.Dispose();
                _messageWindow = null;
            }
        }

        m_OnDestroy_disposed = true;
    }

    /// <summary>
    /// Hooks the window to the messages and creates it if it does not exist.
    /// If it exists, the window will be updated to take messages from this class instead.
    /// </summary>
    private void CreateAndHookMessageWindow()
    {
        if (_messageWindow == null)
        {
            // when creating the window, we set the wndproc when constructing it
            _messageWindow = new NativeWindow("RewiredWDMWindow", true, new NativeWindow.WindowProc(MessageProcessor));

            // A zero handle means window creation failed, and registering for notifications
            // against it would be meaningless.
            if (_messageWindow.WindowHandle == IntPtr.Zero)
                throw new Exception("Error creating window.");
        }
        else
        {
            if (_messageWindow.WindowHandle == IntPtr.Zero)
                throw new Exception("Message window has invalid handle.");

            // Reuses the existing window but routes its messages to this instance, so an earlier
            // listener stops receiving them.
            _messageWindow.SetCustomWndProc(new NativeWindow.WindowProc(MessageProcessor));
        }

        windowHandleWarning_nonBridgedMode = _messageWindow.WindowHandle;
    }

    // Custom WindowProc
    private IntPtr MessageProcessor(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam)
    {
        // Passes windows messages to appropriate event handlers.
        OnWindowMessage(MessageSource.FromHandle(lParam), RawInputDevice.FromHandle(wParam), msg, hWnd);

        // Every message is reported as handled with zero, including ones this class ignores.
        return IntPtr.Zero;
    }

    // Processes windows messages relevant to this class
    private void OnWindowMessage(MessageSource source, RawInputDevice wParam, uint itemMsg, IntPtr hWnd)
    {
        if(itemMsg == WM_DEVICECHANGE)
        {
            int state = wParam.GetValue();
            // Only messages for this instance's window count; DBT_DEVNODES_CHANGED is a generic
            // tree change with no arrival or removal meaning and is dropped.
            if (hWnd == windowHandleWarning_nonBridgedMode && state != DBT_DEVNODES_CHANGED)
            {
                switch (state)
                {
                    case DBT_DEVICEARRIVAL:
                        // Copied to a local so a handler unsubscribing on another thread cannot
                        // null the delegate between the check and the call.
                        var deviceAdded = this.deviceAdded;
                        if (deviceAdded != null)
                            deviceAdded(null);
                        break;
                    // Remove-pending raises the handlers added with AddRemovePendingHandler, and
                    // remove-complete below raises those added with AddRemoveCompleteHandler.
                    case DBT_DEVICEREMOVEPENDING:
                        var deviceChanged = this.deviceChanged;
                        if (deviceChanged != null)
                            deviceChanged(null);
                        break;
                    case DBT_DEVICEREMOVECOMPLETE:
                        var deviceRemoved = this.deviceRemoved;
                        if (deviceRemoved != null)
                            deviceRemoved(null);
                        break;
                }
            }
        }
    }

    // Processes messages from the message pump
    private void OnMessagePumpMessage(MessageSource source, RawInputDevice data, uint uMsg, IntPtr wParam)
    {
        // only process in the editor.
        if (isEditor)
        {
            // Only these two pump message codes carry device changes; others are ignored.
            if (uMsg == 6u || uMsg == 28u)
            {
                DeviceChangeKind kind = PathNormalizer.GetDeviceChangeKind(data.GetValue());
                // A kind of None means the value describes no change, so subscribers are not
                // called.
                if (kind != DeviceChangeKind.None && OnWindowMessage_DeviceChange != null)
                    OnWindowMessage_DeviceChange(data, kind);
            }
        }
    }

    #endregion

    #region Messaging Helper Methods

    // Begin listening to new, removed device notifications
    private void RegisterForConnectionNotifications()
    {
        // Registration is process-wide static state: a later listener shares the stored
        // notification handle, and the last one to unregister releases it.
        DeviceNotificationNative.Register(windowHandleWarning_nonBridgedMode);
        holdsRegistration = true;
    }

    private void UnregisterForConnectionNotifications()
    {
        if (!holdsRegistration) return;
        holdsRegistration = false;
        DeviceNotificationNative.Unregister();
    }

    #endregion

    private static class DeviceNotificationNative {

        private const int DBT_DEVTYP_DEVICEINTERFACE = 5;
        private const int DEVICE_NOTIFY_WINDOW_HANDLE = 0;

        private static IntPtr notificationHandle;
        private static int registrationCount;

        public static bool IsRegistered { get { return notificationHandle != IntPtr.Zero; } }

        [DllImport("user32.dll", EntryPoint = "RegisterDeviceNotification", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr RegisterDeviceNotification(IntPtr recipient, IntPtr notificationFilter, int flags);

        [DllImport("user32.dll", EntryPoint = "UnregisterDeviceNotification", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern bool UnregisterDeviceNotification(IntPtr handle);

        public static void Register(IntPtr windowHandle)
        {
            if (notificationHandle != IntPtr.Zero)
            {
                registrationCount++;
                return;
            }
            DeviceBroadcastHeader header = new DeviceBroadcastHeader()
            {
                DeviceType = DBT_DEVTYP_DEVICEINTERFACE,
                Reserved = 0,
                ClassGuid = GUID_DEVINTERFACE_HID,
                Name = 0
            };
            // Size must be set after the struct is built, because Marshal.SizeOf measures the
            // whole struct, including the Guid and trailing field.
            header.Size = Marshal.SizeOf(header);
            IntPtr buffer = Marshal.AllocHGlobal(header.Size);
            Marshal.StructureToPtr(header, buffer, true);
            // The filter buffer is only read during this call, so it can be freed right after.
            notificationHandle = RegisterDeviceNotification(windowHandle, buffer, DEVICE_NOTIFY_WINDOW_HANDLE);
            Marshal.FreeHGlobal(buffer);
            if (notificationHandle != IntPtr.Zero) registrationCount = 1;
        }

        public static void Unregister()
        {
            // Skips the call when registration never happened or returned zero because it failed.
            if (notificationHandle == IntPtr.Zero) return;
            if (--registrationCount > 0) return;

            UnregisterDeviceNotification(notificationHandle);
            notificationHandle = IntPtr.Zero;
        }

        /// <summary>
        /// The HID device interface class, so notifications cover HID devices only.
        /// </summary>
        private static readonly Guid GUID_DEVINTERFACE_HID = new Guid("4D1E55B2-F16F-11CF-88CB-001111000030");

        private struct DeviceBroadcastHeader {
            internal int Size;
            internal int DeviceType;
            internal int Reserved;
            internal Guid ClassGuid;
            internal short Name;
        }
    }
}
