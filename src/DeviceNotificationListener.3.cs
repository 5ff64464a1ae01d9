/*
 * Listens for Windows device-change messages on a hidden message window and republishes them as
 * .NET events. One static window and one reference-counted native registration for the
 * device-interface class in s_hidInterfaceGuid are shared by every listener. Each new listener
 * points the window's procedure at its own WndProc, which hands messages to OnWindowMessage.
 * WM_DEVICECHANGE messages for this listener's handle raise DeviceArrived, DeviceRemovePending2 or
 * DeviceRemoveCompleted, while messages 7 and 8 raise DeviceChanged. In the editor a MessagePump
 * also feeds OnPumpMessage, and disposal there destroys the shared window once the registration
 * count drops to zero.
 */
using System;
using System.Runtime.InteropServices;

internal class DeviceNotificationListener : IDisposable, Rewired.Interfaces.IDeviceManager
{
    /// <summary>
    /// The private backing events hold the subscribers. Each public event only forwards add and
    /// remove to them, and OnWindowMessage reads them directly.
    /// </summary>
    private event Action<EventArgs> _deviceArrived;

    public event Action<EventArgs> DeviceArrived
    {
        add
        {
            this._deviceArrived += value;
        }
        remove
        {
            this._deviceArrived -= value;
        }
    }

    private event Action<EventArgs> _deviceRemoveCompleted;

    public event Action<EventArgs> DeviceRemoveCompleted
    {
        add
        {
            this._deviceRemoveCompleted += value;
        }
        remove
        {
            this._deviceRemoveCompleted -= value;
        }
    }

    private event Action<EventArgs> _deviceRemovePending2;

    public event Action<EventArgs> DeviceRemovePending2
    {
        add
        {
            this._deviceRemovePending2 += value;
        }
        remove
        {
            this._deviceRemovePending2 -= value;
        }
    }

    /// <summary>
    /// Unlike the other three events, this one carries the raw wParam along with arguments that
    /// DeviceChangeArgsFactory builds from the message number.
    /// </summary>
    private event Action<MessageSource, DeviceChangeEventArgs> _deviceChanged;

    public event Action<MessageSource, DeviceChangeEventArgs> DeviceChanged
    {
        add
        {
            this._deviceChanged += value;
        }
        remove
        {
            this._deviceChanged -= value;
        }
    }
    /// <summary>
    /// Handle of the shared static window, read when this listener was created. OnWindowMessage
    /// drops WM_DEVICECHANGE messages whose hWnd differs from it.
    /// </summary>
    private IntPtr _windowHandle;

    private const int DbtDeviceRemovePending = 32771;

    private const int DbtDeviceRemoveComplete = 32772;

    private const int DbtDeviceArrival = 32768;

    private const int DbtDevNodesChanged = 7;

    private const int WmDeviceChange = 537;

    private const int ByteMask = 255;

    private MessagePump _secondaryMessagePump;

    private readonly bool _isInEditor;

    public IntPtr WindowHandle
    {
        get
        {
            return this._windowHandle;
        }
    }

    public DeviceNotificationListener()
    {
        // True whenever ReInput reports an editor platform other than None. This decides both
        // whether a MessagePump is created and which disposal path runs.
        this._isInEditor = (Rewired.ReInput.editorPlatform != Rewired.Platforms.EditorPlatform.None);
        // If any step of Initialize throws, the partly built listener is disposed before the
        // exception is rethrown. Dispose copes with this partial state because
        // UnregisterNotifications only releases a registration this instance actually took.
        try
        {
            this.Initialize();
        }
        catch
        {
            this.OnDestroy();
            throw;
        }
    }

    public void OnDestroy()
    {
        this.Dispose();
    }

    private void Initialize()
    {
        // The window must exist first, since RegisterNotifications passes its handle to the native
        // registration.
        this.CreateMessageWindow();
        this.RegisterNotifications();
        if (this._isInEditor)
        {
            // Only in the editor does a MessagePump feed OnPumpMessage, which reacts to message 8
            // alone.
            this._messagePump = new MessagePump();
            this._messagePump.VfijzPhLtAlaFgGtFNjlqfhidTbA(new Action<NativeWindowHandle, MessageSource, uint, IntPtr>(this.OnPumpMessage), true);
        }
    }

    public void Dispose()
    {
        this.Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The finalizer runs the same disposal path as Dispose(true); nothing in Dispose(bool)
    /// branches on the flag.
    /// </summary>
    ~DeviceNotificationListener()
    {
        this.Dispose(false);
    }

    private void Dispose(bool disposing)
    {
        // _disposed makes every call after the first do nothing, including a finalizer run after
        // an explicit Dispose.
        if (this._disposed)
        {
            return;
        }
        // Only the editor path destroys the static window and clears the field, once no listener
        // holds the registration. In a player the window stays alive for the next listener to reuse.
        if (this._isInEditor)
        {
            this.UnregisterNotifications();
            if (this._messagePump != null)
            {
                this._messagePump.Dispose();
            }
            // Example: two editor listeners share a registration with count 2. Disposing the first
            // drops it to 1, so IsRegistered stays true and the window survives. Disposing the
            // second reaches 0, and the window is destroyed and the field cleared.
            if (DeviceNotificationListener.s_messageWindow != null && !DeviceNotificationListener.NativeDeviceNotifications.IsRegistered)
            {
                DeviceNotificationListener.s_messageWindow.Dispose();
                DeviceNotificationListener.s_messageWindow = null;
            }
        }
        else
        {
            this.UnregisterNotifications();
            if (this._secondaryMessagePump != null)
            {
                this._secondaryMessagePump.Dispose();
            }
        }
        this._disposed = true;
    }

    private void RegisterNotifications()
    {
        DeviceNotificationListener.NativeDeviceNotifications.Register(this._windowHandle);
        // This is set even when the native call returned a zero handle. In that case Unregister
        // simply returns early, because the handle is zero.
        this._holdsRegistration = true;
    }

    private void UnregisterNotifications()
    {
        if (!this._holdsRegistration)
        {
            return;
        }
        // The flag is cleared before the native call, so a second call from this instance never
        // decrements the shared count twice.
        this._holdsRegistration = false;
        DeviceNotificationListener.NativeDeviceNotifications.Unregister();
    }

    private void OnWindowMessage(NativeWindowHandle lParam, MessageSource wParam, uint message, IntPtr hWnd)
    {
        if (message != WmDeviceChange)
        {
            if (message == 7u || message == 8u)
            {
                if (this._deviceChanged != null)
                {
                    this._deviceChanged(wParam, DeviceChangeArgsFactory.avihPQIekjaVmLNLFhnaKrFfHKQ(message));
                }
            }
            return;
        }
        // wParam carries the device-change event type. Event types other than the three matched in
        // the switch fall through with no event raised.
        int eventType = wParam.ToInt32();
        if (hWnd != this._windowHandle)
        {
            return;
        }
        switch (eventType)
        {
            case DbtDeviceArrival:
                {
                    // The delegate is copied to a local before the null check, so an unsubscribe
                    // between the check and the call cannot leave a null to invoke. Handlers
                    // receive null rather than an EventArgs instance.
                    Action<EventArgs> handler = this._deviceArrived;
                    if (handler != null)
                    {
                        handler(null);
                    }
                    break;
                }
            case DbtDeviceRemovePending:
                {
                    Action<EventArgs> handler = this._deviceRemovePending2;
                    if (handler != null)
                    {
                        handler(null);
                    }
                    break;
                }
            case DbtDeviceRemoveComplete:
                {
                    Action<EventArgs> handler = this._deviceRemoveCompleted;
                    if (handler != null)
                    {
                        handler(null);
                    }
                    break;
                }
        }
    }

    private void OnPumpMessage(NativeWindowHandle lParam, MessageSource wParam, uint message, IntPtr hWnd)
    {
        if (message == 8u)
        {
            if (this._deviceChanged != null)
            {
                this._deviceChanged(wParam, DeviceChangeArgsFactory.avihPQIekjaVmLNLFhnaKrFfHKQ(message));
            }
        }
    }

    private void CreateMessageWindow()
    {
        if (DeviceNotificationListener.s_messageWindow == null)
        {
            // The first listener creates the shared window with its own WndProc. Later listeners
            // reuse that window and swap in their own WndProc in the else branch, so only the most
            // recently created listener receives window messages.
            DeviceNotificationListener.s_messageWindow = new MessageWindow("RewiredWDMWindow", true, new MessageWindow.WndProcDelegate(this.WndProc));
            if (DeviceNotificationListener.s_messageWindow.Handle == IntPtr.Zero)
            {
                throw new Exception("Error creating window.");
            }
        }
        else
        {
            if (DeviceNotificationListener.s_messageWindow.Handle == IntPtr.Zero)
            {
                throw new Exception("Message window has invalid handle.");
            }
            DeviceNotificationListener.s_messageWindow.SetCustomWndProc(new MessageWindow.WndProcDelegate(this.WndProc));
        }
        this._windowHandle = DeviceNotificationListener.s_messageWindow.Handle;
    }

    private IntPtr WndProc(IntPtr hWnd, uint message, IntPtr wParam, IntPtr lParam)
    {
        this.OnWindowMessage((NativeWindowHandle)lParam, (MessageSource)wParam, message, hWnd);
        // Zero is returned for every message, whatever OnWindowMessage did with it.
        return IntPtr.Zero;
    }

    private static MessageWindow s_messageWindow;

    private MessagePump _messagePump;

    private bool _disposed;

    private bool _holdsRegistration;

    private static class NativeDeviceNotifications
    {
        private static readonly Guid s_hidInterfaceGuid = new Guid("4D1E55B2-F16F-11CF-88CB-001111000030");

        [DllImport("user32.dll", EntryPoint = "RegisterDeviceNotification", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr RegisterDeviceNotification(IntPtr recipient, IntPtr notificationFilter, int flags);

        [DllImport("user32.dll", EntryPoint = "UnregisterDeviceNotification", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern bool UnregisterDeviceNotification(IntPtr handle);

        private const int DbtDevTypDeviceInterface = 5;

        private const int DeviceNotifyWindowHandle = 0;

        private static IntPtr s_notificationHandle;

        private static bool s_isRegistered;

        private static int s_registrationCount;

        public static bool IsRegistered
        {
            get
            {
                // This is derived from the native handle rather than s_isRegistered, so a failed
                // native registration reads as not registered.
                return NativeDeviceNotifications.s_notificationHandle != IntPtr.Zero;
            }
        }

        public static void Register(IntPtr windowHandle)
        {
            // A later listener shares the registration already held; the last one to unregister
            // releases it.
            if (NativeDeviceNotifications.s_notificationHandle != IntPtr.Zero)
            {
                NativeDeviceNotifications.s_registrationCount++;
                return;
            }
            NativeDeviceNotifications.DeviceBroadcastFilter filter = new NativeDeviceNotifications.DeviceBroadcastFilter
            {
                DeviceType = DbtDevTypDeviceInterface,
                Reserved = 0,
                ClassGuid = NativeDeviceNotifications.s_hidInterfaceGuid,
                Padding = 0
            };
            // Size is filled after the initializer because it must hold the marshalled size of the
            // whole struct, including the Size field itself.
            filter.Size = Marshal.SizeOf(filter);
            IntPtr buffer = Marshal.AllocHGlobal(filter.Size);
            Marshal.StructureToPtr(filter, buffer, true);
            // Flag 0 asks Windows to deliver notifications as window messages to windowHandle. The
            // count is set to 1 only if a handle came back; on failure it is left unchanged.
            NativeDeviceNotifications.s_notificationHandle = NativeDeviceNotifications.RegisterDeviceNotification(windowHandle, buffer, DeviceNotifyWindowHandle);
            NativeDeviceNotifications.s_isRegistered = true;
            if (NativeDeviceNotifications.s_notificationHandle != IntPtr.Zero)
            {
                NativeDeviceNotifications.s_registrationCount = 1;
            }
        }

        public static void Unregister()
        {
            if (NativeDeviceNotifications.s_notificationHandle == IntPtr.Zero)
            {
                return;
            }
            // Example: after three Register calls the count is 3. The first two Unregister calls
            // bring it to 2 and then 1 and return. The third reaches 0 and releases the native
            // handle.
            if (--NativeDeviceNotifications.s_registrationCount > 0)
            {
                return;
            }
            NativeDeviceNotifications.UnregisterDeviceNotification(NativeDeviceNotifications.s_notificationHandle);
            NativeDeviceNotifications.s_notificationHandle = IntPtr.Zero;
            NativeDeviceNotifications.s_isRegistered = false;
        }

        /// <summary>
        /// Laid out sequentially like the Win32 device-interface broadcast header: size, device
        /// type, reserved word and class GUID, with Padding in the place of the first name
        /// character.
        /// </summary>
        private struct DeviceBroadcastFilter
        {
            internal int Size;

            internal int DeviceType;

            internal int Reserved;

            internal Guid ClassGuid;

            internal short Padding;
        }
    }
}
