/*
 * Wraps a Win32 window, either ordinary or message-only, so that its messages reach a managed
 * callback. The constructor registers a window class whose procedure is the static
 * StaticWindowProc, renaming the class on collision, then creates the window with this object's
 * tracker ID as creation data. On WM_CREATE that ID is stored in the window's user data. On later
 * messages it is read back, the owning MessageWindow is found through ObjectInstanceTracker, and
 * its custom callback runs before DefWindowProc. Dispose destroys the window and then unregisters
 * the class.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using Rewired.Utils.Classes.Utility;
using Rewired.Utils.Attributes;

internal class MessageWindow : IDisposable
{

    #region Structures

    /// <summary>
    /// Mirrors the Win32 CREATESTRUCT layout that lParam points to during WM_CREATE. Only
    /// lpCreateParams is read, and it carries the instance ID passed to CreateWindowEx.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CreateParamsStruct
    {
        public nint lpCreateParams;
        public nint hInstance;
        public nint hMenu;
        public nint hwndParent;
        public int cy;
        public int cx;
        public int y;
        public int x;
        public int style;
        public nint lpszName;
        public nint lpszClass;
        public uint dwExStyle;
    }

    /// <summary>
    /// Field order follows the WNDCLASS layout that RegisterClassW expects. Everything but the
    /// procedure and the class name is left zero or null.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WindowClassEx
    {
        public uint style;
        public nint lpfnWndProc;
        public int cbClsExtra;
        public int cbWndExtra;
        public nint hInstance;
        public nint hIcon;
        public nint hCursor;
        public nint hbrBackground;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string lpszMenuName;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string lpszClassName;
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate nint WindowProcDelegate(nint hWnd, uint msg, nint wParam, nint lParam);

    #endregion
    #region Fields

    private readonly ushort classAtom;
    private readonly string className;
    private bool disposed;
    private nint handle;
    private int registerAttempts;
    private uint instanceId;
    /// <summary>
    /// Holding the delegate in a field keeps it reachable as long as this object, so the function
    /// pointer handed to RegisterClass stays valid.
    /// </summary>
    private WindowProcDelegate windowProcDelegate;
    /// <summary>
    /// Called by StaticWindowProc for each message after WM_CREATE. Its return value is ignored.
    /// </summary>
    private WindowProcDelegate customWindowProc;

    #endregion
    #region Constants

    private const int MaxRegisterAttempts = 20;
    private const int ReservedMessageId = 0x582;
    private const uint WmCreate = 1;

    #endregion
    #region Properties

    public nint Handle
    {
        get { return this.handle; }
    }

    public uint InstanceId
    {
        get { return this.instanceId; }
    }

    /// <summary>
    /// The zero check means IsWindow is only asked about a handle that was actually created.
    /// IsWindow reports false once that window no longer exists.
    /// </summary>
    public bool HasLiveWindow
    {
        get {
            if (this.handle == IntPtr.Zero) return false;
            return IsWindow(this.handle);
        }
    }

    #endregion Properties

    #region Methods
    #region Standard Methods

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    ~MessageWindow() { Dispose(false); }

    /// <summary>
    /// Runs at most once. Tracker unregistration happens only on explicit Dispose, not from the
    /// finalizer. The window is destroyed before its class is unregistered, because Win32 will not
    /// unregister a class that still has windows.
    /// </summary>
    private void Dispose(bool disposing)
    {
        if (this.disposed) return;
        if (disposing)
        {
            ObjectInstanceTracker.Default.Unregister(this.instanceId);
        }
        if (this.handle != IntPtr.Zero)
        {
            DestroyWindow(this.handle);
            this.handle = IntPtr.Zero;
        }
        // Passes a zero hInstance, matching the zero hInstance used when the class was registered.
        if (this.classAtom != 0 && !string.IsNullOrEmpty(this.className)) UnregisterClass(this.className, IntPtr.Zero);
        this.disposed = true;
    }

    public MessageWindow(string className, bool createMessageOnlyWindow, WindowProcDelegate staticCustomWndProcDelegate)
    {
        // An empty name is rejected with the same exception as null.
        if (string.IsNullOrEmpty(className)) throw new ArgumentNullException("className");
        if (staticCustomWndProcDelegate == null) throw new ArgumentNullException("staticCustomWndProcDelegate");
        // Create instance tracking handle
        this.instanceId = ObjectInstanceTracker.Default.Register(this);
        this.className = className;
        // The native procedure is static and finds this instance through the tracker ID rather
        // than through a captured reference.
        this.windowProcDelegate = new WindowProcDelegate(StaticWindowProc);
        this.customWindowProc = staticCustomWndProcDelegate;
        this.registerAttempts = 0;
        // Register the window class
        {
            WindowClassEx wndClass = new WindowClassEx();
            wndClass.lpfnWndProc = Marshal.GetFunctionPointerForDelegate(this.windowProcDelegate);
            // Tries "Foo", then "Foo1", "Foo2" and so on, always appending to the original name,
            // so names never grow like "Foo12". After "Foo19" fails, registerAttempts reaches 20
            // and the constructor throws.
            while (this.classAtom == 0)
            {
                // Try again MaxRegisterAttempts times, else give up
                if (this.registerAttempts >= MessageWindow.MaxRegisterAttempts)
                {
                    throw new Exception("Could not register window class!");
                }
                wndClass.lpszClassName = className;
                this.classAtom = RegisterClass(ref wndClass);
                if (this.classAtom == 0)
                {
                    this.registerAttempts++;
                    // Class still exists. Give it a new name and try again.
                    className = this.className + this.registerAttempts;
                }
            }
            // Record ClassName for Unreg in case another form uses it and Unreg's before us
            this.className = className;
        }
        // Create window
        if (!createMessageOnlyWindow)
        {
            // The uint ID is cast to int and widened. StaticWindowProc reverses this with ToInt32
            // and a uint cast, so large IDs round-trip: 0xFFFFFFFF becomes -1 and then 0xFFFFFFFF
            // again.
            this.handle = CreateWindow(className, new nint((int)this.instanceId));
        }
        else
        {
            this.handle = CreateMessageOnlyWindow(className, new nint((int)this.instanceId));
        }
    }

    private nint CreateWindow(string className, nint createParams)
    {
        return CreateWindowEx(0, className, string.Empty, 0, 0, 0, 0, 0, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, createParams);
    }

    private nint CreateMessageOnlyWindow(string className, nint createParams)
    {
        // Passing HWND_MESSAGE as the parent makes a message-only window, which is never shown and
        // receives no broadcast messages.
        return CreateWindowEx(0, className, string.Empty, 0, 0, 0, 0, 0, NativeConstants.HWND_MESSAGE, IntPtr.Zero, IntPtr.Zero, createParams);
    }

    [MonoPInvokeCallback(typeof(WindowProcDelegate))]
    private static unsafe nint StaticWindowProc(nint hWnd, uint msg, nint wParam, nint lParam)
    {
        if (hWnd != IntPtr.Zero)
        {
            bool hasInstanceId = false;
            uint instanceId = 0;
            // On WM_CREATE the ID is saved under index -21, GWLP_USERDATA. hasInstanceId stays
            // false here, so the custom callback is not called for WM_CREATE itself.
            if (msg == MessageWindow.WmCreate)
            {
                CreateParamsStruct* createStructPtr = (CreateParamsStruct*)(void*)lParam;
                if (createStructPtr->lpCreateParams != IntPtr.Zero)
                {
                    WindowLongHelper.SetWindowLongPtr(hWnd, -21, createStructPtr->lpCreateParams);
                }
            }
            else
            {
                // Messages that arrive before WM_CREATE, such as WM_NCCREATE, read back 0, because
                // the user data starts at zero.
                instanceId = (uint)WindowLongHelper.GetWindowLongPtr(hWnd, -21).ToInt32();
                hasInstanceId = true;
            }
            {
                MessageWindow window;
                // The instance is looked up on every message, so a callback swapped in by
                // SetCustomWindowProc takes effect on the next message.
                if (hasInstanceId && ObjectInstanceTracker.Default.TryGetInstance<MessageWindow>(instanceId, out window))
                {
                    window.customWindowProc(hWnd, msg, wParam, lParam);
                }
            }
        }
        // The result always comes from DefWindowProc, even when the custom callback ran or hWnd
        // was zero.
        return DefWindowProc(hWnd, msg, wParam, lParam);
    }

    /// <summary>
    /// Replaces the callback that StaticWindowProc invokes for this window.
    /// </summary>
    public void SetCustomWindowProc(WindowProcDelegate windowProc)
    {
        customWindowProc = windowProc;
    }
    #endregion Standard Methods
    #region PInvoke

    [DllImport("user32.dll", EntryPoint="RegisterClassW", SetLastError=true)]
    [return: MarshalAs(UnmanagedType.U2)]
    [SuppressUnmanagedCodeSecurity]
    private static extern ushort RegisterClass([In] ref WindowClassEx p0);

    [DllImport("user32.dll", EntryPoint="UnregisterClassW", SetLastError=true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    [SuppressUnmanagedCodeSecurity]
    private static extern bool UnregisterClass([In, MarshalAs(UnmanagedType.LPWStr)] string p0, nint p1);

    [DllImport("user32.dll", EntryPoint="CreateWindowExW", SetLastError=true)]
    [SuppressUnmanagedCodeSecurity]
    private static extern nint CreateWindowEx(uint p0, [MarshalAs(UnmanagedType.LPWStr)] string p1, [MarshalAs(UnmanagedType.LPWStr)] string p2, uint p3, int p4, int p5, int p6, int p7, nint p8, nint p9, nint p10, nint p11);

    [DllImport("user32.dll", EntryPoint="DefWindowProcW", SetLastError=true)]
    [SuppressUnmanagedCodeSecurity]
    private static extern nint DefWindowProc(nint p0, uint p1, nint p2, nint p3);

    [DllImport("user32.dll", EntryPoint="DestroyWindow", SetLastError=true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    [SuppressUnmanagedCodeSecurity]
    private static extern bool DestroyWindow(nint p0);

    [DllImport("user32.dll", EntryPoint="IsWindow", SetLastError=true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    [SuppressUnmanagedCodeSecurity]
    private static extern bool IsWindow(nint p0);

    #endregion



    #endregion Methods
}
