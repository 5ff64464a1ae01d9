/*
 * Turns Windows device-change messages sent to a hidden message window into .NET events for device
 * arrival, removal, failed removal queries and raw-input device changes. Construction first
 * creates or reuses a static MessageWindow, then registers that window for device-interface
 * notifications. WindowProc forwards each window message to OnDeviceMessage, which picks the event
 * from the message and its wParam. The native registration and the window are static and shared by
 * all instances, and a counter decides when the registration is released. In the editor a
 * NotificationSource also feeds OnEditorDeviceMessage.
 */
#pragma warning disable 0649 // Field is never assigned to

using System;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.Interfaces;
using Rewired.Platforms;

internal class DeviceNotificationListener : IDisposable, IDeviceManager {
    private Action<EventArgs> deviceArrived;
    public event Action<EventArgs> DeviceArrived {
        add {
            deviceArrived += value;
        }
        remove {
            deviceArrived -= value;
        }
    }
    private Action<EventArgs> deviceRemoved;
    public event Action<EventArgs> DeviceRemoved {
        add {
            deviceRemoved += value;
        }
        remove {
            deviceRemoved -= value;
        }
    }
    private Action<EventArgs> queryRemoveFailed;
    public event Action<EventArgs> QueryRemoveFailed {
        add {
            queryRemoveFailed += value;
        }
        remove {
            queryRemoveFailed -= value;
        }
    }
    private Action<RawInputDevice, RawInputEventArgs> deviceChanged;
    public event Action<RawInputDevice, RawInputEventArgs> DeviceChanged {
        add {
            deviceChanged += value;
        }
        remove {
            deviceChanged -= value;
        }
    }

    /// <summary>
    /// Holds one process-wide notification handle shared by every listener. registrationCount
    /// tracks how many listeners hold it, so the first registration calls
    /// RegisterDeviceNotification and only the last unregistration releases the handle.
    /// </summary>
    private static class NativeMethods {

        #region Import

        [DllImport("user32.dll", EntryPoint = "RegisterDeviceNotification", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr RegisterDeviceNotification(System.IntPtr recipient, System.IntPtr notificationFilter, int flags);

        [DllImport("user32.dll", EntryPoint = "UnregisterDeviceNotification", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern bool UnregisterDeviceNotification(System.IntPtr handle);

        #endregion

        #region Definitions

        /// <summary>
        /// Laid out for marshalling as the device-interface broadcast filter that
        /// RegisterDeviceNotification reads. The field order and types decide the bytes passed to
        /// the native call.
        /// </summary>
        private struct DeviceBroadcastFilter {
            internal int Size;
            internal int DeviceType;
            internal int Reserved;
            internal System.Guid ClassGuid;
            internal short Name;
        }

        #endregion

        private const int DeviceTypeDeviceInterface = 5;

        private const int DeviceNotifyWindowHandle = 0;

        private static readonly Guid HidInterfaceGuid = new Guid(0x4d1e55b2, 0xf16f, 0x11cf, 0x88, 0xcb, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30);

        private static nint notificationHandle;
        private static bool isRegistered;
        private static int registrationCount;

        public static bool IsRegistered {
            get {
                return notificationHandle != System.IntPtr.Zero;
            }
        }

        public static void RegisterNotification(nint windowHandle) {

            // A later listener shares the registration already held; the last one to unregister
            // releases it.
            if (notificationHandle != System.IntPtr.Zero) {
                registrationCount++;
                return;
            }

            DeviceBroadcastFilter filter;
            System.IntPtr intPtr;

            // DeviceType 5 equals DeviceTypeDeviceInterface, so the filter asks for notifications
            // about interfaces of the class in ClassGuid.
            filter = new DeviceBroadcastFilter { DeviceType = 5, Reserved = 0, ClassGuid = HidInterfaceGuid, Name = 0 };
            // Size must be set after the struct is built, because Marshal.SizeOf measures the
            // whole struct, and the native call reads this field to learn the filter's length.
            filter.Size = Marshal.SizeOf(filter);
            intPtr = Marshal.AllocHGlobal(filter.Size);

            Marshal.StructureToPtr(filter, intPtr, true);

            // Flags 0 equals DeviceNotifyWindowHandle, which means the recipient is a window
            // handle. Notifications then arrive as messages to that window.
            notificationHandle = RegisterDeviceNotification(windowHandle, intPtr, 0);

            isRegistered = true;
            if (notificationHandle != System.IntPtr.Zero) {
                // If the call failed, the handle stays zero, and the next RegisterNotification
                // tries the native call again instead of counting.
                registrationCount = 1;
            }
        }

        /// <summary>
        /// Does nothing when no handle was obtained, or while another listener still shares it. The
        /// handle is cleared afterwards, so it is not passed to UnregisterDeviceNotification again.
        /// </summary>
        public static void UnregisterNotification() {

            if (notificationHandle == System.IntPtr.Zero) {
                return;
            }
            // Example with two listeners: the first registration sets the count to 1 and the
            // second raises it to 2. The first unregistration lowers it to 1 and returns here. The
            // second lowers it to 0 and releases the handle.
            if (--registrationCount > 0) {
                return;
            }

            UnregisterDeviceNotification(notificationHandle);
            notificationHandle = System.IntPtr.Zero;

            isRegistered = false;
        }
    }

    #region Constructors

    public DeviceNotificationListener() {
        // isEditor is set before Initialize because Initialize and Dispose branch on it.
        isEditor = !(ReInput.editorPlatform == EditorPlatform.None);
        try {
            Initialize();
        } catch {
            // Releases whatever Initialize had already set up before it threw, such as the
            // registration. The bare throw then passes on the original exception.
            OnDestroy();
            throw;
        }
    }

    public void OnDestroy() {
        Dispose();
    }

    /// <summary>
    /// The window must exist first, because RegisterNotification passes windowHandle as the
    /// recipient of the notifications.
    /// </summary>
    private void Initialize() {
        CreateWindow();
        RegisterNotification();
        if (isEditor) {
            editorNotificationSource = new NotificationSource();
            editorNotificationSource.Subscribe(OnEditorDeviceMessage, true);
        }

    }

    public void Dispose() {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    ~DeviceNotificationListener() {
        Dispose(false);
    }

    /// <summary>
    /// The disposed flag makes repeated Dispose calls, and the finalizer after an explicit Dispose,
    /// do nothing.
    /// </summary>
    private void Dispose(bool disposing) {
        if (disposed) {
            return;
        }
        // In the editor the shared message window is disposed and cleared once no listener holds
        // the registration. Outside the editor it is kept, and a later instance reuses it in
        // CreateWindow.
        if (isEditor) {
            UnregisterNotification();
            if (editorNotificationSource != null) {
                editorNotificationSource.Dispose();
            }
            if (messageWindow != null && !DeviceNotificationListener.NativeMethods.IsRegistered) {
                messageWindow.Dispose();
                messageWindow = null;
            }
        } else {
            UnregisterNotification();
            if (notificationSource != null) {
                notificationSource.Dispose();
            }
        }
        disposed = true;
    }

    #endregion

    /// <summary>
    /// holdsRegistration records that this instance has added one to the shared count, even when no
    /// handle was obtained.
    /// </summary>
    private void RegisterNotification() {
        DeviceNotificationListener.NativeMethods.RegisterNotification(windowHandle);
        holdsRegistration = true;
    }

    private void UnregisterNotification() {
        // Clearing the flag first means each instance gives back its share of the shared count at
        // most once.
        if (!holdsRegistration) {
            return;
        }
        holdsRegistration = false;
        DeviceNotificationListener.NativeMethods.UnregisterNotification();
    }

    /// <summary>
    /// wParam arrives as device. For WmDeviceChange, its integer value is the event type.
    /// </summary>
    private void OnDeviceMessage(WindowMessageContext context, RawInputDevice device, uint message, nint hwnd) {
        int eventType = default;
        Action<EventArgs> handler = default;
        // 537 equals WmDeviceChange. Messages for any other window handle are ignored.
        if (message == 537u) {
            eventType = device.ToInt32();
            if (hwnd != windowHandle) {
                return;
            }
            switch (eventType) {
                // 32768, 32771 and 32772 equal DbtDeviceArrival, DbtDeviceQueryRemoveFailed and
                // DbtDeviceRemoveComplete. Each case raises its event with null arguments, and
                // other event types raise nothing.
                case 32768:
                    handler = this.deviceArrived;
                    if (handler != null) {
                        handler(null);
                    }
                    return;
                case 32771: {
                        Action<EventArgs> callback = this.queryRemoveFailed;
                        if (callback != null) {
                            callback(null);
                        }
                        return;
                    }
                case 32772: {
                        Action<EventArgs> callback = this.deviceRemoved;
                        if (callback != null) {
                            callback(null);
                            return;
                        }
                        break;
                    }
            }
        } else if (message == 8u || message == 7u) {
            Action<RawInputDevice, RawInputEventArgs> changed = this.deviceChanged;
            if (changed != null) {
                changed(device, DeviceEventMapper.GetEventArgs(message));
            }
        }
    }

    /// <summary>
    /// Only message 8 is forwarded here, and it goes to the same DeviceChanged event that
    /// OnDeviceMessage raises.
    /// </summary>
    private void OnEditorDeviceMessage(WindowMessageContext context, RawInputDevice device, uint message, nint hwnd) {
        if (message == 8u) {
            Action<RawInputDevice, RawInputEventArgs> changed = this.deviceChanged;
            if (changed != null) {
                changed(device, DeviceEventMapper.GetEventArgs(message));
            }
        }
    }

    /// <summary>
    /// messageWindow is static, so a later instance reuses the existing window. It also rebinds the
    /// window procedure, so messages reach this instance rather than the previous one.
    /// </summary>
    private void CreateWindow() {
        if (messageWindow == null) {
            messageWindow = new MessageWindow("RewiredWDMWindow", true, WindowProc);
            if (messageWindow.WindowHandle == System.IntPtr.Zero) {
                throw new System.Exception("Error creating window.");
            }
        } else {
            if (messageWindow.WindowHandle == System.IntPtr.Zero) {
                throw new System.Exception("Message window has invalid handle.");
            }
            messageWindow.SetWindowProcHandler(WindowProc);
        }
        // The handle is cached so OnDeviceMessage can check that a WmDeviceChange message is
        // addressed to this window.
        windowHandle = messageWindow.WindowHandle;
    }

    /// <summary>
    /// Every message is forwarded, with lParam as the context and wParam as the device, and zero is
    /// returned whatever the message was.
    /// </summary>
    private nint WindowProc(nint hwnd, uint message, nint wParam, nint lParam) {
        OnDeviceMessage((WindowMessageContext)lParam, (RawInputDevice)wParam, message, hwnd);
        return System.IntPtr.Zero;
    }


    #region Constants

    private const int DbtDeviceQueryRemoveFailed = 32771;

    private const int DbtDeviceRemoveComplete = 32772;

    private const int DbtDeviceArrival = 32768;

    private const int DbtDevNodesChanged = 7;

    private const int WmDeviceChange = 537;

    private const int ReservedValue = 255;

    #endregion

    private System.IntPtr windowHandle;

    public nint WindowHandle {
        get {
            return windowHandle;
        }
    }

    private NotificationSource notificationSource;

    private readonly bool isEditor;

    /// <summary>
    /// Static so the window outlives a single listener. In the editor, Dispose frees it only once
    /// the shared registration is gone.
    /// </summary>
    private static MessageWindow messageWindow;

    private NotificationSource editorNotificationSource;

    private bool disposed;

    private bool holdsRegistration;
}
