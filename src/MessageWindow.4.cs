using System;
using System.Runtime.InteropServices;
using System.Security;

using Rewired.Utils.Classes.Utility;
using Rewired.Utils.Attributes;

/// <summary>
/// Hidden window used to receive window messages.
/// </summary>
class MessageWindow : System.IDisposable {

    #region Default WndProc Callback

    [MonoPInvokeCallback(typeof(Win32WndProc))]
    static unsafe IntPtr StaticWndProc(IntPtr hWnd, UInt32 msg, IntPtr wParam, IntPtr lParam) {
        // A null handle has no user data to read, so it goes straight to default processing.
        if (hWnd == IntPtr.Zero)
            return (DefWindowProcW(hWnd, msg, wParam, lParam));
        var handled = false;
        var customWndProcRef = default(UInt32);
        switch(msg) {
            case WM_CREATE: {
                // Store the instance id passed to CreateWindowEx in the window's user data
                var createStruct = (CREATESTRUCTW*)lParam.ToPointer();
                // A null create parameter leaves the user data at zero, so later lookups use id 0.
                if(createStruct->lpCreateParams != IntPtr.Zero) {
                    NativeKeyboard.SetWindowLongPtr(hWnd, GWLP_USERDATA, createStruct->lpCreateParams);
                }
                break;
            }
            default: {
                var nativeManagerRef = NativeKeyboard.GetWindowLongPtr(hWnd, GWLP_USERDATA);
                // The user data holds the instance id widened to a pointer at creation. Truncating
                // back to 32 bits and reinterpreting as unsigned restores it; an id of 0x80000000
                // goes to Int32 -2147483648 on creation and back to 2147483648 here.
                customWndProcRef = unchecked((UInt32)nativeManagerRef.ToInt32());
                handled = true;
                break;
            }
        }
        // Dispatch to object's custom WndProc delegate
        MessageWindow me;
        // Only messages other than WM_CREATE are forwarded, so the custom handler never sees
        // WM_CREATE. The instance is looked up by id, not held by reference, so a disposed,
        // unregistered instance is skipped rather than called.
        if(handled && ObjectInstanceTracker.Default.TryGetInstance<MessageWindow>(customWndProcRef, out me)) {
            me._StaticCustomWndProcDelegate(hWnd, msg, wParam, lParam);
        }

        // The default procedure always runs, even after the custom handler, so the custom
        // handler's return value is discarded and default processing is never suppressed.
        return (DefWindowProcW(hWnd, msg, wParam, lParam));
    }

    #endregion

    #region Instance

    #region Fields

    const int MaxClassNameRetries = 20;
    const UInt32 WM_CREATE = 1;
    const int GWLP_USERDATA = -21;

    readonly string _className;
    readonly ushort _classAtom;

    bool disposed;
    IntPtr _windowHandle;

    int _classNameRetryCount;


    /// <summary>
    /// Unique identifier. Used by the default WndProc to get the custom WndProc to invoke.
    /// </summary>
    UInt32 _objectInstanceId;
    Win32WndProc _windowProcDelegate;
    Win32WndProc _StaticCustomWndProcDelegate;

    #endregion

    #region Properties

    /// <summary>
    /// Gets the window handle for the hidden window.
    /// </summary>
    public IntPtr Handle { get { return _windowHandle; } }

    /// <summary>
    /// Gets an instance ID unique to this instance.
    /// </summary>
    public UInt32 objectInstanceId { get { return _objectInstanceId; } }

    /// <summary>
    /// Gets whether the object is valid (the window handle is valid).
    /// </summary>
    public bool valid {
        get {
            // IsWindow catches a handle the system has already destroyed while the field is still
            // set.
            if(_windowHandle != IntPtr.Zero) return IsWindow(_windowHandle);
            return false;
        }
    }

    #endregion

    #region Methods

    #region Create

    /// <summary>
    /// Destructor
    /// </summary>
    ~MessageWindow() { Dispose(false); }
    void Dispose(bool disposing) {
        if(disposed) return;
        if(disposing) {
            // Only an explicit Dispose unregisters from the tracker. A finalizer run skips it,
            // though the window and class are still destroyed.
            ObjectInstanceTracker.Default.Unregister(_objectInstanceId); // unregister ourselves from the tracker
        }
        // Destroy the window
        if(_windowHandle != IntPtr.Zero) {
            DestroyWindow(_windowHandle);
            _windowHandle = IntPtr.Zero;
        }
        // Unregistering uses the stored name, which may carry a numeric suffix.
        if(_classAtom != 0 && !string.IsNullOrEmpty(_className)) UnregisterClassW(_className, IntPtr.Zero); // unregister the class
        disposed = true;
    }

    /// <summary>
    /// Creates an instance of <see cref="MessageWindow"/>.
    /// 
    /// </summary>
    /// <param name="className">window class name</param>
    /// <param name="createMessageOnlyWindow">Create a Message-Only window</param>
    /// <param name="staticCustomWndProcDelegate">
    /// WndProc delegate to send event messages to.
    /// 
    /// </param>
    public MessageWindow(string className, bool createMessageOnlyWindow, Win32WndProc staticCustomWndProcDelegate) {

        if(string.IsNullOrEmpty(className)) throw new System.ArgumentNullException("className");
        if(staticCustomWndProcDelegate == null) throw new System.ArgumentNullException("staticCustomWndProcDelegate");

        // Register this object instance to the tracker
        _objectInstanceId = ObjectInstanceTracker.Default.Register(this);

        _className = className;
        _windowProcDelegate = StaticWndProc;
        _StaticCustomWndProcDelegate = staticCustomWndProcDelegate;
        _classNameRetryCount = 0;

        // Register the window class
        var wndClass = new WNDCLASS();
        // The delegate is kept in a field because the native class holds only the function
        // pointer; if the delegate were collected, callbacks would land on a freed thunk.
        wndClass.lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_windowProcDelegate);
        // Registration fails when the name is already taken, so numbered suffixes are tried. For
        // "Foo", the attempts are "Foo", "Foo1", "Foo2" and so on up to "Foo19", 20 attempts in
        // all.
        while(_classAtom == 0 && _classNameRetryCount < MaxClassNameRetries) {
            wndClass.lpszClassName = className;
            _classAtom = RegisterClassW(ref wndClass);
            if(_classAtom != 0) break; //  we succeeded, exit loop
            // try again with a slightly different class name
            _classNameRetryCount++;
            className = _className + _classNameRetryCount;
        }
        // The instance is already registered with the tracker at this point, so this throw leaves
        // that entry in place.
        if(_classAtom == 0) throw new Exception("Could not register window class!");

        // Update class name to actual name in case the class name was changed
        if(_className != className) _className = className;

        // Create the window handle
        if(createMessageOnlyWindow)
            _windowHandle = CreateMessageOnlyWindow(className, new IntPtr((int)_objectInstanceId));
        else _windowHandle = CreateNonOverlappingWindow(className, new IntPtr((int)_objectInstanceId));

    }

    // Creates a hidden top-level window
    IntPtr CreateNonOverlappingWindow(string windowClassName, IntPtr createParam) {
        return CreateWindowExW(
            0u,
            windowClassName, // window class name
            string.Empty, // title
            0u,
            0, 0, 0, 0,
            IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, createParam
            );
    }

    // Creates a message-only window
    IntPtr CreateMessageOnlyWindow(string windowClassName, IntPtr createParam) {
        return CreateWindowExW(
            0u,
            windowClassName, // window class name
            string.Empty, // title
            0u,
            0, 0, 0, 0,
            KeyboardIdentifierSource.HWND_MESSAGE, IntPtr.Zero, IntPtr.Zero, createParam
            );
    }

    #endregion

    #region Public

    /// <summary>
    /// This replaces the target for later messages. Since the constructor rejects null but this
    /// does not, a null here would fail when the next message is dispatched.
    /// </summary>
    public void SetWindowProc(Win32WndProc wndProc) {
        _StaticCustomWndProcDelegate = wndProc;
    }

    #endregion

    #region Dispose

    /// <summary>
    /// Disposes the instance.
    /// </summary>
    public void Dispose() { Dispose(true); System.GC.SuppressFinalize(this); }

    #endregion

    #endregion

    #endregion

    #region Lite P/Invoke

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct WNDCLASS {
        public UInt32 style;
        public IntPtr lpfnWndProc;
        public Int32 cbClsExtra;
        public Int32 cbWndExtra;
        public IntPtr hInstance;
        public IntPtr hIcon;
        public IntPtr hCursor;
        public IntPtr hbrBackground;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string lpszMenuName;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string lpszClassName;
    }


    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct CREATESTRUCTW {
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

    #region Win32 Native

    [SuppressUnmanagedCodeSecurity]
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "RegisterClassW")]
    static extern UInt16 RegisterClassW([In] ref WNDCLASS p0);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "UnregisterClassW")]
    static extern bool UnregisterClassW([MarshalAs(UnmanagedType.LPWStr)] string p0, IntPtr p1);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CreateWindowExW")]
    static extern IntPtr CreateWindowExW(UInt32 p0, [MarshalAs(UnmanagedType.LPWStr)] string p1, [MarshalAs(UnmanagedType.LPWStr)] string p2, UInt32 p3, Int32 p4, Int32 p5, Int32 p6, Int32 p7, IntPtr p8, IntPtr p9, IntPtr p10, IntPtr p11);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("user32.dll", SetLastError = true, EntryPoint = "DefWindowProcW")]
    static extern IntPtr DefWindowProcW(IntPtr p0, UInt32 p1, IntPtr p2, IntPtr p3);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("user32.dll", SetLastError = true, EntryPoint = "DestroyWindow")]
    static extern bool DestroyWindow(IntPtr p0);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "IsWindow")]
    static extern bool IsWindow(IntPtr p0);

    #endregion

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate IntPtr Win32WndProc(IntPtr hWnd, UInt32 msg, IntPtr wParam, IntPtr lParam);
    #endregion
}
