/*
 * Sets up a hidden message window shared by every instance, and turns the Windows messages it
 * receives into events. The window and its owner are static: each new instance takes ownership and
 * points the window's procedure at itself, and only the current owner tears the window and the
 * device registration down. Messages flow from WndProc into SendMessageToHWND. Device-change codes
 * raise DeviceArrived, DeviceRemoved or DeviceRemoveFailed, and focus messages raise
 * InputReceived. When the editor platform is supported, a RawInputReader also feeds InputReceived
 * through OnRawInput.
 */
using System;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.Interfaces;
using Rewired.Platforms;

internal class DeviceManager : IDisposable, IDeviceManager
{
    #region Events

    /// <summary>
    /// Each event wraps a private delegate field, and the handlers are always invoked with null
    /// arguments.
    /// </summary>
    public event Action<EventArgs> DeviceArrived
    {
        add { deviceArrived += value; }
        remove { deviceArrived -= value; }
    }

    public event Action<EventArgs> DeviceRemoved
    {
        add { deviceRemoved += value; }
        remove { deviceRemoved -= value; }
    }

    public event Action<EventArgs> DeviceRemoveFailed
    {
        add { deviceRemoveFailed += value; }
        remove { deviceRemoveFailed -= value; }
    }

    public event Action<RawDevice, RawInputEventArgs> InputReceived
    {
        add { inputReceived += value; }
        remove { inputReceived -= value; }
    }

    #endregion Events

    #region Constants

    private const int WM_SETFOCUS = 0x0007;
    private const int WM_KILLFOCUS = 0x0008;
    private const int WM_DEVICECHANGE = 0x0219;

    private const int DBT_DEVICEARRIVAL = 0x8000;
    private const int DBT_DEVICEREMOVEPENDING = 0x8003;
    private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;

    #endregion Constants

    #region Private Members

    // Events
    private Action<EventArgs> deviceArrived;

    private Action<EventArgs> deviceRemoved;
    private Action<EventArgs> deviceRemoveFailed;
    private Action<RawDevice, RawInputEventArgs> inputReceived;

    // Misc
    private readonly bool platformIsSupported;

    // Message Window
    private IntPtr _hWnd;

    /// <summary>
    /// Static, so every instance reuses one window instead of creating its own.
    /// </summary>
    private static MessageWindow msgWindow;

    // The instance whose window procedure the shared window currently calls.
    private static DeviceManager msgWindowOwner;

    private RawInputReader _rawInputReader;

    private bool disposed;

    #endregion Private Members

    #region Constructor

    public DeviceManager()
    {
        // Decides whether the raw input reader is created and whether Dispose releases the shared
        // window.
        platformIsSupported = ReInput.editorPlatform != EditorPlatform.None;
        try
        {
            // Initialize makes this instance the owner first, so if a later step throws, OnDestroy
            // undoes ownership, registration and the window before the exception is rethrown.
            Initialize();
        }
        catch
        {
            OnDestroy();
            throw;
        }
    }

    #endregion Constructor

    #region Public Methods

    public IntPtr WindowHandle
    {
        get { return _hWnd; }
    }

    public void OnDestroy()
    {
        Dispose();
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    #endregion Public Methods

    ~DeviceManager()
    {
        // The finalizer passes false, but the shared cleanup still runs whenever this instance is
        // the current owner.
        Dispose(false);
    }

    #region Private Functions

    private void Initialize()
    {
        // The window must exist before registration, because notifications are bound to its
        // handle.
        InitializeMessageWindow();
        RegisterForWMDeviceNotification();

        if (platformIsSupported)
        {
            _rawInputReader = new RawInputReader();
            // Raw input events reach OnRawInput, which forwards only WM_KILLFOCUS.
            _rawInputReader.SubscribeToWndProc(OnRawInput, true);
        }
    }

    private void Dispose(bool disposing)
    {
        if (disposed) return;

        // A disposed instance that is no longer the owner leaves the window and its registration
        // alone, because a newer instance is still using them.
        bool isOwner = msgWindowOwner == this;
        if (isOwner) RemoveWMDeviceNotification();
        if (platformIsSupported)
        {
            if (_rawInputReader != null) _rawInputReader.Dispose();
            // The shared window is released only on supported platforms. On unsupported ones,
            // ownership is cleared and the window stays.
            if (isOwner && msgWindow != null)
            {
                msgWindow.Dispose();
                msgWindow = null;
            }
        }
        if (isOwner) msgWindowOwner = null;
        disposed = true;
    }

    private void RegisterForWMDeviceNotification()
    {
        NativeDeviceNotifications.RegisterDeviceNotification(_hWnd);
    }

    private void RemoveWMDeviceNotification()
    {
        NativeDeviceNotifications.UnregisterDeviceNotification();
    }

    private void InitializeMessageWindow()
    {
        // Later instances steal ownership here, so the window's callbacks go to the newest
        // instance.
        msgWindowOwner = this;
        if (msgWindow == null)
        {
            msgWindow = new MessageWindow("RewiredWDMWindow", true, WndProc);
            if (msgWindow.hWnd == IntPtr.Zero) throw new Exception("Error creating window.");
        }
        else
        {
            if (msgWindow.hWnd == IntPtr.Zero) throw new Exception("Message window has invalid handle.");
            // The existing window is kept and its procedure is redirected to this instance.
            msgWindow.SetWndProcSubscriber(WndProc);
        }
        _hWnd = msgWindow.hWnd;
    }

    private void SendMessageToHWND(NativeWindowHandle hwnd, RawDevice o, uint message, IntPtr r)
    {
        if (message == WM_DEVICECHANGE)
        {
            // For WM_DEVICECHANGE, wParam carries the event code. For example, 0x8000 on our own
            // window raises DeviceArrived.
            int code = o.ToInt32();
            // Messages for any window other than the shared one are ignored.
            if (r != _hWnd) return;

            switch (code)
            {
                case DBT_DEVICEARRIVAL:
                    if (deviceArrived != null) deviceArrived(null);
                    break;
                // A pending removal is reported through DeviceRemoveFailed, not DeviceRemoved.
                case DBT_DEVICEREMOVEPENDING:
                    if (deviceRemoveFailed != null) deviceRemoveFailed(null);
                    break;
                case DBT_DEVICEREMOVECOMPLETE:
                    if (deviceRemoved != null) deviceRemoved(null);
                    break;
            }
        }
        else if (message == WM_KILLFOCUS || message == WM_SETFOCUS)
        {
            if (inputReceived != null)
            {
                inputReceived(o, RawInputConverter.ToEventArgs(message));
            }
        }
    }

    private void OnRawInput(NativeWindowHandle hwnd, RawDevice o, uint message, IntPtr wParam)
    {
        if (message == WM_KILLFOCUS && inputReceived != null)
        {
            inputReceived(o, RawInputConverter.ToEventArgs(message));
        }
    }

    private IntPtr WndProc(IntPtr hwnd, uint message, IntPtr wParam, IntPtr lParam)
    {
        // Passes lParam, wParam, the message and the window handle to SendMessageToHWND, and
        // reports every message as handled with zero.
        SendMessageToHWND((NativeWindowHandle)lParam, (RawDevice)wParam, message, hwnd);
        return IntPtr.Zero;
    }

    #endregion Private Functions

    private static class NativeDeviceNotifications
    {
        private const int DBT_DEVTYP_DEVICEINTERFACE = 0x00000005;
        private const int DEVICE_NOTIFY_WINDOW_HANDLE = 0x00000000;

        private static readonly Guid GUID_DEVINTERFACE_USB_DEVICE = new Guid("4D1E55B2-F16F-11CF-88CB-001111000030");

        /// <summary>
        /// Nonzero while a registration is active; it also serves as the guard against registering
        /// twice.
        /// </summary>
        private static IntPtr _deviceNotificationHandle; // WM_DEVICECHANGE
        private static bool registered;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DeviceBroadcastFilter
        {
            internal int Size;
            internal int DeviceType;
            internal int Reserved;
            internal Guid ClassGuid; // will be a Device Interface Class Guid
            internal short NameOffset;
        }

        public static void RegisterDeviceNotification(IntPtr hWnd)
        {
            // The shared window is registered once; a later instance keeps that registration, so
            // each notice arrives once.
            if (_deviceNotificationHandle != IntPtr.Zero) return;
            DeviceBroadcastFilter devBroadcastDeviceInterface = new DeviceBroadcastFilter();
            devBroadcastDeviceInterface.DeviceType = DBT_DEVTYP_DEVICEINTERFACE;
            devBroadcastDeviceInterface.Reserved = 0;
            devBroadcastDeviceInterface.ClassGuid = GUID_DEVINTERFACE_USB_DEVICE;
            devBroadcastDeviceInterface.NameOffset = 0;

            // Size must be set before StructureToPtr copies the struct, so the native filter
            // carries its own marshalled length, padding included.
            devBroadcastDeviceInterface.Size = Marshal.SizeOf(devBroadcastDeviceInterface);

            // The filter is copied into unmanaged memory because the native call takes a pointer
            // to it.
            IntPtr devBroadcastDeviceInterfaceBuffer = Marshal.AllocHGlobal(devBroadcastDeviceInterface.Size);
            Marshal.StructureToPtr(devBroadcastDeviceInterface, devBroadcastDeviceInterfaceBuffer, true);

            // DEVICE_NOTIFY_WINDOW_HANDLE makes Windows deliver WM_DEVICECHANGE to hWnd for
            // interfaces of the class GUID given in the filter.
            _deviceNotificationHandle = RegisterDeviceNotification(hWnd, devBroadcastDeviceInterfaceBuffer, DEVICE_NOTIFY_WINDOW_HANDLE);
            registered = true;
        }

        public static void UnregisterDeviceNotification()
        {
            // Calling this without an active registration does nothing.
            if (_deviceNotificationHandle == IntPtr.Zero) return;

            UnregisterDeviceNotification(_deviceNotificationHandle);
            // Clearing the handle lets a later RegisterDeviceNotification call register again.
            _deviceNotificationHandle = IntPtr.Zero;
            registered = false;
        }

        [DllImport("user32.dll", EntryPoint = "RegisterDeviceNotification", SetLastError = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr RegisterDeviceNotification(IntPtr hRecipient, IntPtr notificationFilter, int flags);

        [DllImport("user32.dll", EntryPoint = "UnregisterDeviceNotification", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern bool UnregisterDeviceNotification(IntPtr handle);
    }
}
