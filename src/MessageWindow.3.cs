/*
 * Wraps a hidden native window whose one static window procedure routes messages to a per-instance
 * managed callback, and runs the fixed-rate background threads for joystick input. A MessageWindow
 * registers itself with ObjectInstanceTracker, registers a window class and passes its tracker id
 * through CreateWindowExW. WndProc stores that id in the window's user data on WM_CREATE and reads
 * it back on later messages to find the owning instance. InputThreadManager keeps its threads in
 * static fields, so StartInputThreads must be followed by ShutdownInputThreads before it can be
 * called again.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using Rewired;
using Rewired.Utils;
using Rewired.Utils.Attributes;
using Rewired.Utils.Classes.Utility;

internal class MessageWindow : IDisposable {
	private const int MaxClassRegistrationAttempts = 20;
	private const int ReservedId = 1410;
	
    private readonly ushort classAtom;
	private readonly string className;
	private bool disposed;
    private IntPtr handle;
	/// <summary>
	/// Counts failed RegisterClassW calls; its value is also the suffix appended to the base class
	/// name for the next attempt.
	/// </summary>
	private int registrationAttempts;
	/// <summary>
	/// Key returned by the tracker, which also serves as the creation data of CreateWindowExW so
	/// the static WndProc can map a native handle back to this object.
	/// </summary>
	private uint instanceId;
	/// <summary>
	/// Holds the delegate whose function pointer is given to the native class, keeping it reachable
	/// so the garbage collector cannot reclaim it while the window may still call it.
	/// </summary>
	private WindowProcDelegate wndProcDelegate;
	/// <summary>
	/// Per-instance callback that WndProc forwards messages to; its return value is discarded, so
	/// it sees messages but does not set their result.
	/// </summary>
	private WindowProcDelegate customWndProc;

	#region internal-API_from-user32.dll
	// Windows API

	[DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	private static extern ushort RegisterClassW([In] ref WindowClass lpWndClass);

	[DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	private static extern bool UnregisterClassW([MarshalAs(UnmanagedType.LPWStr)] string lpClassName, IntPtr hInstance);

	[DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	private static extern IntPtr CreateWindowExW(
		uint dwExStyle, [MarshalAs(UnmanagedType.LPWStr)] string lpClassName, [MarshalAs(UnmanagedType.LPWStr)] string lpWindowName, uint dwStyle, int x, int y,
		int nWidth, int nHeight, IntPtr hWndParent, IntPtr hMenu, IntPtr hInstance, IntPtr lpParam);

	[DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	private static extern IntPtr DefWindowProcW(IntPtr hWnd, uint uMsg, IntPtr wParam, IntPtr lParam);

	[DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	private static extern bool DestroyWindow(IntPtr hWnd);

	[DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	private static extern bool IsWindow(IntPtr hWnd);
	
	#endregion

	#region external-API
	public IntPtr Handle{ // Window handle
		get { return handle; }
	}

	public uint InstanceId{// Registered object instance ID
		get { return instanceId; }
	}

	/// <summary>
	/// A zero handle gives false without a native call; otherwise IsWindow also reports false once
	/// the window has been destroyed outside this object.
	/// </summary>
	public bool IsAlive {
		get { return handle == IntPtr.Zero ? false : IsWindow(handle); }
	}

    public void Dispose() {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

	~MessageWindow() {
        Dispose(false);
	}

	/// <summary>
	/// The disposed flag makes this run once. The tracker entry is removed only on the explicit
	/// Dispose path; from the finalizer only the native window and class are released.
	/// </summary>
	private void Dispose(bool disposing) {
		if(disposed) {
			return;
		}
        if (disposing) {
			ObjectInstanceTracker.Default.Unregister(instanceId);
        }
		if(handle != IntPtr.Zero) {
			DestroyWindow(handle);
			handle = IntPtr.Zero;
		}
		// Unregisters under the possibly suffixed name the constructor settled on, with a zero
		// instance handle matching the zero InstanceHandle used at registration.
		if(classAtom != 0 && !string.IsNullOrEmpty(className)) { // class is registered
			UnregisterClassW(className, IntPtr.Zero);
		}
		disposed = true;
	}
	
    public MessageWindow(string className, bool createMessageOnlyWindow, WindowProcDelegate staticCustomWndProcDelegate) {
        if (string.IsNullOrEmpty(className)) throw new ArgumentNullException("className");
        if (staticCustomWndProcDelegate == null) throw new ArgumentNullException("staticCustomWndProcDelegate");

		// Registering first means the id exists before the window is created, so it can travel
		// with WM_CREATE.
		instanceId = ObjectInstanceTracker.Default.Register(this);
		this.className = className;
    	wndProcDelegate = WndProc;
    	customWndProc = staticCustomWndProcDelegate;
    	registrationAttempts = 0;
    	WindowClass windowClass = new WindowClass();
    	// Only the class name changes between attempts, so the procedure pointer is set once
    	// outside the loop.
    	windowClass.WndProcPointer = Marshal.GetFunctionPointerForDelegate(wndProcDelegate);
    	// Tries the base name, then the base name plus the attempt count: for "Pad" the names
    	// "Pad", "Pad1" up to "Pad19" are tried, and after the twentieth failure the loop ends
    	// with classAtom still zero and the constructor throws.
    	while((this.classAtom == 0) && (registrationAttempts < MaxClassRegistrationAttempts)) {
    		windowClass.ClassName = className;
    		this.classAtom = RegisterClassW(ref windowClass);
    		if(this.classAtom != 0) break;
    		registrationAttempts += 1;
    		className = this.className + registrationAttempts;
    	}
    	// Window class registration failed
    	if(this.classAtom == 0) throw new Exception("Could not register window class!");
    	// Registration may have succeeded but with an incremental number appended. Check and use it.
    	if(this.className != className) {
    		this.className = className;
    	}
    	// Either way the tracker id is the creation data that WndProc finds in the WM_CREATE
    	// structure.
    	if(createMessageOnlyWindow) {
    		this.handle = this.CreateMessageOnlyWindow(className, new IntPtr((int) instanceId));
    		return;
    	}
    	this.handle = this.CreateWindow(className, new IntPtr((int) instanceId));
	}

	private IntPtr CreateWindow(string windowClassName, IntPtr createParams) {
        return CreateWindowExW(
        	0, 
        	windowClassName, 
        	string.Empty, 
        	0x00000000, // WS_OVERLAPPED, not visible
        	0, // x pos
        	0, // y pos
        	0, // width
        	0, // height
        	IntPtr.Zero, // hwndParent
        	IntPtr.Zero, // hMenu
        	IntPtr.Zero, // hInstance
        	createParams);
	}

	private IntPtr CreateMessageOnlyWindow(string windowClassName, IntPtr createParams) {
    	// Message-only window: parent is HWND_MESSAGE
    	return CreateWindowExW(0, windowClassName, string.Empty, 0, 0, 0, 0, 0, NativeConstants.HWND_MESSAGE, IntPtr.Zero, IntPtr.Zero, createParams);
	}
	#endregion

	#region WindowsAPI
	// Default Window Message Procedure
	[MonoPInvokeCallbackAttribute(typeof(WindowProcDelegate))]
	private static unsafe IntPtr WndProc(IntPtr hWnd, uint uMsg, IntPtr wParam, IntPtr lParam) {
		// With no window handle there is no user data to look up, so the message goes straight to
		// default handling.
		if(hWnd == IntPtr.Zero) {
			return DefWindowProcW(hWnd, uMsg, wParam, lParam);
		}
		bool objectInstanceFound = false;
		uint objectInstanceId = 0;
		// WM_CREATE
		if(uMsg == 1) {
			// Store the instance id passed to CreateWindowEx in GWLP_USERDATA
			WindowCreateParams* createStruct = (WindowCreateParams*)(void*)lParam;
			// A zero creation parameter is not stored, leaving the user data slot unchanged.
			if(createStruct->CreateParams != IntPtr.Zero) {
				NativeMouse.SetWindowLongPtr(hWnd, -21, createStruct->CreateParams);
			}
		} else {
			// Every message other than WM_CREATE reads the id back, including messages that arrive
			// before WM_CREATE has stored it; the tracker lookup then decides whether any instance
			// matches.
			objectInstanceId = (uint) NativeMouse.GetWindowLongPtr(hWnd, -21).ToInt32(); // GWLP_USERDATA
			objectInstanceFound = true;
		}
		MessageWindow w;
		// Looking up by id rather than holding a reference lets one static procedure serve every
		// instance.
		if(objectInstanceFound && ObjectInstanceTracker.Default.TryGetInstance<MessageWindow>(objectInstanceId, out w)) {
			// Forward the message to the instance's custom WndProc
			w.customWndProc(hWnd, uMsg, wParam, lParam);
		}
    	// Default processing runs for every message and its result is returned, even after the
    	// custom procedure has seen the message.
    	return DefWindowProcW(hWnd, uMsg, wParam, lParam);
	}
	
	#endregion

	#region external-API-Instancized
	/// <summary>
	/// WndProc reads this field on each call, so the new callback applies from the next message
	/// onward.
	/// </summary>
	public void SetCustomWndProc(WindowProcDelegate wndProc) {
		customWndProc = wndProc;
	}
	#endregion

	#region PInokeInterface
	/// <summary>
	/// Sequential layout in the same field order as the native WNDCLASSW, since RegisterClassW
	/// reads it by reference; reordering fields would break registration.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
	private struct WindowClass {
    	public uint Style; 						// UINT
    	public IntPtr WndProcPointer; 					// WNDPROC
    	public int ClassExtraBytes; 						// int
    	public int WindowExtraBytes; 						// int
    	public IntPtr InstanceHandle; 						// HINSTANCE
    	public IntPtr IconHandle; 						// HICON
    	public IntPtr CursorHandle; 					// HCURSOR
    	public IntPtr BackgroundBrushHandle; 					// HBRUSH
    	[MarshalAs(UnmanagedType.LPWStr)]public string MenuName; // LPCTSTR
    	[MarshalAs(UnmanagedType.LPWStr)]public string ClassName; // LPCTSTR
    }
	
	/// <summary>
	/// StdCall matches the native window procedure convention that the function pointer built from
	/// this delegate must follow.
	/// </summary>
	[UnmanagedFunctionPointerAttribute(CallingConvention.StdCall)]
	public delegate IntPtr WindowProcDelegate(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

	/// <summary>
	/// Mirrors CREATESTRUCTW, which lParam points to during WM_CREATE; only CreateParams, the first
	/// field, is read.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
	private struct WindowCreateParams {
    	public IntPtr CreateParams; 					// LPVOID - App defined creation data
    	public IntPtr Instance; 						// HINSTANCE - Application handle
    	public IntPtr Menu; 						// HMENU - menu or child window identifier
    	public IntPtr ParentWindow; 						// HWND - parent window
    	public int Height; 						// int - height of the window
    	public int Width; 						// int - width of the window
    	public int PosY; 						// int - y-position of the top edge.
    	public int PosX; 							// int - x-position of the left edge.
    	public int WindowStyle; 						// int - window style
    	public IntPtr NamePointer; 					// LPCWSTR - window name
    	public IntPtr ClassNamePointer; 						// LPCWSTR - class name
    	public uint ExtendedStyle; 						// DWORD - extended window style
	}
	#endregion
}

/// <summary>
/// Owns the input and polling threads as process-wide static state and keeps the input thread's
/// step rate in line with configuration.
/// </summary>
internal static class InputThreadManager {
	private const bool parallelEnabled = false;
	
	private static int joystickRefreshRate;
	private static ThreadHelper inputThread;
	private static ThreadHelper pollingThread;

	public static int JoystickRefreshRate {
		get { return joystickRefreshRate; }
	}

	public static ThreadHelper InputThread {
		get { return inputThread; }
	}
	public static ThreadHelper PollingThread {
		get { return pollingThread; }
	}

	public static ThreadHelper InputThreadHandle {
		get { return inputThread; }
	}
	public static ThreadHelper PollingThreadHandle  {
		get { return pollingThread; }
	}
	public static ThreadHelper ActiveInputThread {
		get { return inputThread; }
	}
	public static ThreadHelper InputThreadRef {
		get { return inputThread; }
	}

	public static bool IsInputThreadRunning {
		get { return inputThread != null && inputThread.isRunning; }
	}

	public static void StartInputThreads() {
		joystickRefreshRate = ReInput.configVars.GetPlatformVar_joystickRefreshRate();
		if(inputThread != null) throw new Exception("Input Thread Manager is already initialized.");
		// The input thread's fixed step is the configured joystick refresh rate.
		inputThread = ThreadHelper.CreateFixedTimeStep(joystickRefreshRate, false, 0);
		inputThread.Start(true);
		// The polling thread, with a fixed step of 100, is created only when XInput is used or Raw
		// Input is the primary source; otherwise PollingThread stays null.
		if(ReInput.configVars.useXInput || ReInput.configuration.windowsStandalonePrimaryInputSource == Rewired.Platforms.WindowsStandalonePrimaryInputSource.Raw_Input) 
		{ // start the polling thread
			pollingThread = ThreadHelper.CreateFixedTimeStep(100, false, 0);
			pollingThread.Start(true);
		}
		// Subscribing here lets OnUpdateStarted pick up refresh rate changes each frame.
		ReInput.UpdateStartedEvent += OnUpdateStarted;
	}

	/// <summary>
	/// Only the Update loop triggers a check, and the thread is touched only when the value
	/// changed; e.g. a change from 60 to 120 sets fixedTimeStepFPS to 120.
	/// </summary>
	private static void OnUpdateStarted(UpdateLoopType updateLoop) {
		if(updateLoop != UpdateLoopType.Update) {
			return;
		}
		int refreshRate = ReInput.configVars.GetPlatformVar_joystickRefreshRate();
		if(joystickRefreshRate != refreshRate) {
			joystickRefreshRate = refreshRate;
			inputThread.fixedTimeStepFPS = refreshRate;
		}
	}
	
	public static void ShutdownInputThreads() { // shutdown everything
		// Unsubscribing first keeps OnUpdateStarted from using inputThread after it is set to null
		// below.
		ReInput.UpdateStartedEvent -= OnUpdateStarted;
		if(inputThread != null) {
			// Queued actions are drained before disposal, and the field is cleared so
			// StartInputThreads can run again without throwing.
			inputThread.WaitForActionQueueToFinish();
			inputThread.Dispose();
			inputThread = null;
		}
		if(pollingThread != null) {
			pollingThread.WaitForActionQueueToFinish();
			pollingThread.Dispose();
			pollingThread = null;
		}
	}
}
