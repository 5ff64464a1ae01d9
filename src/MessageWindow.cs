/*
 * Wraps a Win32 window, optionally message-only, whose messages are routed to a replaceable
 * managed callback, and manages the fixed-timestep threads that poll input. MessageWindow gets an
 * id from the shared instance tracker, registers a window class, and creates the window with that
 * id as its creation parameter. The static window procedure saves the id on creation and uses it
 * on later messages to find the instance. InputThreadManager starts a main thread at the joystick
 * refresh rate, plus a second one at 100 when XInput is in use. It keeps the main rate current on
 * each Update loop, and Shutdown drains and disposes both threads.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

using Rewired;
using Rewired.Utils;
using Rewired.Utils.Classes.Utility;
using Rewired.Utils.Attributes;

/// <summary>
/// Owns one window handle and the class registered for it; Dispose destroys the window and
/// unregisters the class.
/// </summary>
internal class MessageWindow : IDisposable {
    /// <summary>
    /// One static procedure serves every instance, since the class holds a single function pointer.
    /// The instance is recovered from the id stored in the window's user-data slot. Whatever the
    /// custom procedure returns, the default procedure's result is what gets returned.
    /// </summary>
    [MonoPInvokeCallback(typeof(WindowProcDelegate))]
    private static unsafe IntPtr StaticWndProc(IntPtr hWnd, uint/*UInt32*/ msg, IntPtr wParam, IntPtr lParam) {
        // A null handle has no user data to read, so it goes straight to default handling.
        if(hWnd == IntPtr.Zero) return DefWindowProc(hWnd, msg, wParam, lParam);

        bool wType = false;
        uint/*UInt32*/ wId = 0u;
        // During creation the lParam points at the creation struct, whose CreateParams carries the
        // id passed to CreateWindowEx. The custom procedure is not called for this message,
        // because wType stays false.
        if(msg == /*WM_CREATE*/1u) {
            CreateWindowParams* cs = (CreateWindowParams*)(void*)lParam;
            if(cs->CreateParams != IntPtr.Zero) {
                rRUajVDTpFFDEEfCNJNSAcrxWrwU.SetWindowLongPtr(hWnd, /*GWL_USERDATA*/-21, cs->CreateParams);
            }
        } else {
            IntPtr objId = rRUajVDTpFFDEEfCNJNSAcrxWrwU.GetWindowLongPtr(hWnd, /*GWL_USERDATA*/-21);
            // Truncates to 32 bits, matching the int cast used when the id was passed at creation.
            wId = (uint/*UInt32*/)objId.ToInt32();
            wType = true;
        }

        MessageWindow instance;
        // After Dispose(true) unregisters the id, this lookup fails, so late messages get only
        // default handling.
        if(wType == true && Rewired.Utils.Classes.Utility.ObjectInstanceTracker.Default.TryGetInstance<MessageWindow>(wId, out instance)) {
            instance.customWndProc(hWnd, msg, wParam, lParam);
        }
        return DefWindowProc(hWnd, msg, wParam, lParam);
    }

    private readonly ushort/*UInt16*/ classAtom;
    private readonly string windowClassName;
    public IntPtr Handle { get { return hWnd; } }
    public uint/*UInt32*/ InstanceId { get { return instanceId; } }
    /// <summary>
    /// Also asks Windows, so a window destroyed elsewhere reads invalid even while the stored
    /// handle is non-zero.
    /// </summary>
    public bool IsValid { get { return hWnd != IntPtr.Zero && IsWindow(hWnd); } }
    private const int MaxRegistrationAttempts = 20;
    private const int ThreadCloseMessage = 1410;
    bool disposed;
    private IntPtr hWnd;
    int registrationAttempts;
    private uint instanceId;
    /// <summary>
    /// Holding the delegate in a field keeps it alive, so the function pointer given to
    /// RegisterClass stays callable for the instance's lifetime.
    /// </summary>
    private readonly WindowProcDelegate wndProcDelegate;
    private WindowProcDelegate customWndProc;

    public MessageWindow(string/*!*/ className, bool createMessageOnlyWindow, WindowProcDelegate/*!*/ staticCustomWndProcDelegate) {
        if(string.IsNullOrEmpty(className)) throw new ArgumentNullException("className");
        if(staticCustomWndProcDelegate == null) throw new ArgumentNullException("staticCustomWndProcDelegate");

        // The id must exist before CreateWindowEx, because the creation message arrives during
        // that call.
        instanceId = Rewired.Utils.Classes.Utility.ObjectInstanceTracker.Default.Register(this);
        windowClassName = className;
        wndProcDelegate = StaticWndProc;
        customWndProc = staticCustomWndProcDelegate;

        registrationAttempts = 0;
        WindowClass wc = new WindowClass();
        wc.WndProc = Marshal.GetFunctionPointerForDelegate(wndProcDelegate);
        // Retries with numbered names when registration fails. For "Foo", it tries "Foo", then
        // "Foo1" through "Foo19", which is 20 attempts, before throwing.
        while(classAtom == 0 && registrationAttempts < MaxRegistrationAttempts) {
            wc.ClassName = className;
            classAtom = RegisterClass(ref wc);
            if(classAtom != 0) break;
            registrationAttempts++;
            className = windowClassName + registrationAttempts;
        }
        if(classAtom == 0) throw new Exception("Could not register window class!");
        // Records the name that actually registered, so Dispose unregisters the right class.
        if(windowClassName != className) windowClassName = className;

        if(createMessageOnlyWindow) {
            // The id travels as the creation parameter and reaches StaticWndProc as CreateParams.
            hWnd = CreateMessageOnlyWindow(className, new IntPtr((int)instanceId));
        } else {
            hWnd = CreateWindow(className, new IntPtr((int)instanceId));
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
    /// The disposed flag makes repeated calls do nothing. The tracker entry is removed only on the
    /// explicit path, not from the finalizer.
    /// </summary>
    private void Dispose(bool disposing) {
        if(!disposed) {
            if(disposing) {
                Rewired.Utils.Classes.Utility.ObjectInstanceTracker.Default.Unregister(instanceId);
            }
            if(hWnd != IntPtr.Zero) {
                DestroyWindow(hWnd);
                hWnd = IntPtr.Zero;
            }
            if(classAtom != 0) {
                if(!string.IsNullOrEmpty(windowClassName)) {
                    // Unregisters by name with a null module handle, matching the zero Instance
                    // left in the class struct.
                    UnregisterClass(windowClassName, IntPtr.Zero);
                }
            }

            disposed = true;
        }
    }

    private IntPtr CreateWindow(string className, IntPtr createParams) {
        // Arguments are extended style, class, title, style, x, y, width, height, parent, menu,
        // module instance and creation parameter.
        return CreateWindowEx(0u, className, string.Empty, 0u, 0, 0, 0, 0, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, createParams);
    }

    private IntPtr CreateMessageOnlyWindow(string className, IntPtr createParams) {
        // Passing the HWND_MESSAGE value as parent makes Windows create a message-only window,
        // which is never shown and gets no broadcast messages.
        return CreateWindowEx(0u, className, string.Empty, 0u, 0, 0, 0, 0, xIKfNKEdswrvycUfQrmgROKzfPG.HWND_MESSAGE, IntPtr.Zero, IntPtr.Zero, createParams);
    }

    /// <summary>
    /// Later messages go to the new callback. It is read at each message, not captured at creation.
    /// </summary>
    public void SetCustomWndProc(WindowProcDelegate/*!*/ wndProc) {
        customWndProc = wndProc;
    }

    /// <summary>
    /// StdCall matches the calling convention Windows uses to call window procedures.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate IntPtr WindowProcDelegate(IntPtr hWnd, uint/*UInt32*/ msg, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// Mirrors WNDCLASSW field by field, with Unicode strings, so it can be passed to
    /// RegisterClassW.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct WindowClass {
        public uint/*UInt32*/ Size;
        public IntPtr WndProc;
        public int ClassExtraBytes;
        public int WindowExtraBytes;
        public IntPtr Instance;
        public IntPtr Icon;
        public IntPtr Cursor;
        public IntPtr Background;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string MenuName;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string ClassName;
    }

    [DllImport("user32.dll", EntryPoint = "RegisterClassW", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    private static extern UInt16 RegisterClass([In()] ref WindowClass p0);
    [DllImport("user32.dll", EntryPoint = "UnregisterClassW", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    private static extern bool UnregisterClass([MarshalAs(UnmanagedType.LPWStr)] string p0, IntPtr p1);

    [DllImport("user32.dll", EntryPoint = "CreateWindowExW", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    private static extern IntPtr CreateWindowEx(uint/*UInt32*/ p0,
                                                             [MarshalAs(UnmanagedType.LPWStr)] string p1,
                                                             [MarshalAs(UnmanagedType.LPWStr)] string p2,
                                                             uint/*DWORD*/ p3,
                                                             int p4,
                                                             int p5,
                                                             int p6,
                                                             int p7,
                                                             IntPtr p8,
                                                             IntPtr p9,
                                                             IntPtr p10,
                                                             IntPtr p11
                                                             );

    [DllImport("user32.dll", EntryPoint = "DefWindowProcW", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    private static extern IntPtr DefWindowProc(IntPtr p0, uint/*UInt32*/ p1, IntPtr p2, IntPtr p3);

    [DllImport("user32.dll", EntryPoint = "DestroyWindow", SetLastError = true)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    private static extern bool DestroyWindow(IntPtr /*HWND*/ p0);

    [DllImport("user32.dll", EntryPoint = "IsWindow", SetLastError = true)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    private static extern bool IsWindow(IntPtr /*HWND*/ p0);

    /// <summary>
    /// Mirrors CREATESTRUCTW. Only CreateParams is read, by StaticWndProc.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct CreateWindowParams {
        public IntPtr CreateParams;
        public IntPtr Instance;
        public IntPtr Menu;
        public IntPtr Parent;
        public int Height;
        public int Width;
        public int Y;
        public int X;
        public int Style;
        public IntPtr Name;
        public IntPtr ClassName;
        public uint ExStyle;
    }
}

/// <summary>
/// Static state shared by everyone, so Initialize must run once before the thread properties are
/// used, and Shutdown clears them for a later Initialize.
/// </summary>
internal static class InputThreadManager {
    const bool DebugMode = false;
    private static int/*Int32*/ joystickRefreshRate;
    private static ThreadHelper mainThreadHelper;
    private static ThreadHelper secondaryThreadHelper;
    public static int/*Int32*/ JoystickRefreshRate { get { return joystickRefreshRate; } }
    public static Rewired.Utils.Classes.Utility.ThreadHelper MainThreadHelper { get { return mainThreadHelper; } }
    public static Rewired.Utils.Classes.Utility.ThreadHelper SecondaryThreadHelper { get { return secondaryThreadHelper; } }
    public static ThreadHelper MainThreadHelperView { get { return mainThreadHelper; } }
    public static ThreadHelper SecondaryThreadHelperView { get { return secondaryThreadHelper; } }
    public static ThreadHelper MainThreadHelperAccessor { get { return mainThreadHelper; } }
    public static ThreadHelper MainThreadHelperReader { get { return mainThreadHelper; } }
    /// <summary>
    /// False before Initialize and after Shutdown, since the main helper is null then.
    /// </summary>
    public static bool IsRunning { get { return mainThreadHelper != null && mainThreadHelper.isRunning; } }
    public static void Initialize() {
        joystickRefreshRate = Rewired.ReInput.configVars.GetPlatformVar_joystickRefreshRate();
        if(mainThreadHelper != null) throw new Exception("Input Thread Manager is already initialized.");
        mainThreadHelper = Rewired.Utils.Classes.Utility.ThreadHelper.CreateFixedTimeStep(joystickRefreshRate, false, 0);
        mainThreadHelper.Start(true);
        // The second thread exists only when XInput is enabled or chosen as the primary Windows
        // input source; otherwise it stays null.
        if(Rewired.ReInput.configVars.useXInput || Rewired.ReInput.configuration.windowsStandalonePrimaryInputSource == Rewired.Platforms.WindowsStandalonePrimaryInputSource.XInput) {
            secondaryThreadHelper = Rewired.Utils.Classes.Utility.ThreadHelper.CreateFixedTimeStep(100, false, 0);
            secondaryThreadHelper.Start(true);
        }
        // Subscribed only after the main helper exists, because the handler writes to it.
        Rewired.ReInput.UpdateStartedEvent += OnUpdateStarted;
    }

    private static void OnUpdateStarted(Rewired.UpdateLoopType updateLoop) {
        // Only the Update loop is checked. A config change, for example from 240 to 120, is pushed
        // to the running thread's fixed step without restarting it.
        if(updateLoop != Rewired.UpdateLoopType.Update) return;
        int/*Int32*/ refreshRate = Rewired.ReInput.configVars.GetPlatformVar_joystickRefreshRate();
        if(joystickRefreshRate != refreshRate) {
            joystickRefreshRate = refreshRate;
            mainThreadHelper.fixedTimeStepFPS = refreshRate;
        }
    }

    public static void Shutdown() {
        // Unsubscribing first stops the handler from running after the main helper is set to null.
        Rewired.ReInput.UpdateStartedEvent -= OnUpdateStarted;
        if(mainThreadHelper != null) {
            // Queued actions are allowed to finish before the thread is disposed.
            mainThreadHelper.WaitForActionQueueToFinish();
            mainThreadHelper.Dispose();
            mainThreadHelper = null;
        }
        if(secondaryThreadHelper != null) {
            secondaryThreadHelper.WaitForActionQueueToFinish();
            secondaryThreadHelper.Dispose();
            secondaryThreadHelper = null;
        }
    }
}
