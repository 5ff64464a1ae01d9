/*
 * Watches for input device changes through one native window shared by all instances, whose window
 * procedure is pointed at the most recently initialized instance. That window is registered for
 * device-interface notifications, and device-change messages are turned into arrival,
 * pending-removal and removal events, while two other message codes are forwarded as device
 * messages. In the editor a raw input handler also feeds device messages. The registration is
 * reference counted in a nested static class, and each instance releases its share once, on
 * dispose or finalization.
 */
using UnityEngine;
using System;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.Interfaces;
using Rewired.Utils.Interfaces;

internal class DeviceWindowMonitor: IDeviceManager, IDisposable
{
    private const int WM_DEVICECHANGE = 0x0219;

    private const int DBT_DEVICEARRIVAL = 0x8000; // system detected a new device
    private const int DBT_DEVICEREMOVEPENDING = 0x8003; // device is about to be removed
    private const int DBT_DEVICEREMOVECOMPLETE = 0x8004; // device is gone

    private const int DBT_DEVNODES_CHANGED = 0x0007; // device tree changed message (for WM_DEVICECHANGE)

    private const uint WINUSB_UUID = 255;

    /// <summary>
    /// Each public event wraps a private delegate field; handlers are raised only after a null
    /// check, and the three EventArgs events are always raised with null arguments.
    /// </summary>
    public event Action<EventArgs> DeviceArrived {
        add { _deviceArrived += value; }
        remove { _deviceArrived -= value; }
    }
    private Action<EventArgs> _deviceArrived;

    public event Action<EventArgs> DeviceRemoved {
        add { _deviceRemoved += value; }
        remove { _deviceRemoved -= value; }
    }
    private Action<EventArgs> _deviceRemoved;

    public event Action<EventArgs> ConfigurationChanged {
        add { _configurationChanged += value; }
        remove { _configurationChanged -= value; }
    }
    private Action<EventArgs> _configurationChanged;

    public event Action<InputDeviceInfo, DeviceMessageKind> DeviceMessageReceived {
        add { _deviceMessageReceived += value; }
        remove { _deviceMessageReceived -= value; }
    }
    private Action<InputDeviceInfo, DeviceMessageKind> _deviceMessageReceived;

    public IntPtr WindowHandle {
        get { return wnd_windowHandle; }
    }
    /// <summary>
    /// Cached copy of the shared window's handle, also used to reject device-change messages
    /// addressed to any other window.
    /// </summary>
    private IntPtr wnd_windowHandle;
    /// <summary>
    /// Static, so every instance uses the same window; the editor teardown path disposes and clears
    /// it.
    /// </summary>
    private static NativeWindow wnd_listener;

    private RawInputHandler dn_listener;
    private RawInputHandler rawInputHandler;
    /// <summary>
    /// Makes teardown idempotent: a second or later Dispose returns immediately.
    /// </summary>
    private bool disposed;
    /// <summary>
    /// True once this instance has counted itself into the shared registration, so it gives up its
    /// share at most once.
    /// </summary>
    private bool holdsRegistration;
    /// <summary>
    /// Chooses between the editor and player teardown paths and decides whether a raw input handler
    /// is created.
    /// </summary>
    private readonly bool isEditor;

    #region Init

    public DeviceWindowMonitor() {

        isEditor = ReInput.editorPlatform != Rewired.Platforms.EditorPlatform.None;

        // If setup throws partway, teardown releases whatever registration was already taken
        // before the exception is rethrown to the caller.
        try {
            Initialize();
        } catch {
            OnDestroy();
            throw;
        }
    }

    #endregion

    #region Functions

    public void OnDestroy() {
        Dispose();
    }

    private void LoadNativeWindow() {

        // The first instance creates the window; later ones reuse it and point its window
        // procedure at themselves, so only the latest instance receives its messages.
        if(wnd_listener == null) {
            wnd_listener = new NativeWindow("RewiredWDMWindow", true, WndProc);

            if(wnd_listener.WindowHandle == IntPtr.Zero) throw new Exception("Error creating window.");
        } else {
            if(wnd_listener.WindowHandle == IntPtr.Zero) throw new Exception("Message window has invalid handle.");
            wnd_listener.SetCustomWndProc(WndProc);
        }
        wnd_windowHandle = wnd_listener.WindowHandle;
    }

    /// <summary>
    /// Every message is passed on with wParam as device info and lParam as raw input handle, and
    /// zero is returned whatever the message.
    /// </summary>
    IntPtr WndProc(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam) {
        OnWindowMessage((RawInputHandle)lParam, (InputDeviceInfo)wParam, msg, hwnd);
        return IntPtr.Zero;
    }

    void OnWindowMessage(RawInputHandle rawInputHandle, InputDeviceInfo deviceInfo, uint msg, IntPtr hWnd) {

        // device change message
        if(msg == WM_DEVICECHANGE) {
            // For device-change messages wParam carries the event type, e.g. 0x8000 maps to
            // DeviceArrived; types not listed in the switch are ignored.
            int eventType = deviceInfo.ToInt32();
            if(hWnd != wnd_windowHandle) return;
            if(eventType == DBT_DEVNODES_CHANGED) return; // device tree changed (for WM_DEVICECHANGE)

            switch(eventType) {
                case DBT_DEVICEARRIVAL: // device detected
                if(_deviceArrived != null) _deviceArrived(null);
                break;

                case DBT_DEVICEREMOVEPENDING: // device about to be removed
                if(_configurationChanged != null) _configurationChanged(null);
                break;

                case DBT_DEVICEREMOVECOMPLETE: // device gone
                if(_deviceRemoved != null) _deviceRemoved(null);
                break;
            }
            // Returning here keeps device-change messages from reaching the forwarding below.
            return;
        }

        // Only these two message codes are forwarded, each converted to a message kind first.
        if(msg == 8u || msg == 7u) {
            if(_deviceMessageReceived != null) _deviceMessageReceived(deviceInfo, DeviceMessageConverter.ToMessageKind(msg));
        }
    }

    void OnRawInputMessage(RawInputHandle rawInputHandle, InputDeviceInfo deviceInfo, uint msg, IntPtr hWnd) {
        // The raw input path forwards only code 8, not 7.
        if(msg == 8u && _deviceMessageReceived != null) {
            _deviceMessageReceived(deviceInfo, DeviceMessageConverter.ToMessageKind(msg));
        }
    }

    private void Initialize() {

        // The window must exist first, since its handle is the recipient passed to the
        // notification registration.
        LoadNativeWindow();
        StartListeningDeviceNotifications();

        if(isEditor) {
            rawInputHandler = new RawInputHandler();
            rawInputHandler.Initialize(new Action<RawInputHandle, InputDeviceInfo, uint, IntPtr>(OnRawInputMessage), true);
        }
    }

    public void Dispose() {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    private void Dispose(bool disposing) {
        if(disposed) return;
        // In the editor the shared static window is destroyed and cleared once no instance holds
        // the registration, so the next instance creates a fresh one.
        if(isEditor) {
            StopListeningDeviceNotifications();
            if(rawInputHandler != null) rawInputHandler.Dispose();
            // IsRegistered turns false only once the shared count reaches zero, so the window
            // survives while another instance still holds the registration.
            if(wnd_listener != null && !DeviceNotificationNative.IsRegistered) {
                wnd_listener.Dispose();
                wnd_listener = null;
            }
        } else {
            StopListeningDeviceNotifications();
            if(dn_listener != null) dn_listener.Dispose();
        }
        disposed = true;
    }

    #endregion

    #region DeviceNotifications

    /// <summary>
    /// Runs the same teardown if Dispose was never called; Dispose suppresses this finalizer.
    /// </summary>
    ~DeviceWindowMonitor() {
        Dispose(false);
    }

    void StartListeningDeviceNotifications() {
        DeviceNotificationNative.StartDeviceNotifications(wnd_windowHandle);
        holdsRegistration = true;
    }

    void StopListeningDeviceNotifications() {
        // Clearing the flag before stopping ensures one decrement per instance. Trace: A starts
        // (count 1), B starts (count 2), A stops (count 1, still registered), B stops (count 0,
        // unregistered).
        if(!holdsRegistration) return;
        holdsRegistration = false;
        DeviceNotificationNative.StopDeviceNotifications();
    }

    private static class DeviceNotificationNative
    {
        #region Constants

        /// <summary>HID GUID</summary>
        static readonly Guid HIDGuid = new Guid("4D1E55B2-F16F-11CF-88CB-001111000030");

        const int DBT_DEVTYP_DEVICEINTERFACE = 5;
        const int DEVICE_NOTIFY_WINDOW_HANDLE = 0x00;

        #endregion

        #region Winapi

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr RegisterDeviceNotification(IntPtr recipient, IntPtr filter, int flags);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        static extern bool UnregisterDeviceNotification(IntPtr device);

        #endregion

        /// <summary>
        /// Static handle shared by every instance; zero means no registration is held.
        /// </summary>
        static IntPtr dn_deviceNotificationHandle;

        static bool notificationsRegistered = false;

        static int registrationCount;

        public static bool IsRegistered { get { return dn_deviceNotificationHandle != IntPtr.Zero; } }

        /// <summary>
        /// Sequential layout keeps the fields in the order the native filter structure expects when
        /// marshaled.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct DeviceInterfaceFilter
        {
            internal int Size;
            internal int DeviceType;
            internal int Reserved;
            internal Guid ClassGuid;
            internal short Flags;
        }

        public static void StartDeviceNotifications(IntPtr windowHandle) {

            // A later instance shares the registration already held; the last one to unregister
            // releases it.
            if(dn_deviceNotificationHandle != IntPtr.Zero) {
                registrationCount++;
                return;
            }

            var notificationFilter = new DeviceInterfaceFilter {
                DeviceType = DBT_DEVTYP_DEVICEINTERFACE,
                Reserved = 0,
                ClassGuid = HIDGuid,
                Flags = 0
            };

            // Size must be the marshaled byte size of the struct itself, so it is filled in after
            // the struct is built.
            notificationFilter.Size = Marshal.SizeOf(notificationFilter);

            IntPtr nfPtr = Marshal.AllocHGlobal(notificationFilter.Size);
            Marshal.StructureToPtr(notificationFilter, nfPtr, true);

            // If registration fails the handle stays zero and the count is not set, so a later
            // Start tries again and Stop returns early.
            dn_deviceNotificationHandle = RegisterDeviceNotification(windowHandle, nfPtr, DEVICE_NOTIFY_WINDOW_HANDLE);
            notificationsRegistered = true;
            if(dn_deviceNotificationHandle != IntPtr.Zero) registrationCount = 1;
        }

        public static void StopDeviceNotifications() {

            if(dn_deviceNotificationHandle == IntPtr.Zero) {
                return;
            }
            // Pre-decrement: only the holder that brings the count to zero goes on to unregister.
            if(--registrationCount > 0) {
                return;
            }

            // Unregister Notifications
            UnregisterDeviceNotification(dn_deviceNotificationHandle);
            // Clearing the handle makes IsRegistered report false and lets the next Start register
            // afresh.
            dn_deviceNotificationHandle = IntPtr.Zero;
            notificationsRegistered = false;
        }
    }
    #endregion
}
