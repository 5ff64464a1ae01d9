/*
 * Watches for device change messages through one hidden window shared by all instances, and turns
 * those messages into events. Construction creates or reuses the window, points its procedure at
 * this instance, and registers for device-interface notifications through a static,
 * reference-counted registrar. In the editor it also starts a worker that forwards message 8 as
 * MessageReceived. WndProc unpacks each message for ProcessMessage, which raises DeviceArrived,
 * DeviceRemovePending or DeviceRemoved for WM_DEVICECHANGE, and MessageReceived for messages 7 and
 * 8. Dispose, OnDestroy and the finalizer share one run-once cleanup that gives up this instance's
 * share of the registration.
 */
#pragma warning disable 168
#pragma warning disable 219
using System;
using System.Runtime.InteropServices;
using Rewired.Interfaces;

internal class RawInputDeviceManager : System.IDisposable, IDeviceManager
{
    private const int DBT_DEVICEREMOVEPENDING = 0x8003;
    private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
    private const int DBT_DEVICEARRIVAL = 0x8000;
    private const int DBT_DEVNODES_CHANGED = 0x0007;
    private const int WM_DEVICECHANGE = 0x0219;
    private const int MessageMask = 0xFF;

    /// <summary>
    /// Makes the cleanup run only once, so the shared registration count is never decremented twice
    /// by the same instance.
    /// </summary>
    private bool disposed;
    /// <summary>
    /// True only between RegisterNotification and the first UnregisterNotification, so each
    /// instance releases at most one share of the registrar's count.
    /// </summary>
    private bool holdsRegistration;
    /// <summary>
    /// Set once in the constructor when the editor platform is anything but None; it selects the
    /// worker and the window cleanup path.
    /// </summary>
    private readonly bool isEditor;

    private System.Action<System.EventArgs> deviceArrived;
    private System.Action<System.EventArgs> deviceRemoved;
    private System.Action<System.EventArgs> deviceRemovePending;

    private System.Action<MessageSource, RawEventArgs> messageReceived;
    #region Statics
    /// <summary>
    /// Static, so every instance uses one window; each new instance rebinds the window procedure to
    /// itself.
    /// </summary>
    private static HiddenWindow messageWindow;
    #endregion
    /// <summary>
    /// Copy of the shared window's handle; ProcessMessage drops device-change messages addressed to
    /// any other handle.
    /// </summary>
    private nint windowHandle;
    private MessageWorker messageWorker;
    private MessageWorker runtimeWorker;

    #region Constructors

    public RawInputDeviceManager()
    {
        isEditor = Rewired.ReInput.editorPlatform != Rewired.Platforms.EditorPlatform.None;
        // If Initialize throws partway, OnDestroy releases any registration already taken and
        // marks the instance disposed before the exception is rethrown.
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

    #endregion Constructors

    #region Methods

    public void OnDestroy()
    {
        Dispose(true);

        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Runs only when neither OnDestroy nor Dispose was called, because both suppress finalization.
    /// </summary>
    ~RawInputDeviceManager()
    {
        Dispose(false);
    }

    private void Dispose(bool isUserDisposing)
    {
        if (disposed) return;

        if (isEditor)
        {
            // Unregistering first matters: IsRegistered is checked below, so the window survives
            // only while another instance still holds a share.
            UnregisterNotification();

            if (messageWorker != null)
            {
                messageWorker.Dispose();
            }

            // The shared window is disposed once no instance holds the registration.
            if (messageWindow != null && !DeviceNotificationRegistrar.IsRegistered)
            {
                messageWindow.Dispose();
                messageWindow = null;
            }
        }
        else
        {
            UnregisterNotification();

            if (runtimeWorker != null)
            {
                runtimeWorker.Dispose();
            }
        }

        disposed = true;
    }


    public nint WindowHandle { get { return windowHandle; } }

    #region Message Window

    /// <summary>
    /// The window must exist before registration, because RegisterNotification passes windowHandle
    /// to the registrar; exceptions from either step reach the constructor.
    /// </summary>
    private void Initialize()
    {
        // Create the invisible window
        CreateWindow();
        // Register for device change notifications
        RegisterNotification();

        if (isEditor)
        {
            // In the editor, messages are received through a worker
            messageWorker = new MessageWorker();
            messageWorker.Start(new System.Action<WindowContext, MessageSource, uint, nint>(OnWorkerMessage), true);
        }
    }

    public void Dispose()
    {
        Dispose(true);

        GC.SuppressFinalize(this);
    }


    /// <summary>
    /// The flag is set after the registrar call, which either takes a new native handle or only
    /// counts another user of the existing one.
    /// </summary>
    private void RegisterNotification()
    {
        DeviceNotificationRegistrar.RegisterNotification(windowHandle);
        holdsRegistration = true;
    }

    /// <summary>
    /// Unregister destination window
    /// </summary>
    private void UnregisterNotification()
    {
        if (!holdsRegistration)
        {
            return;
        }
        // Cleared before the registrar call, so a second call for this instance returns at once.
        holdsRegistration = false;
        DeviceNotificationRegistrar.UnregisterNotification();
    }

    private void ProcessMessage(WindowContext context, MessageSource source, uint message, nint hWnd)
    {
        if (message == WM_DEVICECHANGE)
        {
            int eventType = source.GetEventType();

            // The event type is read first, but only messages addressed to this instance's window
            // go on to raise events.
            if (hWnd != windowHandle) return;

            switch (eventType)
            {
                // Recognised but raises nothing; event types not listed are ignored in the same
                // way.
                case DBT_DEVNODES_CHANGED:
                    break;
                case DBT_DEVICEARRIVAL:
                    if (deviceArrived != null)
                    {
                        // Handlers receive null rather than an EventArgs instance.
                        deviceArrived(null);
                    }
                    break;
                case DBT_DEVICEREMOVEPENDING:
                    if (deviceRemovePending != null)
                    {
                        deviceRemovePending(null);
                    }
                    break;
                case DBT_DEVICEREMOVECOMPLETE:
                    if (deviceRemoved != null)
                    {
                        deviceRemoved(null);
                    }
                    break;
            }
            // WM_DEVICECHANGE never falls through to the forwarding check below.
            return;
        }

        // Only messages 7 and 8 are forwarded, with arguments built from the message number; all
        // others are dropped.
        if (message == 8u || message == 7u)
        {
            if (messageReceived != null)
            {
                messageReceived(source, RawEventArgsFactory.Create(message));
            }
        }
    }

    // Called back by the message worker
    private void OnWorkerMessage(WindowContext context, MessageSource source, uint message, nint hWnd)
    {
        // The worker path forwards only message 8, whereas ProcessMessage forwards both 7 and 8.
        if (message == 8u && messageReceived != null)
        {
            messageReceived(source, RawEventArgsFactory.Create(message));
        }
    }

    /// <summary>
    /// Example: the first manager finds no window and creates one; a second manager takes the else
    /// branch, keeps the same handle and rebinds WndProc, so later window messages reach only the
    /// second instance's handlers. A zero handle throws in either branch.
    /// </summary>
    private void CreateWindow()
    {
        if (messageWindow == null)
        {
            messageWindow = new HiddenWindow("RewiredWDMWindow", true, new HiddenWindow.WindowProcedure(WndProc));
            if (messageWindow.Handle == System.IntPtr.Zero)
                throw new System.Exception("Error creating window.");
        }
        else
        {
            if (messageWindow.Handle == System.IntPtr.Zero)
                throw new System.Exception("Message window has invalid handle.");
            messageWindow.SetWindowProcedure(new HiddenWindow.WindowProcedure(WndProc));
        }

        windowHandle = messageWindow.Handle;
    }

    /// <summary>
    /// wParam becomes the MessageSource and lParam the WindowContext; zero is returned for every
    /// message.
    /// </summary>
    private nint WndProc(nint hWnd, uint message, nint wParam, nint lParam)
    {
        ProcessMessage((WindowContext)lParam, (MessageSource)wParam, message, hWnd);
        return System.IntPtr.Zero;
    }

    #endregion

    /// <summary>
    /// Handlers are combined without locking, and the same pattern is used by the other three
    /// events.
    /// </summary>
    public event System.Action<System.EventArgs> DeviceArrived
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

    public event System.Action<System.EventArgs> DeviceRemoved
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

    public event System.Action<System.EventArgs> DeviceRemovePending
    {
        add
        {
            deviceRemovePending += value;
        }
        remove
        {
            deviceRemovePending -= value;
        }
    }
    public event System.Action<MessageSource, RawEventArgs> MessageReceived
    {
        add
        {
            messageReceived += value;
        }
        remove
        {
            messageReceived -= value;
        }
    }

    #endregion

    #region Definitions

    // WIN32 Structs / Interfaces

    private static class DeviceNotificationRegistrar
    {
        #region Fields
        // Win32 Constants
        private const int DBT_DEVTYP_DEVICEINTERFACE = 0x00000005;

        /// <summary>
        /// Zero tells RegisterDeviceNotification that the recipient is a window handle.
        /// </summary>
        private const int DEVICE_NOTIFY_WINDOW_HANDLE = 0x00000000;  // window handle

        /// <summary>
        /// This handle is shared by every instance. A later registration shares it, and the last
        /// one to unregister releases it.
        /// </summary>
        private static nint notificationHandle;
        private static bool isRegistered;
        /// <summary>
        /// Number of instances sharing notificationHandle.
        /// </summary>
        private static int registrationCount;

        /// <summary>
        /// Derived from the native handle, not from the isRegistered field.
        /// </summary>
        public static bool IsRegistered
        {
            get
            {
                return notificationHandle != System.IntPtr.Zero;
            }
        }
        #endregion

        // http://msdn.microsoft.com/en-us/library/windows/desktop/aa363244(v=vs.85).aspx
        [DllImport("user32.dll", EntryPoint = "RegisterDeviceNotification", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern nint RegisterDeviceNotification(nint recipient, nint notificationFilter, int flags);

        // http://msdn.microsoft.com/en-us/library/windows/desktop/aa363431(v=vs.85).aspx
        [DllImport("user32.dll", EntryPoint = "UnregisterDeviceNotification", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern bool UnregisterDeviceNotification(nint handle);


        // Static Methods
        public static void RegisterNotification(nint windowHandle)
        {
            // Example: the first register gets a handle and sets the count to 1, and a second
            // raises it to 2. The first unregister drops it to 1 and returns, and the second drops
            // it to 0 and releases the handle.
            if (notificationHandle != System.IntPtr.Zero)
            {
                registrationCount++;
                return;
            }

            DeviceInterfaceHeader header;
            System.IntPtr buffer;
            DeviceInterfaceHeader filter;

            filter = default(DeviceInterfaceHeader);
            // Type and class of the device to be monitored
            filter.DeviceType = DBT_DEVTYP_DEVICEINTERFACE;
            filter.Reserved = 0;
            filter.ClassGuid = HidInterfaceGuid;
            filter.Name = 0;

            // Marshal data from a managed object to an unmanaged block of memory.
            header = filter;
            // DataSize is the marshalled size of the struct, so the native side knows how many
            // bytes to read.
            header.DataSize = System.Runtime.InteropServices.Marshal.SizeOf((object)header);
            buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(header.DataSize);
            System.Runtime.InteropServices.Marshal.StructureToPtr((object)header, buffer, true);

            notificationHandle = RegisterDeviceNotification(windowHandle, buffer, DEVICE_NOTIFY_WINDOW_HANDLE);

            isRegistered = true;
            // The count starts at 1 only when a handle came back; on zero, the next registration
            // tries the native call again.
            if (notificationHandle != System.IntPtr.Zero)
            {
                registrationCount = 1;
            }
        }

        public static void UnregisterNotification()
        {
            if (notificationHandle == System.IntPtr.Zero)
            {
                return;
            }
            // Pre-decrement: the native handle is released only when the last share is returned.
            if (--registrationCount > 0)
            {
                return;
            }

            UnregisterDeviceNotification(notificationHandle);
            notificationHandle = System.IntPtr.Zero;

            isRegistered = false;
        }

        #region Statics
        /// <summary>HID device interface class GUID</summary>
        private static readonly System.Guid HidInterfaceGuid = new System.Guid("4D1E55B2-F16F-11CF-88CB-001111000030");
        #endregion

        #region WIN32 Structs / Interfaces
        /// <summary>
        /// Marshalled with StructureToPtr in declaration order, so the field order must match the
        /// header layout that the native call reads.
        /// </summary>
        private struct DeviceInterfaceHeader
        {
            internal int DataSize;        // Size of this structure, in bytes
            internal int DeviceType;      // DBT_DEVTYP_DEVICEINTERFACE constant
            internal int Reserved;
            internal System.Guid ClassGuid;   // Device interface class
            internal short Name;
        }
        #endregion
    }

    #endregion
}
#pragma warning restore 168
#pragma warning restore 219
