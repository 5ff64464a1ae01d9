/*
 * Creates or reuses one hidden message window shared by all listeners, registers it for
 * device-interface notifications, and turns incoming window messages into C# events. WndProc casts
 * wParam to a RawDeviceHandle and lParam to a WindowMessageSource, then hands them to
 * ProcessMessage. ProcessMessage raises the arrival and removal events only for device-change
 * messages sent to this listener's window, and raises DeviceStateChanged for messages 7 and 8. In
 * the editor, a RawInputReader hook also forwards message 8. The nested notifier counts
 * registrations across instances, so the native handle is released only when the last holder
 * unregisters.
 */
using System;
using System.Runtime.InteropServices;

internal class DeviceNotificationListener : System.IDisposable, Rewired.Interfaces.IDeviceManager {
    private const int DbtDeviceRemovePending = 32771;
    private const int DbtDeviceRemoveComplete = 32772;
    private const int DbtDeviceArrival = 32768;
    private const int DbtDevNodesChanged = 7;
    private const int WmDeviceChange = 537; // WM_DEVICECHANGE
    private const int WmInput = 255; // WM_INPUT

    /// <summary>
    /// Explicit backing delegates let ProcessMessage copy a field into a local before invoking it,
    /// so a handler removed between the null check and the call cannot cause a null invocation.
    /// </summary>
    private System.Action<System.EventArgs> deviceArrived;
    private System.Action<System.EventArgs> deviceRemoveCompleted;
    private System.Action<System.EventArgs> deviceQueryRemoveFailed;
    private System.Action<RawDeviceHandle, DeviceEventArgs>
        deviceStateChanged;

    private IntPtr windowHandle;
    private RawInputReader runtimeReader;
    private readonly bool isEditor;
    /// <summary>
    /// Static, so every listener in the process shares one window. CreateMessageWindow reuses it,
    /// and editor-mode Dispose clears it.
    /// </summary>
    private static MessageWindow messageWindow;
    private RawInputReader editorReader;
    private bool disposed;
    /// <summary>
    /// Set only after a successful call to Register, so each instance decrements the shared
    /// registration count at most once, even if Dispose runs twice or after a failed Initialize.
    /// </summary>
    private bool holdsRegistration;

    public event System.Action<System.EventArgs> DeviceArrived
    {
        add => deviceArrived += value;
        remove => deviceArrived -= value;
    }

    public event System.Action<System.EventArgs> DeviceRemoveCompleted
    {
        add => deviceRemoveCompleted += value;
        remove => deviceRemoveCompleted -= value;
    }

    public event System.Action<System.EventArgs> DeviceQueryRemoveFailed
    {
        add => deviceQueryRemoveFailed += value;
        remove => deviceQueryRemoveFailed -= value;
    }

    public event System.Action<RawDeviceHandle, DeviceEventArgs>
        DeviceStateChanged
    {
        add => deviceStateChanged += value;
        remove => deviceStateChanged -= value;
    }

    public IntPtr WindowHandle => windowHandle;

    public DeviceNotificationListener()
    {
        // Evaluated once. It decides whether Initialize installs the editor hook and which
        // teardown branch Dispose takes.
        isEditor = Rewired.ReInput.editorPlatform != Rewired.Platforms.EditorPlatform.None;

        try
        {
            Initialize();
        }
        catch
        {
            // Releases whatever Initialize acquired before the exception is rethrown. Dispose then
            // marks the instance disposed, so a later Dispose or the finalizer does nothing.
            OnDestroy();
            throw;
        }
    }

    public void OnDestroy()
    {
        Dispose();
    }

    private void Initialize()
    {
        // The window must exist first, because RegisterNotifications registers windowHandle as the
        // recipient.
        CreateMessageWindow();
        RegisterNotifications();
        if (isEditor)
        {
            editorReader = new RawInputReader();
            editorReader
                .InstallHook(
                    OnReaderMessage
                    ,
                    true
                );
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    ~DeviceNotificationListener()
    {
        Dispose(false);
    }

    /// <summary>
    /// Both the finalizer and Dispose run the same steps, because the disposing flag is never read.
    /// </summary>
    private void Dispose(bool disposing)
    {
        if (disposed)
            return;

        // Only this branch touches the shared window, and only after the unregister call has
        // dropped the count to zero.
        if (isEditor)
        {
            UnregisterNotifications();
            if (editorReader != null)
                editorReader.Dispose();

            // The shared static window is only disposed and cleared in the editor path, once no
            // listener holds the registration. Clearing it lets the next listener create a fresh one.
            if (messageWindow != null && !NativeDeviceNotifier.IsRegistered)
            {
                messageWindow.Dispose();
                messageWindow = null;
            }
        }
        else
        {
            UnregisterNotifications();

            if (runtimeReader != null)
                runtimeReader.Dispose();
        }

        disposed = true;
    }

    private void RegisterNotifications()
    {
        NativeDeviceNotifier.Register(windowHandle);
        holdsRegistration = true;
    }

    private void UnregisterNotifications()
    {
        // Guards against unregistering twice, which would decrement another listener's share of
        // the count.
        if (!holdsRegistration)
            return;
        holdsRegistration = false;
        NativeDeviceNotifier.Unregister();
    }

    private void ProcessMessage(
    WindowMessageSource source, RawDeviceHandle device, uint message,
    IntPtr hwnd)
    {
        if (message == WmDeviceChange)
        {
            // For device-change messages, wParam carries the event code, and WndProc cast it to a
            // RawDeviceHandle. ToInt32 recovers it, so for example 32768 selects the arrival case.
            var eventType = device.ToInt32();

            // Only messages addressed to this listener's own window raise events. Unknown event
            // codes fall through silently.
            if (hwnd == windowHandle)
                switch (eventType)
                {
                    case DbtDeviceArrival:
                        var d = deviceArrived;
                        if (d != null)
                            d(null);
                        break;
                    // The pending-removal code is mapped to the DeviceQueryRemoveFailed event. All
                    // three events pass null as their arguments.
                    case DbtDeviceRemovePending:
                        var f = deviceQueryRemoveFailed;
                        if (f != null)
                            f(null);
                        break;
                    case DbtDeviceRemoveComplete:
                        var e = deviceRemoveCompleted;
                        if (e != null) e(null);
                        break;
                }
        }
        else if (message == 8 || message == 7)
        {
            // The device handle is forwarded as-is, and DeviceIdConverter.MapFocusMessage turns
            // the message number into the event arguments.
            if (deviceStateChanged != null)
                deviceStateChanged(
                device,
                DeviceIdConverter.MapFocusMessage(message));
        }
    }

    private void OnReaderMessage(
        WindowMessageSource source, RawDeviceHandle device,
        uint message, IntPtr hwnd)
    {
        // The editor hook reacts to message 8 only. Every other message from the reader is
        // ignored.
        if (message == 8)
        {
            if (deviceStateChanged != null)
            {
                deviceStateChanged.Invoke(device, DeviceIdConverter.MapFocusMessage(message));
            }
        }
    }

    private void CreateMessageWindow()
    {
        if (messageWindow == null)
        {
            // The first listener creates the window with this instance's WndProc. A zero handle
            // means creation failed, and the exception lets the constructor clean up.
            messageWindow = new MessageWindow(
                "RewiredWDMWindow"
                , true
                , WndProc
            );

            if (messageWindow.WindowHandle == IntPtr.Zero)
                throw new Exception("Error creating window.");
        }
        else
        {
            if (messageWindow.WindowHandle == IntPtr.Zero)
                throw new Exception("Message window has invalid handle.");

            // A reused window is given this instance's WndProc, so that window's messages reach
            // this listener.
            messageWindow.SetCustomWndProc(
                WndProc
            );
        }

        windowHandle = messageWindow.WindowHandle;
    }

    private IntPtr WndProc(
        IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam)
    {
        // The named arguments show the casts: wParam becomes the device handle, lParam becomes the
        // source.
        ProcessMessage(source: (WindowMessageSource)lParam, device: (RawDeviceHandle)wParam, message: msg, hwnd: hwnd);
        // Returns zero for every message, whatever ProcessMessage did.
        return IntPtr.Zero;
    }

    private static class NativeDeviceNotifier
    {
        private const int DbtDevtypDeviceInterface = 5; //DBT_DEVTYP_DEVICEINTERFACE;
        private const int DeviceNotifyWindowHandle = 0; //DEVICE_NOTIFY_WINDOW_HANDLE;
        private static IntPtr notificationHandle;
        private static bool isRegistered;
        private static int registrationCount;

        /// <summary>
        /// Derived from the native handle, not from the isRegistered field. Dispose relies on it to
        /// decide when the shared window can go.
        /// </summary>
        public static bool IsRegistered => notificationHandle != IntPtr.Zero;

        private static readonly Guid HidInterfaceGuid =
            new Guid("4D1E55B2-F16F-11CF-88CB-001111000030");

        [DllImport("user32.dll"
        , EntryPoint = "RegisterDeviceNotification"
        , SetLastError = true
        , CharSet = CharSet.Unicode
        , CallingConvention = CallingConvention.StdCall
        )]
        private static extern IntPtr RegisterDeviceNotification(
            IntPtr recipient, IntPtr notificationFilter, int flags);

        [DllImport("user32.dll", EntryPoint = "UnregisterDeviceNotification", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern bool UnregisterDeviceNotification(IntPtr handle);

        [StructLayout(LayoutKind.Sequential)]
        private struct DeviceBroadcastFilter
        {
            internal int Size;
            internal int DeviceType;
            internal int Reserved;
            internal Guid ClassGuid;
            internal short Reserved2;
        }

        /// <summary>
        /// Example: the first Register obtains a handle and sets the count to 1, and a second
        /// listener raises it to 2. Unregister then takes it from 2 to 1 and returns, and from 1 to
        /// 0 it releases the handle.
        /// </summary>
        public static void Register(IntPtr windowHandle)
        {
            // A later listener shares the registration already held; the last one to unregister
            // releases it.
            if (notificationHandle != IntPtr.Zero)
            {
                registrationCount++;
                return;
            }

            var filter = new DeviceBroadcastFilter()
            {
                DeviceType = DbtDevtypDeviceInterface,
                Reserved = DeviceNotifyWindowHandle,
                ClassGuid = HidInterfaceGuid,
                Reserved2 = 0,
            };

            // Size is filled in after construction, because Marshal.SizeOf measures the struct's
            // marshaled sequential layout, which the native call expects in the first field.
            filter.Size = Marshal.SizeOf(filter);

            IntPtr buffer = Marshal.AllocHGlobal(filter.Size);
            Marshal.StructureToPtr(filter, buffer, true);

            // If the call fails, the handle stays zero and the count is left unchanged. A later
            // Register then tries again instead of incrementing.
            notificationHandle = RegisterDeviceNotification(windowHandle, buffer, 0);
            isRegistered = true;
            if (notificationHandle != IntPtr.Zero)
                registrationCount = 1;
        }

        public static void Unregister()
        {
            if (notificationHandle == IntPtr.Zero)
                return;
            // The count is decremented before the test, so only the call that brings it to zero
            // reaches UnregisterDeviceNotification.
            if (--registrationCount > 0)
                return;

            UnregisterDeviceNotification(notificationHandle);
            notificationHandle = IntPtr.Zero;
            isRegistered = false;
        }
    }
}
