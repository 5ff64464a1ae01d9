/*
 * Listens for device arrival, removal and focus messages through one message window shared by the
 * managers, and raises them as the Activated, Deactivated and DeviceEventReceived events.
 * Construction creates or reuses that window, points its procedure at the new instance, then
 * registers the window for device notifications through NativeDeviceMethods, which counts how many
 * managers share the one native registration. In the editor a keyboard hook also feeds focus
 * messages into the same event. Disposal drops this instance's share of the registration and, in
 * the editor only, releases the window once no registration remains.
 */
using System;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.Interfaces;
using Rewired.Platforms;

internal class RawInputDeviceManager : IDisposable, IDeviceManager {

    #region Events / Delegates

    public event Action<EventArgs> Activated { // device arrival
        add {
            activated += value;
        }
        remove {
            activated -= value;
        }
    }

    public event Action<EventArgs> Deactivated { // device removal
        add {
            deactivated += value;
        }
        remove {
            deactivated -= value;
        }
    }

    public event Action<WindowParam, ConnectionState> DeviceEventReceived { // focus messages of interest
        add {
            deviceEventReceived += value;
        }
        remove {
            deviceEventReceived -= value;
        }
    }

    #endregion

    private Action<EventArgs> activated; // triggered when a device arrives

    private Action<EventArgs> deactivated; // when a device is unplugged

    private Action<WindowParam, ConnectionState> deviceEventReceived; // sent on focus messages

    private IntPtr windowHandle; // window handle that receives notifications

    private KeyboardHook secondaryHook;

    /// <summary>
    /// Fixed at construction; decides whether a keyboard hook is installed and whether disposal may
    /// release the shared window.
    /// </summary>
    private readonly bool isEditor;

    /// <summary>
    /// Static, so every manager uses the same window; CreateMessageWindow reuses it while it is
    /// non-null.
    /// </summary>
    private static MessageWindow messageWindow;

    private KeyboardHook keyboardHook;

    private bool disposed;

    /// <summary>
    /// True only between this instance's RegisterDevice and UnregisterDevice, so the shared count
    /// is decremented at most once per instance, even when disposal follows a failed construction.
    /// </summary>
    private bool holdsRegistration;

    #region Public Properties

    public IntPtr WindowHandle {
        get {
            return windowHandle;
        }
    }

    #endregion

    public RawInputDeviceManager() {
        isEditor = ReInput.editorPlatform != EditorPlatform.None;
        // If any step fails, disposal undoes what already succeeded before the exception is
        // rethrown; unregistering and the hook check both tolerate steps that never ran.
        try {
            Initialize();
        } catch {
            OnDestroy();
            throw;
        }
    }

    public void OnDestroy() {
        Dispose();
    }

    private void Initialize() {
        // The window must exist first, because its handle is the recipient passed to the
        // notification registration.
        CreateMessageWindow();
        RegisterDevice();
        if (isEditor) {
            this.keyboardHook = new KeyboardHook();
            this.keyboardHook.Install(OnHookMessage, true);
        }
    }

    #region IDispose

    public void Dispose() {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    // Use C# destructor syntax for finalization code.
    // This destructor will run only if the Dispose method does not get called.
    ~RawInputDeviceManager() {
        Dispose(false);
    }

    /// <summary>
    /// Runs at most once. The shared message window is disposed only in the editor, once no
    /// instance holds the registration; in a player it stays alive for the next instance to reuse.
    /// </summary>
    private void Dispose(bool disposing) {
        // Makes a second Dispose call, or the finalizer after Dispose, a no-op.
        if (this.disposed) {
            return;
        }
        if (isEditor) {
            UnregisterDevice();
            if (this.keyboardHook != null) {
                this.keyboardHook.Dispose();
            }
            if (messageWindow != null && !RawInputDeviceManager.NativeDeviceMethods.IsRegistered) {
                messageWindow.Dispose();
                messageWindow = null;
            }
        } else {
            UnregisterDevice();
            if (secondaryHook != null) {
                secondaryHook.Dispose();
            }
        }
        this.disposed = true;
    }

    private void RegisterDevice() {
        RawInputDeviceManager.NativeDeviceMethods.RegisterDevice(windowHandle);
        this.holdsRegistration = true;
    }

    private void UnregisterDevice() {
        if (!this.holdsRegistration) {
            return;
        }
        this.holdsRegistration = false;
        RawInputDeviceManager.NativeDeviceMethods.UnregisterDevice();
    }

    #endregion IDispose

    #region Native Messaging

    private void ProcessMessage(WindowLParam lParam, WindowParam wParam, uint message, IntPtr hWnd) {
        // A message other than 0x0219 is used only if it is 0x0008 or 0x0007, and is forwarded
        // with its raw wParam whichever window it came to.
        if (message != 0x0219) {
            // focus gained or lost
            if (message == 0x0008 || message == 0x0007) {
                if (this.deviceEventReceived != null) {
                    this.deviceEventReceived(wParam, PathUtility.ResolveDeviceType(message));
                }
            }
            return;
        }

        int eventType = wParam.ToInt32();
        // Only this path checks the window, so these messages are dropped unless they came to the
        // shared window; event types other than the two below are ignored.
        if (hWnd != windowHandle) return;

        if (eventType == 0x8000) {
            // device arrival
            if (this.activated != null) {
                this.activated(null);
            }
        } else if (eventType == 0x8004) {
            // device removal complete
            if (this.deactivated != null) {
                this.deactivated(null);
            }
        }
    }

    private void OnHookMessage(WindowLParam lParam, WindowParam wParam, uint message, IntPtr hWnd) {
        // Unlike the window procedure path, the hook forwards only 0x0008 and drops 0x0007.
        if (message != 0x0008) return;
        if (this.deviceEventReceived != null) {
            this.deviceEventReceived(wParam, PathUtility.ResolveDeviceType(message));
        }
    }

    #endregion

    private void CreateMessageWindow() {
        if (messageWindow == null) {
            messageWindow = new MessageWindow("RewiredWDMWindow", true, WindowProcedure);
            if (messageWindow.WindowHandle == IntPtr.Zero) {
                throw new Exception("Error creating window.");
            }
        } else {
            // A reused window must still hold a valid handle, or construction fails and its catch
            // disposes this instance.
            if (messageWindow.WindowHandle == IntPtr.Zero) {
                throw new Exception("Message window has invalid handle.");
            }
            // Swapping the procedure means only the newest manager receives the window's messages
            // and raises events from then on.
            messageWindow.SetCustomWndProc(WindowProcedure);
        }
        this.windowHandle = messageWindow.WindowHandle;
    }

    #region Message Processing

    private IntPtr WindowProcedure(IntPtr hWnd, uint message, IntPtr wParam, IntPtr lParam) {
        ProcessMessage((WindowLParam)lParam, (WindowParam)wParam, message, hWnd);
        // Every message is answered with zero after processing.
        return IntPtr.Zero;
    }

    #endregion

    private static class NativeDeviceMethods {

        private static readonly Guid hidInterfaceGuid = new Guid("4D1E55B2-F16F-11CF-88CB-001111000030");

        private static IntPtr notificationHandle;

        private static bool isRegistered;

        /// <summary>
        /// Number of managers sharing the native handle. Example: two managers register, giving 1
        /// then 2; the first to unregister leaves 1 and returns, the second reaches 0 and releases
        /// the handle.
        /// </summary>
        private static int registrationCount;

        public static bool IsRegistered {
            get {
                // Reads the native handle rather than isRegistered, so a failed native
                // registration reports false.
                return notificationHandle != IntPtr.Zero;
            }
        }

        #region types

        private struct DeviceBroadcastFilter {
            internal int Size;

            internal int DeviceType;

            internal int Reserved;

            internal Guid ClassGuid;

            internal short ExtraFlags;
        }

        #endregion

        #region DLLImports for Notifications

        [DllImport("user32.dll", EntryPoint = "RegisterDeviceNotification", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr RegisterDeviceNotification(IntPtr recipient, IntPtr notificationFilter, int flags);

        [DllImport("user32.dll", EntryPoint = "UnregisterDeviceNotification", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern bool UnregisterDeviceNotification(IntPtr handle);

        public static void RegisterDevice(IntPtr windowHandle) {
            // A later manager shares the registration already held; the last one to unregister
            // releases it.
            if (notificationHandle != IntPtr.Zero) {
                registrationCount++;
                return;
            }
            DeviceBroadcastFilter filter = new DeviceBroadcastFilter() {
                DeviceType = 5,
                Reserved = 0,
                ClassGuid = hidInterfaceGuid,
                ExtraFlags = 0
            };
            // Size holds the marshalled size of the struct itself and is set before the copy so
            // the buffer carries it.
            filter.Size = Marshal.SizeOf(filter);
            var buffer = Marshal.AllocHGlobal(filter.Size);
            Marshal.StructureToPtr(filter, buffer, true);
            notificationHandle = RegisterDeviceNotification(windowHandle, buffer, 0);
            isRegistered = true;
            // On failure the handle stays zero and the count is untouched, so the next
            // RegisterDevice call attempts the native registration again.
            if (notificationHandle != IntPtr.Zero) {
                registrationCount = 1;
            }
        }

        public static void UnregisterDevice() {
            if (NativeDeviceMethods.notificationHandle == IntPtr.Zero) return;
            // Pre-decrement: only the call that brings the count to zero releases the handle.
            if (--NativeDeviceMethods.registrationCount > 0) return;
            UnregisterDeviceNotification(NativeDeviceMethods.notificationHandle);
            NativeDeviceMethods.notificationHandle = IntPtr.Zero;
            NativeDeviceMethods.isRegistered = false;
        }

        #endregion DLLImports for Notifications
    }
}
