/*
 * Registers a Win32 window class and creates a hidden window, or a message-only one, whose
 * messages reach a caller-supplied handler. The constructor registers the instance with
 * ObjectInstanceTracker and passes the resulting id as the window creation parameter. The static
 * OnDispatchMessage stores that id in the window's user data on WM_CREATE and uses it on later
 * messages to find the instance and call its custom handler. Dispose destroys the window,
 * unregisters the class and removes the tracker entry.
 */
using Rewired.Utils.Attributes;
using Rewired.Utils.Classes.Utility;
using System;
using System.Runtime.InteropServices;
using System.Security;

internal class MessageWindow : IDisposable {

    private const int MaxClassNameAttempts = 20; // the number of class names to try before throwing an exception
    private const int ErrorClassAlreadyExists = 1410;
    private const uint WM_CREATE = 1;
    /// <summary>
    /// Index of the per-window user-data slot used with SetWindowLongPtr and GetWindowLongPtr,
    /// where the tracker id is kept.
    /// </summary>
    private const int GWLP_USERDATA = -21;

    /// <summary>
    /// Class atom returned by RegisterClassW; nonzero means registration succeeded.
    /// </summary>
    private readonly ushort _registrationValue;
    /// <summary>
    /// Holds the name that actually registered, which may carry a numeric suffix, so Dispose
    /// unregisters the right class.
    /// </summary>
    private readonly string _registrationName;
    private bool _disposed;
    private IntPtr _windowHandle;
    private int _registerTryCount;
    /// <summary>
    /// Tracker id; it is the only link from the static window procedure back to this instance.
    /// </summary>
    private uint _dispatchHookId;

    // Protection from garbage collection:
    private WindowProcDelegate _staticWndProcDelegate;
    /// <summary>
    /// Called for messages other than WM_CREATE whose stored id maps to this instance; its return
    /// value is discarded in favour of DefWindowProcW's.
    /// </summary>
    private WindowProcDelegate _customWndProcDelegate;

    [DllImport("user32.dll", EntryPoint = "RegisterClassW", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    private static extern ushort RegisterClassW([In] ref WindowClassEx lpWndClass);

    [DllImport("user32.dll", EntryPoint = "UnregisterClassW", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    private static extern bool UnregisterClassW([MarshalAs(UnmanagedType.LPWStr)] string lpClassName, IntPtr hInstance);

    [DllImport("user32.dll", EntryPoint = "CreateWindowExW", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    private static extern IntPtr CreateWindowExW(
        uint dwExStyle,
        [MarshalAs(UnmanagedType.LPWStr)] string lpClassName,
        [MarshalAs(UnmanagedType.LPWStr)] string lpWindowName,
        uint dwStyle,
        int x,
        int y,
        int nWidth,
        int nHeight,
        IntPtr hWndParent,
        IntPtr hMenu,
        IntPtr hInstance,
        IntPtr lpParam);

    [DllImport("user32.dll", EntryPoint = "DefWindowProcW", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    private static extern IntPtr DefWindowProcW(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll", EntryPoint = "DestroyWindow", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    private static extern bool DestroyWindow(IntPtr hWnd);

    [DllImport("user32.dll", EntryPoint = "IsWindow", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    private static extern bool IsWindow(IntPtr hWnd);

    public IntPtr WindowHandle { get { return _windowHandle; } }
    public uint InstanceId { get { return _dispatchHookId; } }

    public bool IsValid {
        get {
            // A zero handle means creation failed or Dispose already ran; otherwise IsWindow
            // checks that the window still exists.
            if(_windowHandle == IntPtr.Zero) return false;
            return IsWindow(_windowHandle);
        }
    }

    public void Dispose() {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    ~MessageWindow() {
        Dispose(false);
    }

    /// <summary>
    /// calledByUser is false when the finalizer calls this, and then the tracker entry is left
    /// alone; the _disposed flag turns repeat calls into no-ops.
    /// </summary>
    private void Dispose(bool calledByUser) {
        if(_disposed) return;

        // remove the window from the instance tracker
        if(calledByUser) ObjectInstanceTracker.Default.Unregister(_dispatchHookId);

        // destroy window
        if(_windowHandle != IntPtr.Zero) {
            DestroyWindow(_windowHandle);
            _windowHandle = IntPtr.Zero;
        }
        // unregister window class
        if(_registrationValue > 0 && !string.IsNullOrEmpty(_registrationName)) {
            UnregisterClassW(_registrationName, IntPtr.Zero);
        }

        _disposed = true;
    }

    public MessageWindow(string className, bool createMessageOnlyWindow, WindowProcDelegate staticCustomWndProcDelegate) {
        if(string.IsNullOrEmpty(className)) throw new System.ArgumentNullException("className");
        if(staticCustomWndProcDelegate == null) throw new System.ArgumentNullException("staticCustomWndProcDelegate");

        // Registering first yields the id that has to travel as the creation parameter, so
        // WM_CREATE can store it.
        _dispatchHookId = ObjectInstanceTracker.Default.Register(this);

        _registrationName = className;
        _staticWndProcDelegate = OnDispatchMessage;
        _customWndProcDelegate = staticCustomWndProcDelegate;

        _registerTryCount = 0;

        WindowClassEx wndClass = new WindowClassEx();
        // Retries on any registration failure, each time appending the attempt count to the
        // original name: "Foo" fails, then "Foo1", "Foo2" and so on are tried, up to "Foo19". The
        // 20th failure throws.
        while(true) {
            wndClass.WndProc = Marshal.GetFunctionPointerForDelegate(_staticWndProcDelegate);
            wndClass.WindowClassName = className;
            _registrationValue = RegisterClassW(ref wndClass);
            if(_registrationValue == 0) {
                this._registerTryCount++;
                if(_registerTryCount >= MaxClassNameAttempts) { // Could not register any of the names
                    throw new System.Exception("Could not register window class!");
                }
                className = _registrationName + _registerTryCount;
                continue;
            }
            if(_registrationName != className) _registrationName = className;
            break;
        }

        if(createMessageOnlyWindow) {
            // The tracker id is passed as lpParam and arrives in WM_CREATE's CREATESTRUCT as
            // CreateParams.
            _windowHandle = CreateMessageOnlyWindow(className, new IntPtr((int)_dispatchHookId));
        } else {
            _windowHandle = CreateWindow(className, new IntPtr((int)_dispatchHookId));
        }
    }

    /// <summary>
    /// Zero position, size and style, and no WS_VISIBLE, so this top-level window is never shown.
    /// </summary>
    private IntPtr CreateWindow(string lpClassName, IntPtr lParam) {
        return CreateWindowExW(
            0,
            lpClassName,
            string.Empty,
            0,
            0, // x
            0, // y
            0, // nWidth
            0, // nHeight
            IntPtr.Zero,
            IntPtr.Zero,
            IntPtr.Zero,
            lParam);
    }

    /// <summary>
    /// Parenting to HWND_MESSAGE makes a message-only window: it receives sent messages but is
    /// never visible.
    /// </summary>
    private IntPtr CreateMessageOnlyWindow(string lpClassName, IntPtr lParam) {
        return CreateWindowExW(
            0,
            lpClassName,
            string.Empty,
            0,
            0, // x
            0, // y
            0, // nWidth
            0, // nHeight
            SystemMetric.HWND_MESSAGE,
            IntPtr.Zero,
            IntPtr.Zero,
            lParam);
    }

    /// <summary>
    /// Kept static and marked as a native callback, so one function pointer serves every instance;
    /// the instance is found through the id in the window's user data.
    /// </summary>
    [MonoPInvokeCallback(typeof(WindowProcDelegate))]
    private static IntPtr OnDispatchMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam) {
        if(hWnd == IntPtr.Zero) return DefWindowProcW(hWnd, msg, wParam, lParam); // window is not created yet

        bool isData = false;
        uint dispatchHookId = 0;
        // WM_CREATE is not forwarded to the custom handler; instead the id in CreateParams is
        // saved for the messages that follow.
        if(msg == WM_CREATE) { // store the instance id in the window user data
            CreateWindowParams createStruct = (CreateWindowParams)Marshal.PtrToStructure(lParam, typeof(CreateWindowParams));
            if(createStruct.CreateParams != IntPtr.Zero) {
                NativeKeyboardApi.SetWindowLongPtr(hWnd, GWLP_USERDATA, createStruct.CreateParams);
            }
        } else { // get the instance id
            // If the tracker no longer holds this id, for example after Dispose unregistered it,
            // the lookup below fails and the custom handler is skipped.
            dispatchHookId = (uint)NativeKeyboardApi.GetWindowLongPtr(hWnd, GWLP_USERDATA).ToInt32();
            isData = true;
        }

        MessageWindow instance;
        if(isData && ObjectInstanceTracker.Default.TryGetInstance<MessageWindow>(dispatchHookId, out instance)) {
            instance._customWndProcDelegate(hWnd, msg, wParam, lParam);
        }
        // DefWindowProcW always runs, so the custom handler can observe messages but cannot
        // replace default processing.
        return DefWindowProcW(hWnd, msg, wParam, lParam);
    }

    /// <summary>
    /// Takes effect from the next message OnDispatchMessage routes to this instance.
    /// </summary>
    public void SetWindowProcHandler(WindowProcDelegate d) {
        _customWndProcDelegate = d;
    }

    /// <summary>
    /// StdCall matches the Win32 window-procedure convention, so the delegate can be marshaled to a
    /// native function pointer.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate IntPtr WindowProcDelegate(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CreateWindowParams {
        public IntPtr CreateParams;
        public IntPtr Instance;
        public IntPtr Menu;
        public IntPtr ParentWindow;
        public int Height;
        public int Width;
        public int Y;
        public int X;
        public int Style;
        public IntPtr WindowName;
        public IntPtr ClassName;
        public uint ExtendedStyle;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WindowClassEx {
        public uint ClassStyle;
        public IntPtr WndProc;
        public int Style;
        public int ClassExtraBytes;
        public IntPtr Instance;
        public IntPtr Icon;
        public IntPtr Cursor;
        public IntPtr Background;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string MenuName;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string WindowClassName;
    }
}
