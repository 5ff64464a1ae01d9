/*
 * Listens for device-change and raw input notifications on a hidden message window and republishes
 * them as DeviceArrived, DeviceRemoved and RawInputReceived events. Construction creates or reuses
 * one static message window, points its window procedure at this instance's WndProc, and joins a
 * reference-counted static device notification registration. Window messages flow from WndProc
 * into ProcessDeviceMessage, which forwards messages 7 and 8 as raw input or, for message 537 on
 * this instance's window, raises the handler matching the event code. In the editor, an extra
 * MessageHook also forwards message 8, and disposal destroys the shared window only once no
 * registration remains.
 */
using Rewired.Interfaces;
using System;

internal class DeviceManagerWindow : IDisposable, IDeviceManager
{
    private Action<EventArgs> deviceArrivedHandler;
    private Action<EventArgs> deviceRemovedHandler;
    /// <summary>
    /// Invoked for event code 32771 in ProcessDeviceMessage; no event accessor exposes it, so it
    /// can only be set from inside this class.
    /// </summary>
    private Action<EventArgs> deviceRemovePendingHandler;
    private Action<DeviceNotificationSource, InputCode> rawInputReceivedHandler;
    private IntPtr windowHandle;
    private MessageHook messageHook;
    /// <summary>
    /// Set once in the constructor from Rewired's editor platform; it decides whether an editor
    /// hook is added and whether Dispose may destroy the shared window.
    /// </summary>
    private readonly bool isEditor;
    /// <summary>
    /// Static, so it outlives instances; CreateMessageWindow reuses it and rebinds its window
    /// procedure to the newest instance.
    /// </summary>
    private static MessageWindow messageWindow;
    private MessageHook editorMessageHook;
    private bool disposed;
    /// <summary>
    /// Ensures each instance takes and gives back at most one reference on the shared registration
    /// count, however often Dispose runs.
    /// </summary>
    private bool holdsRegistration;

    public event Action<EventArgs> DeviceArrived
    {
        add
        {
            deviceArrivedHandler += value;
        }
        remove
        {
            deviceArrivedHandler -= value;
        }
    }
    public event Action<EventArgs> DeviceRemoved
    {
        add
        {
            deviceRemovedHandler += value;
        }
        remove
        {
            deviceRemovedHandler -= value;
        }
    }
    public event Action<DeviceNotificationSource, InputCode> RawInputReceived
    {
        add
        {
            rawInputReceivedHandler += value;
        }
        remove
        {
            rawInputReceivedHandler -= value;
        }
    }

    /// <summary>
    /// Static state: one notification registration and one message window are shared by every
    /// instance, so a later instance shares the handle recorded by the first, and the last one to
    /// unregister releases it.
    /// </summary>
    private static class DeviceNotificationNative
    {
        private static IntPtr notificationHandle;
        private static bool isRegistered;
        /// <summary>
        /// Counts instances sharing notificationHandle; it is set to 1 only when a native
        /// registration succeeds, so a failed attempt leaves it untouched and the next caller tries
        /// again.
        /// </summary>
        private static int registrationCount;

        public static bool IsRegistered
        {
            get
            {
                // Reads the native handle rather than the isRegistered flag, so it turns false
                // only after the last holder unregisters.
                return DeviceNotificationNative.notificationHandle != System.IntPtr.Zero;
            }
        }

        private static readonly Guid HidInterfaceClassGuid = new Guid("4D1E55B2-F16F-11CF-88CB-001111000030");

        private struct DeviceBroadcastFilter
        {
            internal int Size;
            internal int DeviceType;
            internal int Reserved;
            internal Guid InterfaceClassGuid;
            internal short Reserved2;
        }

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "RegisterDeviceNotification", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall, SetLastError = true)]
        static extern IntPtr RegisterDeviceNotification(IntPtr recipient, IntPtr notificationFilter, Int32 flags);

        [System.Runtime.InteropServices.DllImport("user32.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall, CharSet = System.Runtime.InteropServices.CharSet.Unicode, EntryPoint = "UnregisterDeviceNotification")]
        static extern bool UnregisterDeviceNotification(IntPtr handle);

        public static void RegisterDeviceNotifications(IntPtr windowHandle)
        {
            // A live handle means another instance already registered the shared window, so only a
            // reference is added instead of registering again.
            if (DeviceNotificationNative.notificationHandle != System.IntPtr.Zero)
            {
                registrationCount++;
                return;
            }
            DeviceBroadcastFilter filter = new DeviceBroadcastFilter
            {
                DeviceType = 5,
                InterfaceClassGuid = HidInterfaceClassGuid,
                Reserved = 0,
                Reserved2 = 0
            };
            // Size can only be filled in after the struct is built, because it is the struct's own
            // marshaled size, which the native call reads to interpret the filter.
            filter.Size = System.Runtime.InteropServices.Marshal.SizeOf(filter);
            IntPtr buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(filter.Size);
            System.Runtime.InteropServices.Marshal.StructureToPtr(filter, buffer, true);
            DeviceNotificationNative.notificationHandle = DeviceNotificationNative.RegisterDeviceNotification(windowHandle, buffer, 0);
            isRegistered = true;
            // On failure the handle stays zero and the count is left alone, so IsRegistered stays
            // false and UnregisterDeviceNotifications returns immediately.
            if (DeviceNotificationNative.notificationHandle != System.IntPtr.Zero)
            {
                registrationCount = 1;
            }
        }

        public static void UnregisterDeviceNotifications()
        {
            if (DeviceNotificationNative.notificationHandle == System.IntPtr.Zero)
            {
                return;
            }
            // Pre-decrement: with two holders the first call drops the count to 1 and returns, and
            // only the call that reaches 0 releases the native handle.
            if (--registrationCount > 0)
            {
                return;
            }
            DeviceNotificationNative.UnregisterDeviceNotification(DeviceNotificationNative.notificationHandle);
            DeviceNotificationNative.notificationHandle = System.IntPtr.Zero;
            isRegistered = false;
        }
    }
    public IntPtr WindowHandle
    {
        get
        {
            return windowHandle;
        }
    }

    public DeviceManagerWindow()
    {
        isEditor = Rewired.ReInput.editorPlatform != Rewired.Platforms.EditorPlatform.None;
        try
        {
            Initialize();
        }
        catch
        {
            // If Initialize throws partway, Dispose releases what was set up; holdsRegistration
            // stays false until registration ran, so the shared count is never decremented for a
            // reference this instance did not take.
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
        // The window must exist first, because registration passes windowHandle, which
        // CreateMessageWindow sets.
        CreateMessageWindow();
        RegisterDeviceNotifications();
        if (isEditor)
        {
            editorMessageHook = new MessageHook();
            editorMessageHook.Register(OnHookMessage, true);
        }
    }

    public void Dispose()
    {
        Dispose(true);
        System.GC.SuppressFinalize(this);
    }

    ~DeviceManagerWindow()
    {
        Dispose(false);
    }

    private void Dispose(bool disposing)
    {
        if (disposed) return;
        // From the finalizer nothing is released; only the flag is set, so later Dispose calls do
        // nothing.
        if (!disposing) { disposed = true; return; }
        if (isEditor)
        {
            UnregisterDeviceNotifications();
            if (editorMessageHook != null) editorMessageHook.Dispose();
            // Only editor mode destroys the shared window and clears it, once no instance holds the
            // registration, so the next instance creates a fresh one; at runtime it is kept and reused.
            if (messageWindow != null && !DeviceNotificationNative.IsRegistered)
            {
                messageWindow.Dispose();
                messageWindow = null;
            }
        }
        else
        {
            // At runtime the shared window stays alive for reuse; only this instance's
            // registration reference and its messageHook, if set, are released.
            UnregisterDeviceNotifications();
            if (messageHook != null) messageHook.Dispose();
        }
        disposed = true;
    }

    private void RegisterDeviceNotifications()
    {
        DeviceNotificationNative.RegisterDeviceNotifications(windowHandle);
        holdsRegistration = true;
    }

    private void UnregisterDeviceNotifications()
    {
        if (!holdsRegistration)
        {
            return;
        }
        // Cleared before the static call, so a second call on this instance returns early.
        holdsRegistration = false;
        DeviceNotificationNative.UnregisterDeviceNotifications();
    }

    private void ProcessDeviceMessage(WindowMessageContext context, DeviceNotificationSource source, uint message, IntPtr hwnd)
    {
        if (message != 537)
        {
            // Messages other than 537 are checked only for codes 8 and 7, which are converted by
            // InputCodeConverter and forwarded as raw input; anything else is dropped.
            if ((message == 8 || message == 7) && rawInputReceivedHandler != null)
            {
                rawInputReceivedHandler(source, InputCodeConverter.FromMessage(message));
            }
            return;
        }
        int eventType = source.ToInt32();
        // Device events carrying another window's handle are ignored.
        if (hwnd != windowHandle) return;
        switch (eventType)
        {
            case 32768:
                {
                    // Copying the delegate to a local before the null check means an unsubscribe
                    // between check and call cannot cause a null invocation; handlers always
                    // receive null arguments.
                    Action<EventArgs> arrived = deviceArrivedHandler;
                    if (arrived != null) arrived(null);
                }
                break;
            case 32771:
                {
                    Action<EventArgs> removePending = deviceRemovePendingHandler;
                    if (removePending != null) removePending(null);
                }
                break;
            case 32772:
                {
                    Action<EventArgs> removed = deviceRemovedHandler;
                    if (removed != null) removed(null);
                }
                break;
        }
    }

    private void OnHookMessage(WindowMessageContext context, DeviceNotificationSource source, uint message, IntPtr hwnd)
    {
        // The editor hook forwards only message 8 as raw input; other hooked messages are ignored.
        if (message != 8) return;
        if (rawInputReceivedHandler != null) rawInputReceivedHandler(source, InputCodeConverter.FromMessage(message));
    }

    private void CreateMessageWindow()
    {
        if (messageWindow == null)
        {
            // The first instance creates the window; a zero handle aborts construction, which then
            // disposes and rethrows.
            messageWindow = new MessageWindow("RewiredWDMWindow", true, WndProc);
            if (messageWindow.Handle == System.IntPtr.Zero)
            {
                throw new System.Exception("Error creating window.");
            }
        }
        else
        {
            if (messageWindow.Handle == System.IntPtr.Zero)
            {
                throw new System.Exception("Message window has invalid handle.");
            }
            // Rebinding the procedure routes the reused window's messages to this instance's
            // WndProc.
            messageWindow.SetCustomWndProc(WndProc);
        }
        windowHandle = messageWindow.Handle;
    }

    private IntPtr WndProc(IntPtr hwnd, uint message, IntPtr wParam, IntPtr lParam)
    {
        // wParam and lParam are reinterpreted as the source and context types; for message 537 the
        // source value carries the event code read in ProcessDeviceMessage. The procedure always
        // returns zero.
        ProcessDeviceMessage((WindowMessageContext)lParam, (DeviceNotificationSource)wParam, message, hwnd);
        return System.IntPtr.Zero;
    }
}
