/*
 * Raises managed events when Windows reports device arrival or removal, or a focus change, by
 * listening on a hidden message window. The window and the HID device-interface registration are
 * both static and shared, so several notifiers reuse one window and one registration, with a
 * reference count deciding when the registration is released. The constructor creates or reuses
 * the window first, then registers for notifications with its handle, and in the editor also
 * installs a keyboard hook. Incoming messages pass through Win32Callback into OnWinMessage, which
 * filters by message and window handle before invoking the subscribed delegates.
 */
using System;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.Platforms;

/// <summary>
/// Receives device change and focus messages through a hidden message window.
/// </summary>
internal class DeviceNotifier : IDisposable {

    /// <summary>
    /// Backing delegates for the explicit event accessors below; they are raised directly from the
    /// message handlers.
    /// </summary>
    private Action<EventArgs> DeviceArrivedEvent;
    private Action<EventArgs> DeviceRemoveCompleteEvent;
    private Action<NativePointer, DeviceChangeEventArgs> DeviceNotifiedEvent;

    /// <summary>
    /// The handle of the message window.
    /// </summary>
    public IntPtr WindowHandle {
        get; private set;
    }

    /// <summary>
    /// Fixed at construction; decides whether a hook is installed and whether disposal may destroy
    /// the shared window.
    /// </summary>
    private readonly bool isEditor;

    /// <summary>
    /// Static, so every instance shares one window; it is null until the first CreateMessageWindow
    /// and again after DestroyMessageWindow.
    /// </summary>
    private static MessageWindow methodWindowFactory;

    /// <summary>
    /// Only assigned in the editor; stays null otherwise, hence the null check in DisposeInternal.
    /// </summary>
    private KeyboardHookManager hook;
    private bool _disposed;
    /// <summary>
    /// Ensures this instance decrements the shared registration count at most once, even if
    /// RemoveDevNotification is reached twice.
    /// </summary>
    private bool _registered;

    /// <summary>
    /// Event raised when a device has arrived.
    /// </summary>
    public event Action<EventArgs> DeviceArrived {
        add {
            DeviceArrivedEvent += value;
        }
        remove {
            DeviceArrivedEvent -= value;
        }
    }

    /// <summary>
    /// Event raised when a device has been removed.
    /// </summary>
    public event Action<EventArgs> DeviceRemoveComplete {
        add {
            DeviceRemoveCompleteEvent += value;
        }
        remove {
            DeviceRemoveCompleteEvent -= value;
        }
    }

    /// <summary>
    /// Event raised when a focus message is received.
    /// </summary>
    public event Action<NativePointer, DeviceChangeEventArgs> DeviceNotified {
        add {
            DeviceNotifiedEvent += value;
        }
        remove {
            DeviceNotifiedEvent -= value;
        }
    }

    //==================================================================================================================================

    public DeviceNotifier() {

        this.isEditor = (ReInput.editorPlatform != EditorPlatform.None);

        // A failed Setup leaves the caller with no instance to dispose, so cleanup runs here
        // before rethrowing; DisposeInternal tolerates a partial setup because the hook may be
        // null and _registered may still be false.
        try {
            Setup();
        } catch {
            // If this is called, it may not get disposed by the class, so do it here
            OnDestroy();
            throw;
        }
    }

    //==================================================================================================================================

    /// <summary>
    /// Called when the class instance is destroyed.
    /// </summary>
    public void OnDestroy() {
        Dispose();
    }

    /// <summary>
    /// Sets up the class.
    /// </summary>
    void Setup() {

        CreateMessageWindow();
        // Must follow CreateMessageWindow, since registration uses WindowHandle, which is set only
        // once the window exists.
        RegisterDeviceNotification();

        if(isEditor) {
            hook = new KeyboardHookManager();
            hook.InstallHook(new Action<NativePointer2, NativePointer, uint, IntPtr>(OnDevChange), true);
        }

    }

    //==================================================================================================================================

    // Dispose pattern

    /// <summary>
    /// Disposes of resources used by this class.
    /// </summary>
    public void Dispose() {
        // GC.SuppressFinalize skips the finalizer once cleanup has run, so DisposeInternal does
        // not run a second time from the GC thread.
        DisposeInternal(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Destructor
    /// </summary>
    ~DeviceNotifier() {
        DisposeInternal(false);
    }

    /// <summary>
    /// Disposes resources used by this class.
    /// </summary>
    /// <param name="disposing"></param>
    private void DisposeInternal(bool disposing) {

        // Makes repeated Dispose or OnDestroy calls no-ops.
        if(_disposed)
            return;

        // The message window is destroyed only in the editor, once no notifier holds the
        // registration; in a player it stays alive, and a later notifier reuses it.
        if(isEditor) {
            RemoveDevNotification();
            if(hook != null)
                hook.Dispose();
            // IsRegistered turns false only after the last shared registration is released, so the
            // window survives while other notifiers still use it.
            if(!NativeMethods.IsRegistered)
                DestroyMessageWindow();
        } else {
            RemoveDevNotification();
        }

        _disposed = true;
    }

    //==================================================================================================================================
    // Message handling

    private void OnWinMessage(NativePointer2 lParam, NativePointer wParam, uint message, IntPtr hWnd) {

        if(message == WM_DEVICECHANGE) {

            // For WM_DEVICECHANGE, wParam holds the DBT event code; codes other than the two
            // handled below are ignored.
            int eventType = wParam.AsInt32();

            // Ignores device messages addressed to any window other than the one this instance
            // last recorded.
            if(hWnd != WindowHandle)
                return;

            switch(eventType) {
                case DBT_DEVICEARRIVAL: {
                        // The delegate is copied to a local so that an unsubscribe between the
                        // null check and the call cannot leave a null to invoke.
                        var handler = DeviceArrivedEvent;
                        if(handler != null)
                            handler(null);
                    }
                    break;

                case DBT_DEVICEREMOVECOMPLETE: {
                        var handler = DeviceRemoveCompleteEvent;
                        if(handler != null)
                            handler(null);
                    }
                    break;
            }
            return;
        }

        if(message == WM_KILLFOCUS || message == WM_SETFOCUS) {
            if(DeviceNotifiedEvent == null)
                return;

            DeviceNotifiedEvent(wParam, PathHelper.ToSourceType(message));
        }
    }

    // Called from the WndProc hook
    private void OnDevChange(NativePointer2 lParam, NativePointer wParam, uint message, IntPtr hWnd) {

        // The hook path forwards only kill-focus messages; every other message is dropped here.
        if(message != WM_KILLFOCUS)
            return;
        if(DeviceNotifiedEvent == null)
            return;

        DeviceNotifiedEvent(wParam, PathHelper.ToSourceType(message));
    }

    //==================================================================================================================================

    private IntPtr Win32Callback(IntPtr hWnd, uint message, IntPtr wParam, IntPtr lParam) {

        OnWinMessage((NativePointer2)lParam, (NativePointer)wParam, message, hWnd);
        // Zero is returned for every message, whatever OnWinMessage did with it.
        return IntPtr.Zero;
    }

    //==================================================================================================================================

    private void CreateMessageWindow() {

        // The first instance creates the window with its own callback; later instances keep that
        // window and hand it their own callback instead.
        if(methodWindowFactory == null) {
            methodWindowFactory = new MessageWindow(WINDOW_CLASS_NAME, true,
                new MessageWindow.WindowProcDelegate(Win32Callback));

            // A zero handle means creation failed; the exception reaches the constructor, which
            // disposes and rethrows.
            if(methodWindowFactory.Handle == IntPtr.Zero)
                throw new Exception("Error creating window.");
        } else {
            if(methodWindowFactory.Handle == IntPtr.Zero)
                throw new Exception("Message window has invalid handle.");

            methodWindowFactory.SetCustomWndProc(
                new MessageWindow.WindowProcDelegate(Win32Callback)
            );
        }

        WindowHandle = methodWindowFactory.Handle;
    }

    private void DestroyMessageWindow() {

        if(methodWindowFactory == null)
            return;

        // Clearing the static field lets a later notifier create a fresh window.
        methodWindowFactory.Dispose();
        methodWindowFactory = null;

    }

    //==================================================================================================================================
    // DBT_DEVICE messages

    private void RegisterDeviceNotification() {
        NativeMethods.RegisterDeviceNotifications(WindowHandle);
        _registered = true;
    }

    private void RemoveDevNotification() {
        // The flag is cleared before the native call so that a second call returns early.
        if(!_registered)
            return;
        _registered = false;
        NativeMethods.UnregisterDeviceNotifications();
    }

    //==================================================================================================================================
    // Constants

    private const uint WM_SETFOCUS = 0x0007;
    private const uint WM_KILLFOCUS = 0x0008;
    private const uint WM_DEVICECHANGE = 0x0219;

    private const int DBT_DEVICEARRIVAL = 0x8000;
    private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;

    private const string WINDOW_CLASS_NAME = "RewiredWDMWindow";

    //==================================================================================================================================

    private static class NativeMethods {

        private const int DBT_DEVTYP_DEVICEINTERFACE = 5;
        private const int DEVICE_NOTIFY_WINDOW_HANDLE = 0;

        /// <summary>
        /// Static, so a single registration is held for all instances; later registrations share
        /// it and it is released when the last one is removed.
        /// </summary>
        private static IntPtr hDeviceNotification;
        private static int registrationCount;

        public static bool IsRegistered { get { return hDeviceNotification != IntPtr.Zero; } }

        [DllImport("user32.dll", EntryPoint = "RegisterDeviceNotification", SetLastError = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr RegisterDeviceNotification(IntPtr p0, IntPtr p1, Int32 nFlags);

        [DllImport("user32.dll", EntryPoint = "UnregisterDeviceNotification", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern bool UnregisterDeviceNotification(IntPtr p0);

        public static void RegisterDeviceNotifications(IntPtr windowHandle) {

            // Example: the first notifier registers and the count becomes 1; a second only raises
            // it to 2. Disposing one drops it to 1 and keeps the handle; disposing the other drops
            // it to 0 and unregisters.
            if(hDeviceNotification != IntPtr.Zero) {
                registrationCount++;
                return;
            }

            // The filter limits notifications to device interfaces of the HID class.
            var dbi = new DeviceInterfaceFilter();

            dbi.DeviceType = DBT_DEVTYP_DEVICEINTERFACE;
            dbi.Reserved = 0;
            dbi.ClassGuid = HIDGuid;
            dbi.Padding = 0;
            dbi.Size = Marshal.SizeOf(dbi); // size = 32

            // Allocated with the size computed from the struct, so the native call reads the same
            // layout that was marshalled.
            var buffer = Marshal.AllocHGlobal(dbi.Size);
            Marshal.StructureToPtr(dbi, buffer, true);

            // With the window-handle flag, notifications arrive at that window as WM_DEVICECHANGE
            // messages.
            hDeviceNotification = RegisterDeviceNotification(windowHandle, buffer, DEVICE_NOTIFY_WINDOW_HANDLE);
            // If registration fails, the handle stays zero and the count is not set, so the next
            // call tries to register again.
            if(hDeviceNotification != IntPtr.Zero)
                registrationCount = 1;
        }

        public static void UnregisterDeviceNotifications() {

            if(hDeviceNotification == IntPtr.Zero)
                return;
            // Only the call that takes the count to zero releases the native handle.
            if(--registrationCount > 0)
                return;

            UnregisterDeviceNotification(hDeviceNotification);
            hDeviceNotification = IntPtr.Zero;
        }

        private static readonly Guid HIDGuid = new Guid("4D1E55B2-F16F-11CF-88CB-001111000030");

        /// <summary>
        /// Sequential layout keeps the fields in the order of the native broadcast structure, so
        /// Marshal.SizeOf and StructureToPtr produce its expected byte layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
        private struct DeviceInterfaceFilter {
            internal Int32 Size; // DWORD = sizeof(DEV_BROADCAST_DEVICEINTERFACE) = size in bytes of this structure
            internal Int32 DeviceType; // DWORD = DBT_DEVTYP_DEVICEINTERFACE
            internal Int32 Reserved; // DWORD = reserved
            internal Guid ClassGuid; // GUID = GUID_DEVINTERFACE_HID
            internal Int16 Padding; // __int16 or char[] = reserved
        };

    }
}
