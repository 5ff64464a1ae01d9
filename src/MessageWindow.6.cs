/*
 * Registers a Win32 window class whose procedure is a static managed callback, creates one hidden
 * or message-only window of that class, and forwards the window's messages to a per-object
 * delegate. The constructor registers the object with an instance tracker and passes the resulting
 * id as the window's creation parameter. On WM_CREATE the static procedure stores that id in the
 * window's user data. Later messages read the id back, look up the owning object and call its
 * custom procedure before default handling. Dispose destroys the window before unregistering the
 * class.
 */
using UnityEngine;
using System;
using System.Runtime.InteropServices;
using System.Security;
using ObjectInstanceTracker = Rewired.Utils.Classes.Utility.ObjectInstanceTracker;
using MonoPInvokeCallback = Rewired.Utils.Attributes.MonoPInvokeCallbackAttribute;
using Application = UnityEngine.Application;
/// <summary>
/// For internal use only.
/// </summary>
class MessageWindow : IDisposable {

    public IntPtr Handle { get { return _hWnd; } }
    public uint InstanceId { get { return _instanceId; } }
    /// <summary>
    /// A zero handle short-circuits to false without calling into Windows; otherwise the system
    /// checks whether the handle still names a window.
    /// </summary>
    public bool IsValid { get { return _hWnd == IntPtr.Zero ? false : IsWindow(_hWnd); } }

    /// <summary>
    /// Caps how many names the constructor tries when a class name is already registered.
    /// </summary>
    private const int registerClassRetryCount = 20;
    private const uint WM_CREATE = 1u;
    private const uint WM_CLOSE = 0x0010u;
    private const int GWL_USERDATA = -21;

    /// <summary>
    /// Nonzero only after RegisterClass succeeded; Dispose checks it before unregistering.
    /// </summary>
    private readonly ushort atom;
    /// <summary>
    /// Holds the name that was actually registered, which may carry a numeric suffix.
    /// </summary>
    private readonly string _className;

    private bool isDisposed;
    private IntPtr _hWnd;
    private int registerClassAttempts;
    private uint _instanceId;
    /// <summary>
    /// Kept in a field so the delegate behind the function pointer given to Windows stays reachable
    /// as long as this object does.
    /// </summary>
    private WindowProcDelegate wndProc;
    /// <summary>
    /// Called by StaticWndProc for messages after creation; SetCustomWndProc can replace it.
    /// </summary>
    private WindowProcDelegate customWndProc;

    [DllImport("user32.dll", EntryPoint = "RegisterClassW", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    private static extern ushort RegisterClass([In] ref WindowClassEx lpWndClass);

    [DllImport("user32.dll", EntryPoint = "UnregisterClassW", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    private static extern bool UnregisterClass([MarshalAs(UnmanagedType.LPWStr)] string lpClassName, IntPtr hInstance);

    [DllImport("user32.dll", EntryPoint = "CreateWindowExW", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    private static extern IntPtr CreateWindowEx(uint dwExStyle, [MarshalAs(UnmanagedType.LPWStr)] string lpClassName, [MarshalAs(UnmanagedType.LPWStr)] string lpWindowName, uint dwStyle, int x, int y, int nWidth, int nHeight, IntPtr hWndParent, IntPtr hMenu, IntPtr hInstance, IntPtr lpParam);

    [DllImport("user32.dll", EntryPoint = "DefWindowProcW", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    private static extern IntPtr DefWindowProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll", EntryPoint = "DestroyWindow", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    private static extern bool DestroyWindow(IntPtr hWnd);

    [DllImport("user32.dll", EntryPoint = "IsWindow", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    private static extern bool IsWindow(IntPtr hWnd);

    [DllImport("user32.dll", EntryPoint = "PostMessageW", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    private static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

    public MessageWindow(string className, bool createMessageOnlyWindow, WindowProcDelegate staticCustomWndProcDelegate) {

        // An empty class name is rejected with the same exception as a null one.
        if(string.IsNullOrEmpty(className)) throw new ArgumentNullException("className");
        if(staticCustomWndProcDelegate == null) throw new ArgumentNullException("staticCustomWndProcDelegate");

        // The tracker id is what ties native messages back to this object, so it must exist before
        // the window is created.
        _instanceId = ObjectInstanceTracker.Default.Register(this);
        _className = className;
        wndProc = StaticWndProc;
        this.customWndProc = staticCustomWndProcDelegate;
        registerClassAttempts = 0;

        var wndClass = new WindowClassEx();
        wndClass.lpfnWndProc = Marshal.GetFunctionPointerForDelegate(wndProc);
        // Tries the given name, then the name with a count appended: "Foo", "Foo1", "Foo2" and so
        // on up to "Foo19", for 20 attempts before giving up.
        while(atom == 0 && registerClassAttempts < registerClassRetryCount) {

            wndClass.classNameField = className;

            atom = RegisterClass(ref wndClass);

            if(atom != 0) break; // registered

            registerClassAttempts++;
            className = _className + registerClassAttempts;
        }
        if(atom == 0) throw new Exception("Could not register window class!");
        // Records the suffixed name so Dispose unregisters the class that was really registered.
        if(_className != className) _className = className;

        if(createMessageOnlyWindow) {
            // The id travels as lpParam and reaches StaticWndProc inside WM_CREATE's creation
            // structure.
            _hWnd = CreateMessageOnlyWindow(className, new IntPtr((int)_instanceId));
        } else {
            _hWnd = CreateMainWindow(className, new IntPtr((int)_instanceId));
        }
    }

    ~MessageWindow() {
        Dispose(false);
    }

    public void Dispose() {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    private void Dispose(bool disposing) {
        if(isDisposed) return;
        // Only the explicit Dispose path removes the tracker entry; the finalizer path leaves it
        // registered.
        if(disposing) ObjectInstanceTracker.Default.Unregister(_instanceId);

        // Close the window
        if(_hWnd != IntPtr.Zero) {
            // The finalizer thread cannot destroy the window, and the class cannot go while it
            // exists: ask the window's own thread to close it and keep its procedure reachable.
            if(!disposing) {
                // The returned handle is discarded, so the procedure delegate stays pinned and the
                // posted close can still be dispatched after this object is collected.
                GCHandle.Alloc(wndProc);
                PostMessage(_hWnd, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                // Returns before unregistering the class because the window still exists at this
                // point.
                isDisposed = true;
                return;
            }
            // The window has to be gone before the class below can be unregistered.
            DestroyWindow(_hWnd);
            _hWnd = IntPtr.Zero; // set it to zero so we don't try to destroy it again
        }

        // Unregister window class
        if(atom != 0 && !string.IsNullOrEmpty(_className)) UnregisterClass(_className, IntPtr.Zero);

        isDisposed = true;
    }

    private IntPtr CreateMainWindow(string className, IntPtr instanceId) {
        // Zero size, no style bits and no parent, so the window is created without WS_VISIBLE and
        // stays hidden.
        return CreateWindowEx(0u, className, string.Empty, 0u, 0, 0, 0, 0, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, instanceId);
    }

    private IntPtr CreateMessageOnlyWindow(string className, IntPtr instanceId) {
        // The HWND_MESSAGE parent makes the window message-only: it has no visible form but can
        // receive sent and posted messages.
        return CreateWindowEx(0u, className, string.Empty, 0u, 0, 0, 0, 0, WndProcHolder.HWND_MESSAGE, IntPtr.Zero, IntPtr.Zero, instanceId);
    }

    /// <summary>
    /// Static so that AOT runtimes can marshal it as a native callback; per-object data is
    /// therefore recovered through the window's user data.
    /// </summary>
    [MonoPInvokeCallback(typeof(WindowProcDelegate))]
    private static unsafe IntPtr StaticWndProc(IntPtr hWnd, UInt32 msg, IntPtr wParam, IntPtr lParam) {

        if(hWnd == IntPtr.Zero) {
            return DefWindowProc(hWnd, msg, wParam, lParam);
        }
        IntPtr customUserData = IntPtr.Zero;
        uint index = 0;
        bool doCustomWndProc = false;
        // Runs exactly once; it only groups the two ways of obtaining the tracker id.
        do {
            if(msg == WM_CREATE) {
                // During WM_CREATE, lParam points to the creation structure whose first field is
                // the lpParam given to CreateWindowEx, the tracker id. The custom procedure is not
                // called for this message.
                customUserData = (lParam == IntPtr.Zero) ? IntPtr.Zero : ((CreateStructInfo*)lParam.ToPointer())->lpCreateParams;
            } else {
                // Later messages read back whatever id is stored, which is zero before WM_CREATE
                // has stored one.
                IntPtr data = UserWindowApi.GetWindowLong(hWnd, GWL_USERDATA);
                index = (uint)data.ToInt32();
                doCustomWndProc = true;
            }
        } while(false);

        //init our refs to the library before we even call DefWindowProc
        if(msg == WM_CREATE) {
            if(customUserData != IntPtr.Zero) {
                // Stored before DefWindowProc runs so that every following message can find the
                // instance.
                UserWindowApi.SetWindowLong(hWnd, GWL_USERDATA, customUserData);
            }
        }

        MessageWindow instance;
        // The custom procedure's return value is discarded and DefWindowProc still produces the
        // result. An instance removed from the tracker by Dispose is not found and is skipped.
        if(doCustomWndProc && ObjectInstanceTracker.Default.TryGetInstance<MessageWindow>(index, out instance)) instance.customWndProc(hWnd, msg, wParam, lParam);

        return DefWindowProc(hWnd, msg, wParam, lParam);
    }

    public void SetCustomWndProc(WindowProcDelegate customWndProc) {
        // The next dispatched message uses the new delegate.
        this.customWndProc = customWndProc;
    }

    /// <summary>
    /// StdCall matches the Win32 WNDPROC calling convention.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate IntPtr WindowProcDelegate(IntPtr hWnd, UInt32 msg, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// The layout matches WNDCLASSW as RegisterClassW expects, with the first field taking the
    /// place of the style bits; left at zero, it requests no class styles.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WindowClassEx {
        public UInt32 cbSize;
        public IntPtr lpfnWndProc;
        public Int32 cbClsExtra;
        public Int32 cbWndExtra;
        public IntPtr hInstance;
        public IntPtr hIcon;
        public IntPtr hCursor;
        public IntPtr hbrBackground;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string menuName;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string classNameField;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CreateStructInfo {
        public IntPtr lpCreateParams;
        public IntPtr hInstance;
        public IntPtr hMenu;
        public IntPtr hwndParent;
        public Int32 cy;
        public Int32 cx;
        public Int32 y;
        public Int32 x;
        public Int32 style;
        public IntPtr lpszName;
        public IntPtr lpszClass;
        public UInt32 dwExStyle;
    }
}
