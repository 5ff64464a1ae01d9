/*
 * Turns Windows device-change messages into managed events by receiving them on a hidden window.
 * Construction creates or reuses a static hidden window and points its window procedure at this
 * instance's WndProc. It then registers that window for device-interface notifications, and in the
 * editor it also installs a message hook. WndProc hands every message to OnWindowMessage, which
 * raises the connected, arrived or removed events or forwards device messages. The notification
 * registration is shared among instances through a static count, and in the editor disposal
 * destroys the static window once no instance holds the registration.
 */
using Rewired.Interfaces;
using System;
using System.Runtime.InteropServices;
using Rewired;

internal class WindowsDeviceManager : IDisposable, IDeviceManager
{
    private const int DBT_DEVICEQUERYREMOVEFAILED = 32771;
    private const int DBT_DEVICEREMOVECOMPLETE = 32772;
    private const int DBT_DEVICEARRIVAL = 32768;
    /// <summary>
    /// Raised with a null argument when a device-change message carrying event code 32768 reaches
    /// this instance's window.
    /// </summary>
    private Action<EventArgs> deviceConnected;
    private Action<EventArgs> deviceRemoved;
    private const int DBT_DEVNODES_CHANGED = 7;
    private Action<EventArgs> deviceArrived;
    private Action<InputDevice, DeviceMessageArgs> deviceMessageReceived;
    /// <summary>
    /// Copied from the static window in CreateMessageWindow; OnWindowMessage drops device-change
    /// messages addressed to any other handle.
    /// </summary>
    private IntPtr messageWindowHandle;
    private WindowMessageHook messageHook;
    private const int WM_DEVICECHANGE = 537;
    private const int WM_INPUT = 255;
    /// <summary>
    /// Fixed at construction; it selects the editor hook in Initialize and the editor cleanup
    /// branch in Dispose.
    /// </summary>
    private readonly bool isEditor;
    /// <summary>
    /// Shared by all instances; each new instance installs its own WndProc on it, so the most
    /// recently constructed instance receives its messages.
    /// </summary>
    private static HiddenWindow messageWindow;
    private WindowMessageHook editorMessageHook;
    private bool disposed;
    /// <summary>
    /// Lets each instance decrement the shared registration count at most once, however often
    /// UnregisterNotification runs.
    /// </summary>
    private bool holdsRegistration;

    public event Action<EventArgs> DeviceConnected
    {
        add
        {
            deviceConnected += value;
        }
        remove
        {
            deviceConnected -= value;
        }
    }

    public event Action<EventArgs> DeviceRemoved
    {
        add
        {
            deviceRemoved += value;
        }
        remove
        {
            deviceRemoved -= value;
        }
    }

    public event Action<EventArgs> DeviceArrived
    {
        add
        {
            deviceArrived += value;
        }
        remove
        {
            deviceArrived -= value;
        }
    }

    /// <summary>
    /// Fed by WndProc for messages 8 and 7 and by the editor hook for message 8, each converted by
    /// MessageConverter first.
    /// </summary>
    public event Action<InputDevice, DeviceMessageArgs> DeviceMessageReceived
    {
        add
        {
            deviceMessageReceived += value;
        }
        remove
        {
            deviceMessageReceived -= value;
        }
    }

    public IntPtr MessageWindowHandle
    {
        get
        {
            return messageWindowHandle;
        }
    }

    public WindowsDeviceManager()
    {
        isEditor = ReInput.editorPlatform != Rewired.Platforms.EditorPlatform.None;
        // If a setup step throws, Dispose releases whatever was already set up before the
        // exception is rethrown.
        try
        {
            Initialize();
        }
        catch
        {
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
        // The window must exist first because registration needs its handle; if creation throws,
        // holdsRegistration stays false and the cleanup leaves the shared count untouched.
        CreateMessageWindow();
        RegisterNotification();
        if (isEditor)
        {
            editorMessageHook = new WindowMessageHook();
            editorMessageHook.mMnbpQvhYogTIJnjXfZTwVFVaqg(OnEditorWindowMessage, true);
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Dispose(bool) does the same steps here as when called from Dispose(), since it does not
    /// consult its argument.
    /// </summary>
    ~WindowsDeviceManager()
    {
        Dispose(false);
    }

    private void Dispose(bool disposing)
    {
        // Makes repeated calls through OnDestroy, Dispose or the finalizer no-ops after the first.
        if (disposed)
        {
            return;
        }
        if (isEditor)
        {
            // Unregistering first lets IsRegistered show whether any other instance still shares
            // the registration before the window is destroyed.
            UnregisterNotification();
            if (editorMessageHook != null)
            {
                editorMessageHook.Dispose();
            }
            // Only the editor destroys and nulls the static window, once no instance holds the
            // registration, so the next instance creates a fresh one. Outside the editor the window
            // outlives this instance and is reused.
            if (messageWindow != null && !DeviceNotificationNative.IsRegistered)
            {
                messageWindow.Dispose();
                messageWindow = null;
            }
        }
        else
        {
            UnregisterNotification();
            if (messageHook != null)
            {
                messageHook.Dispose();
            }
        }
        disposed = true;
    }

    private void RegisterNotification()
    {
        // The flag is set even when the native call fails; UnregisterNotification then finds a
        // zero handle and only clears state.
        DeviceNotificationNative.RegisterNotification(messageWindowHandle);
        holdsRegistration = true;
    }

    private void UnregisterNotification()
    {
        if (!holdsRegistration)
        {
            return;
        }
        holdsRegistration = false;
        DeviceNotificationNative.UnregisterNotification();
    }

    private void OnWindowMessage(WindowContext context, InputDevice device, uint message, IntPtr windowHandle)
    {
        // 537 is WM_DEVICECHANGE, matching the constant declared above.
        if (message == 537u)
        {
            if (windowHandle != messageWindowHandle)
            {
                return;
            }
            // The event code arrives in wParam, cast to InputDevice by WndProc; for example 32772
            // raises DeviceRemoved, and codes not listed are ignored.
            switch (device.ToInt32())
            {
                case 32768:
                    {
                        // Reading the delegate into a local means a handler removed after the null
                        // check cannot cause a null invocation.
                        Action<EventArgs> action = deviceConnected;
                        if (action != null)
                        {
                            action(null);
                        }
                        break;
                    }
                case 32771:
                    {
                        Action<EventArgs> action = deviceArrived;
                        if (action != null)
                        {
                            action(null);
                        }
                        break;
                    }
                case 32772:
                    {
                        Action<EventArgs> action = deviceRemoved;
                        if (action != null)
                        {
                            action(null);
                        }
                        break;
                    }
            }
        }
        // This runs for any window handle; a message cannot be both 537 and 8 or 7, so at most one
        // branch acts.
        if ((message == 8u || message == 7u) && deviceMessageReceived != null)
        {
            deviceMessageReceived(device, MessageConverter.ZIxZbBuiHTsenGbPNgREDVtZavZU(message));
        }
    }

    /// <summary>
    /// The editor path forwards only message 8.
    /// </summary>
    private void OnEditorWindowMessage(WindowContext context, InputDevice device, uint message, IntPtr windowHandle)
    {
        if (message == 8u && deviceMessageReceived != null)
        {
            deviceMessageReceived(device, MessageConverter.ZIxZbBuiHTsenGbPNgREDVtZavZU(message));
        }
    }

    private void CreateMessageWindow()
    {
        if (messageWindow == null)
        {
            messageWindow = new HiddenWindow("RewiredWDMWindow", true, new HiddenWindow.WndProcDelegate(WndProc));
            if (messageWindow.WindowHandle == IntPtr.Zero)
            {
                throw new Exception("Error creating window.");
            }
        }
        else
        {
            // A reused window with a zero handle is treated as fatal rather than recreated.
            if (messageWindow.WindowHandle == IntPtr.Zero)
            {
                throw new Exception("Message window has invalid handle.");
            }
            // Replacing the window procedure redirects the shared window's messages to this
            // instance.
            messageWindow.SetCustomWndProc(new HiddenWindow.WndProcDelegate(WndProc));
        }
        messageWindowHandle = messageWindow.WindowHandle;
    }

    /// <summary>
    /// Every message is handled in place and answered with zero; wParam and lParam are
    /// reinterpreted as device and context.
    /// </summary>
    private IntPtr WndProc(IntPtr hWnd, uint message, IntPtr wParam, IntPtr lParam)
    {
        OnWindowMessage((WindowContext)lParam, (InputDevice)wParam, message, hWnd);
        return IntPtr.Zero;
    }

    private static class DeviceNotificationNative
    {
        /// <summary>
        /// Marshalled into unmanaged memory and passed as the filter argument to
        /// RegisterDeviceNotification.
        /// </summary>
        private struct NotificationFilter
        {
            internal int structSize;
            internal int deviceType;
            internal int reserved;
            internal Guid classGuid;
            internal short flags;
        }
        private static readonly Guid HidInterfaceGuid = new Guid("4D1E55B2-F16F-11CF-88CB-001111000030");
        private const int DBT_DEVTYP_DEVICEINTERFACE = 5;
        private const int DEVICE_NOTIFY_WINDOW_HANDLE = 0;
        private static IntPtr notificationHandle;
        private static bool isRegistered;
        /// <summary>
        /// Number of managers sharing the current registration; it becomes 1 only after a
        /// successful native registration.
        /// </summary>
        private static int registrationCount;

        /// <summary>
        /// Derived from the handle, so a failed registration reads as not registered.
        /// </summary>
        public static bool IsRegistered
        {
            get
            {
                return notificationHandle != IntPtr.Zero;
            }
        }

        [DllImport("user32.dll", EntryPoint = "RegisterDeviceNotification", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr RegisterDeviceNotification(IntPtr recipient, IntPtr notificationFilter, int flags);

        [DllImport("user32.dll", EntryPoint = "UnregisterDeviceNotification", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern bool UnregisterDeviceNotification(IntPtr handle);

        public static void RegisterNotification(IntPtr windowHandle)
        {
            // A later manager shares the registration already held; the last one to unregister
            // releases it.
            if (notificationHandle != IntPtr.Zero)
            {
                registrationCount++;
                return;
            }
            NotificationFilter filter = default(NotificationFilter);
            // Device type 5 is the declared DBT_DEVTYP_DEVICEINTERFACE, so notifications are
            // limited to the interface class below.
            filter.deviceType = 5;
            filter.reserved = 0;
            filter.classGuid = HidInterfaceGuid;
            filter.flags = 0;
            // Marshal.SizeOf gives the unmanaged size, which does not depend on field values, so
            // setting it last is fine.
            filter.structSize = Marshal.SizeOf((object)filter);
            IntPtr buffer = Marshal.AllocHGlobal(filter.structSize);
            Marshal.StructureToPtr((object)filter, buffer, true);
            // Flags 0 is the declared DEVICE_NOTIFY_WINDOW_HANDLE, so notifications arrive as
            // window messages.
            notificationHandle = RegisterDeviceNotification(windowHandle, buffer, 0);
            isRegistered = true;
            // On failure the handle stays zero, so the next RegisterNotification call tries the
            // native registration again.
            if (notificationHandle != IntPtr.Zero)
            {
                registrationCount = 1;
            }
        }

        public static void UnregisterNotification()
        {
            // A zero handle means registration never succeeded, so there is nothing to unregister.
            // While another manager still shares the registration, it is kept.
            if (notificationHandle != IntPtr.Zero)
            {
                // Example: A registers (1), B shares (2), A unregisters (1, kept), B unregisters
                // (0, released).
                if (--registrationCount > 0)
                {
                    return;
                }
                UnregisterDeviceNotification(notificationHandle);
                // Clearing the handle makes IsRegistered false and forces a fresh native
                // registration on the next RegisterNotification.
                notificationHandle = IntPtr.Zero;
            }
            isRegistered = false;
        }
    }
}
