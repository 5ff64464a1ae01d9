/*
 * Turns Windows device-change messages into events, using one hidden message window shared by
 * every instance. The constructor sets up the window first, because it needs the window's handle
 * before it can register for notifications. It then registers through the static helper, which
 * keeps a count of the holders. In the editor it also installs a raw message hook. WindowProc
 * passes each window message to OnWindowMessage, which raises DeviceArrived, DeviceRemoved,
 * DeviceRemoveCanceled or DeviceChanged based on the message and wParam. Dispose releases this
 * instance's share of the registration and its router, and in the editor also destroys the window
 * once no registration remains.
 */
using System;
using System.Runtime.InteropServices;

internal class WindowsDeviceManager : IDisposable, Rewired.Interfaces.IDeviceManager {
    /// <summary>
    /// Event-type values carried in wParam of a 0x0219 message; OnWindowMessage switches on equal
    /// literal values rather than on these constants.
    /// </summary>
    private const int DbtDeviceRemovePending = 0x00008003;
    private const int DbtDeviceRemoveComplete = 0x00008004;
    private const int DbtDeviceArrival = 0x00008000;
    private const int DbtDevNodesChanged = 0x0007;
    private const int WmDeviceChange = 0x0219;
    private const int WmInput = 0x00FF;
    /// <summary>
    /// Holds process-wide state: one native notification handle, shared by all manager instances
    /// and kept alive by registrationCount.
    /// </summary>
    private static class DeviceNotificationNative {
        /// <summary>
        /// Returns a zero handle when the call fails.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "RegisterDeviceNotification", SetLastError = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr RegisterDeviceNotification(IntPtr recipient, IntPtr notificationFilter, int flags);
        
        [DllImport("user32.dll", EntryPoint = "UnregisterDeviceNotification", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern bool UnregisterDeviceNotification(IntPtr handle);
        /// <summary>
        /// DeviceNotifyWindowHandle is used both as the registration flags and as the filter's
        /// Reserved value; as flags it tells Windows the recipient is a window handle.
        /// </summary>
        private const int DbtDevTypDeviceInterface = 0x00000005;
        private const int DeviceNotifyWindowHandle = 0;
        /// <summary>
        /// A nonzero notificationHandle is what counts as registered everywhere below;
        /// registrationCount is the number of managers sharing it.
        /// </summary>
        private static IntPtr notificationHandle;
        private static bool isRegistered = false;
        private static int registrationCount;
        
        /// <summary>
        /// Reads the handle, not the isRegistered flag, so a failed native call still reports false
        /// here.
        /// </summary>
        public static bool IsRegistered {
            get {
                return DeviceNotificationNative.notificationHandle != IntPtr.Zero;
            }
        }
        
        /// <summary>
        /// Mirrors the native device-interface broadcast header; Name stands for the first
        /// character of a variable-length name, and for a filter only the fields before it matter.
        /// </summary>
        private struct DeviceBroadcastInterface {
            internal int Size;
            internal int DeviceType;
            internal int Reserved;
            internal Guid ClassGuid;
            internal short Name;
        }
        
        /// <summary>
        /// On success the count starts at 1; on failure the handle stays zero and the count is
        /// untouched, so the next call retries the native registration.
        /// </summary>
        public static void RegisterNotification(IntPtr windowHandle) {
            // A later manager shares the registration already held; the last one to unregister
            // releases it.
            if(DeviceNotificationNative.notificationHandle != IntPtr.Zero) {
                DeviceNotificationNative.registrationCount++;
                return;
            }
            // The filter asks for device-interface notifications whose class GUID is
            // hidInterfaceGuid.
            global::WindowsDeviceManager.DeviceNotificationNative.DeviceBroadcastInterface filter = new global::WindowsDeviceManager.DeviceNotificationNative.DeviceBroadcastInterface();
            filter.DeviceType = DeviceNotificationNative.DbtDevTypDeviceInterface;
            filter.Reserved = DeviceNotificationNative.DeviceNotifyWindowHandle;
            filter.ClassGuid = DeviceNotificationNative.hidInterfaceGuid;
            // Size is filled after the other fields from Marshal.SizeOf, which includes the short
            // Name and any padding the marshaler adds.
            filter.Size = Marshal.SizeOf(filter);
            IntPtr buffer = Marshal.AllocHGlobal(filter.Size);
            Marshal.StructureToPtr(filter, buffer, true);
            // With a window-handle recipient, notifications arrive as 0x0219 messages at
            // windowHandle and reach WindowProc.
            DeviceNotificationNative.notificationHandle = DeviceNotificationNative.RegisterDeviceNotification(windowHandle, buffer, DeviceNotificationNative.DeviceNotifyWindowHandle);
            DeviceNotificationNative.isRegistered = true;
            if(DeviceNotificationNative.notificationHandle != IntPtr.Zero) DeviceNotificationNative.registrationCount = 1;
        }
        
        /// <summary>
        /// Only the call that takes the count to zero releases the native handle. For example, with
        /// two holders the first call drops the count to 1 and returns, and the second drops it to
        /// 0 and unregisters.
        /// </summary>
        public static void UnregisterNotification() {
            if(notificationHandle == IntPtr.Zero) return;
            if(--DeviceNotificationNative.registrationCount > 0) return;
            DeviceNotificationNative.UnregisterDeviceNotification(notificationHandle);
            DeviceNotificationNative.notificationHandle = IntPtr.Zero;
            DeviceNotificationNative.isRegistered = false;
        }
        
        private static readonly Guid hidInterfaceGuid = new Guid("4D1E55B2-F16F-11CF-88CB-001111000030");
    }
    
    /// <summary>
    /// Backing delegates for the events below; each is null while it has no subscribers.
    /// </summary>
    private Action<System.EventArgs> deviceArrived;
    private Action<System.EventArgs> deviceRemoved;
    private Action<System.EventArgs> deviceRemoveCanceled;
    private Action<global::InputDevice2, global::ConnectionState3> deviceChanged;
    /// <summary>
    /// Adding or removing builds the combined delegate from a snapshot and swaps it in only if the
    /// field still holds that snapshot. Otherwise it retries with the newer value, so concurrent
    /// subscribers are not lost.
    /// </summary>
    public event System.Action<System.EventArgs> DeviceArrived {
        add {
            System.Action<System.EventArgs> original;
            System.Action<System.EventArgs> current = this.deviceArrived;
            do {
                original = current;
                current = System.Threading.Interlocked.CompareExchange(ref this.deviceArrived, (System.Action<System.EventArgs>) (original + value), current);
            } while (current != original);
        }
        
        remove {
            System.Action<System.EventArgs> original;
            System.Action<System.EventArgs> current = this.deviceArrived;
            do {
                original = current;
                current = System.Threading.Interlocked.CompareExchange(ref this.deviceArrived, (System.Action<System.EventArgs>) (original - value), current);
            } while (current != original);
        }
    }
    
    /// <summary>
    /// Same compare-exchange pattern as DeviceArrived.
    /// </summary>
    public event System.Action<System.EventArgs> DeviceRemoved {
        add {
            System.Action<System.EventArgs> original;
            System.Action<System.EventArgs> current = this.deviceRemoved;
            do {
                original = current;
                current = System.Threading.Interlocked.CompareExchange(ref this.deviceRemoved, (System.Action<System.EventArgs>) (original + value), current);
            } while (current != original);
        }
        
        remove {
            System.Action<System.EventArgs> original;
            System.Action<System.EventArgs> current = this.deviceRemoved;
            do {
                original = current;
                current = System.Threading.Interlocked.CompareExchange(ref this.deviceRemoved, (System.Action<System.EventArgs>) (original - value), current);
            } while (current != original);
        }
    }
    
    /// <summary>
    /// Same compare-exchange pattern as DeviceArrived.
    /// </summary>
    public event System.Action<System.EventArgs> DeviceRemoveCanceled {
        add {
            System.Action<System.EventArgs> original;
            System.Action<System.EventArgs> current = this.deviceRemoveCanceled;
            do {
                original = current;
                current = System.Threading.Interlocked.CompareExchange(ref this.deviceRemoveCanceled, (System.Action<System.EventArgs>) (original + value), current);
            } while (current != original);
        }
        
        remove {
            System.Action<System.EventArgs> original;
            System.Action<System.EventArgs> current = this.deviceRemoveCanceled;
            do {
                original = current;
                current = System.Threading.Interlocked.CompareExchange(ref this.deviceRemoveCanceled, (System.Action<System.EventArgs>) (original - value), current);
            } while (current != original);
        }
    }
    
    /// <summary>
    /// Same compare-exchange pattern as DeviceArrived, for the two-argument delegate.
    /// </summary>
    public event System.Action<global::InputDevice2, global::ConnectionState3> DeviceChanged {
        add {
            Action<global::InputDevice2, global::ConnectionState3> original;
            Action<global::InputDevice2, global::ConnectionState3> current = this.deviceChanged;
            do {
                original = current;
                current = System.Threading.Interlocked.CompareExchange(ref this.deviceChanged, (Action<global::InputDevice2, global::ConnectionState3>) (original + value), current);
            } while (current != original);
        }
        
        remove {
            Action<global::InputDevice2, global::ConnectionState3> original;
            Action<global::InputDevice2, global::ConnectionState3> current = this.deviceChanged;
            do {
                original = current;
                current = System.Threading.Interlocked.CompareExchange(ref this.deviceChanged, (Action<global::InputDevice2, global::ConnectionState3>) (original - value), current);
            } while (current != original);
        }
    }
    
    /// <summary>
    /// Copy of the shared window's handle, taken in CreateWindow and compared against incoming hWnd
    /// values.
    /// </summary>
    private IntPtr windowHandle;
    private RawMessageRouter messageRouter;
    private readonly bool isEditor;
    /// <summary>
    /// Static, so every instance reuses one window; rawMessageRouter is created only in the editor,
    /// and messageRouter is disposed only outside it.
    /// </summary>
    private static MessageWindow messageWindow;
    private RawMessageRouter rawMessageRouter;
    public IntPtr WindowHandle {
        get {
            return this.windowHandle;
        }
    }
    
    /// <summary>
    /// If Initialize throws, OnDestroy releases whatever was already acquired before rethrowing;
    /// this also marks the object disposed and suppresses its finalizer.
    /// </summary>
    public WindowsDeviceManager() {
        this.isEditor = !(Rewired.ReInput.editorPlatform == Rewired.Platforms.EditorPlatform.None);
        try {
            this.Initialize();
        } catch {
            this.OnDestroy();
            throw;
        }
    }
    
    public void OnDestroy() {
        this.Dispose();
    }
    
    /// <summary>
    /// The window must exist first because RegisterNotifications passes windowHandle. In the
    /// editor, the hook additionally routes messages to OnRawMessage.
    /// </summary>
    private void Initialize() {
        this.CreateWindow();
        this.RegisterNotifications();
        if(this.isEditor) {
            this.rawMessageRouter = new global::RawMessageRouter();
            this.rawMessageRouter.InstallHook(new System.Action<global::WindowMessageSource, global::InputDevice2, uint, System.IntPtr>(this.OnRawMessage), true);
        }
    }
    
    public void Dispose() {
        this.Dispose(true);
        System.GC.SuppressFinalize(this);
    }
    
    /// <summary>
    /// Dispose(bool) does not branch on disposing, so the finalizer runs the same release steps as
    /// an explicit Dispose.
    /// </summary>
    ~WindowsDeviceManager() {
        this.Dispose(false);
    }
    
    /// <summary>
    /// disposed makes repeated Dispose calls no-ops; holdsRegistration makes each instance drop the
    /// shared count at most once.
    /// </summary>
    private bool disposed = false;
    private bool holdsRegistration = false;
    
    /// <summary>
    /// The registration is released before the IsRegistered check, so in the editor the window is
    /// destroyed only when this instance was the last holder.
    /// </summary>
    private void Dispose(bool disposing) {
        if(this.disposed) return;
        if(this.isEditor) {
            this.UnregisterNotifications();
            if(this.rawMessageRouter != null) this.rawMessageRouter.Dispose();
            // The message window is static and shared by all instances. In the editor it is
            // destroyed once no instance holds the registration, and set to null, so the next
            // instance creates a fresh one. Outside the editor it is kept for later instances to
            // reuse.
            if(WindowsDeviceManager.messageWindow != null && !global::WindowsDeviceManager.DeviceNotificationNative.IsRegistered) {
                WindowsDeviceManager.messageWindow.Dispose();
                WindowsDeviceManager.messageWindow = null;
            }
        } else {
            this.UnregisterNotifications();
            if(this.messageRouter != null) this.messageRouter.Dispose();
        }
        this.disposed = true;
    }
    
    private void RegisterNotifications() {
        global::WindowsDeviceManager.DeviceNotificationNative.RegisterNotification(this.windowHandle);
        // Set even when the native call failed; UnregisterNotification then returns early, because
        // the handle is zero.
        this.holdsRegistration = true;
    }
    
    private void UnregisterNotifications() {
        if(!this.holdsRegistration) return;
        // Cleared before the shared call so a second unregister from this instance does nothing.
        this.holdsRegistration = false;
        global::WindowsDeviceManager.DeviceNotificationNative.UnregisterNotification();
    }
    
    /// <summary>
    /// wParam arrives as the device argument and is turned back into an int only for 0x0219, where
    /// it holds the event type. Handlers are copied to a local before the null check, so an
    /// unsubscribe in between cannot null the call.
    /// </summary>
    private void OnWindowMessage(global::WindowMessageSource source, global::InputDevice2 device, uint message, System.IntPtr hWnd) {
        int eventType = 0;
        if(message == 0x00000219) eventType = device.ToInt32();
        switch (message) {
            case 0x00000219:
                // Only messages addressed to this instance's window raise the arrival and removal
                // events; other event types fall through silently.
                if(hWnd == this.windowHandle) {
                    switch (eventType) {
                        case 0x00008000: {
                            System.Action<System.EventArgs> handler = this.deviceArrived;
                            if (handler != null) {
                                handler(null);
                            }
                            break;
                        }
                        case 0x00008004: {
                            System.Action<System.EventArgs> handler = this.deviceRemoved;
                            if (handler != null) {
                                handler(null);
                            }
                            break;
                        }
                        // 0x8003 raises DeviceRemoveCanceled; all three events pass null
                        // arguments.
                        case 0x00008003: {
                            System.Action<System.EventArgs> handler = this.deviceRemoveCanceled;
                            if (handler != null) {
                                handler(null);
                            }
                            break;
                        }
                    }
                }
                break;
            // Messages 0x7 and 0x8 raise DeviceChanged with the device and a state from
            // DeviceChangeConverter, with no hWnd check.
            case 0x00000007:
            case 0x00000008:
                if(this.deviceChanged != null) {
                    this.deviceChanged(device, global::DeviceChangeConverter.GetEventArgs(message));
                }
                break;
        }
    }
    
    /// <summary>
    /// The first instance creates the window with its own WindowProc; later instances reuse it and
    /// hand their WindowProc to SetCustomWndProc. A zero handle on either path throws, and the
    /// constructor then disposes.
    /// </summary>
    private void CreateWindow() {
        if(WindowsDeviceManager.messageWindow == null) {
            WindowsDeviceManager.messageWindow = new MessageWindow("RewiredWDMWindow", true, new MessageWindow.WindowProcedure(this.WindowProc));
            if(WindowsDeviceManager.messageWindow.Handle == System.IntPtr.Zero) throw new System.Exception("Error creating window.");
        } else {
            if(WindowsDeviceManager.messageWindow.Handle == System.IntPtr.Zero) throw new System.Exception("Message window has invalid handle.");
            WindowsDeviceManager.messageWindow.SetCustomWndProc(new MessageWindow.WindowProcedure(this.WindowProc));
        }
        this.windowHandle = WindowsDeviceManager.messageWindow.Handle;
    }
    
    /// <summary>
    /// Reinterprets lParam and wParam as typed values and returns zero for every message.
    /// </summary>
    private IntPtr WindowProc(IntPtr hWnd, uint message, IntPtr wParam, IntPtr lParam) {
        this.OnWindowMessage((global::WindowMessageSource)lParam, (global::InputDevice2)wParam, message, hWnd);
        return System.IntPtr.Zero;
    }
    
    /// <summary>
    /// The editor hook's handler; only message 0x8 raises DeviceChanged, and all other messages are
    /// ignored.
    /// </summary>
    private void OnRawMessage(global::WindowMessageSource source, global::InputDevice2 device, uint message, System.IntPtr hWnd) {
        if(message == 0x00000008) {
            if(this.deviceChanged != null) {
                this.deviceChanged(device, global::DeviceChangeConverter.GetEventArgs(message));
            }
        }
    }
}
